using System;
using Microsoft.Win32;
using Xunit;

namespace SQLUtilNS.Tests
{
    /// <summary>The application's registry settings, its default expiry days, host names and identifier quoting.</summary>
    public class AppRegistryTests : TestRegistry
    {
        public AppRegistryTests() : base(@"SOFTWARE\RENRILIO", @"SOFTWARE\Wow6432Node\RENRILIO", @"SOFTWARE\Legato") { }

        [Fact]
        public void RestoreToolInfoMountPointsAndParallelism()
        {
            // The install path gets a trailing backslash: "C:\Tool" becomes "C:\Tool\".
            Registry.SetValue(HKLM + SQLRegUtil.REG_SQL_ITEM_POINT_PATH32_KEY, "Version", "7.1");
            Registry.SetValue(HKLM + SQLRegUtil.REG_SQL_ITEM_POINT_PATH32_KEY, "InstallLocationSql", @"C:\Tool");
            Registry.SetValue(HKLM + SQLRegUtil.REG_SQL_ITEM_POINT_PATH32_KEY, "SqlExe", "ilr.exe");
            Registry.SetValue(HKLM + SQLRegUtil.NMMREG_SQL_NWFS_PATH_KEY, "MountPoint", @"C:\mnt");
            Registry.SetValue(HKLM + SQLRegUtil.DDREG_SQL_NWFS_PATH_KEY, "MountPoint", @"D:\mnt");
            // Parallelism is stored as a string and read back as an int.
            SQLRegUtil.SetNMMParallelism("8");

            ItemPointInfo info = SQLRegUtil.GetItemPointInfo();

            Assert.Equal(new[] { "7.1", @"C:\Tool\", "ilr.exe" }, new[] { info.version, info.installPath, info.sqlExe });
            Assert.True(SQLRegUtil.IsItemPointInstalled());
            Assert.Equal(@"C:\mnt", SQLRegUtil.GetMountPointPath());
            Assert.Equal(@"D:\mnt", SQLRegUtil.GetDDMountPointPath());
            Assert.Equal(8, SQLRegUtil.GetNMMParallelism());
        }

        [Fact]
        public void RestoreToolInfoFallsBackToTheWowKeyOnlyWithoutAVersion()
        {
            // With no keys the tool counts as not installed, and paths come back empty rather than
            // null.
            Assert.False(SQLRegUtil.IsItemPointInstalled());
            Assert.Equal("", SQLRegUtil.GetItemPointInfo().installPath);
            Assert.Equal("", SQLRegUtil.GetMountPointPath());

            // The first key has a path but no Version value, so the Wow key is used. An empty
            // Version still counts as present there.
            Registry.SetValue(HKLM + SQLRegUtil.REG_SQL_ITEM_POINT_PATH32_KEY, "InstallLocationSql", @"C:\Ignored");
            Registry.SetValue(HKLM + SQLRegUtil.REG_SQL_ITEM_POINT_PATH64_KEY, "Version", "");
            Registry.SetValue(HKLM + SQLRegUtil.REG_SQL_ITEM_POINT_PATH64_KEY, "InstallLocationSql", @"C:\Wow\");
            Assert.True(SQLRegUtil.IsItemPointInstalled());
            // A path already ending in a backslash is not given a second one.
            Assert.Equal(@"C:\Wow\", SQLRegUtil.GetItemPointInfo().installPath);

            // Once the first key has a Version it wins again.
            Registry.SetValue(HKLM + SQLRegUtil.REG_SQL_ITEM_POINT_PATH32_KEY, "Version", "1");
            Assert.Equal(@"C:\Ignored\", SQLRegUtil.GetItemPointInfo().installPath);
        }

        [Fact]
        public void ParallelismWrites31BackWhenMissingOrNotANumber()
        {
            // A missing or non-numeric value gives 31, and 31 is written back as the string "31".
            Assert.Equal(31, SQLRegUtil.GetDDParallelism());
            Assert.Equal("31", Registry.GetValue(HKLM + SQLRegUtil.DDREG_SQL_NWFS_PATH_KEY, "Parallelism", null));

            SQLRegUtil.SetDDParallelism("many");
            Assert.Equal(31, SQLRegUtil.GetDDParallelism());
            Assert.Equal("31", Registry.GetValue(HKLM + SQLRegUtil.DDREG_SQL_NWFS_PATH_KEY, "Parallelism", null));
        }

        [Fact]
        public void InstallPathsAndUISwitches()
        {
            // This key constant is used without the HKLM prefix, so it already holds the full
            // path.
            Registry.SetValue(SqlUtilNMM.REGISTRY_KEY_TOPATH, "Path", @"C:\App");
            Registry.SetValue(HKLM + SqlUtilNMM.REG_KEY_NMM_UI_SETTINGS, SqlUtilNMM.REG_VAL_DWORD_SSMS_BACKUP_TAB_ENABLED, 1);

            Assert.Equal(@"C:\App", SqlUtilNMM.GetInstalledBinPath());
            // The config path is the bin path plus "tmp\". A separator is added only when missing,
            // as the second check shows.
            Assert.Equal(@"C:\App\tmp\", SqlUtilNMM.GetInstalledConfigPath());
            Assert.True(SqlUtilNMM.IsBackupTabEnabled());
            // An absent switch value reads as disabled.
            Assert.False(SqlUtilNMM.IsScriptButtonEnabled());

            Registry.SetValue(SqlUtilNMM.REGISTRY_KEY_TOPATH, "Path", @"C:\App\");
            Assert.Equal(@"C:\App\tmp\", SqlUtilNMM.GetInstalledConfigPath());
        }

        [Fact]
        public void InstallPathMissing()
        {
            Assert.False(SqlUtilNMM.IsBackupTabEnabled());
            // Both getters throw the same exception and message when the path value is missing.
            var bin = Assert.Throws<ApplicationException>(() => SqlUtilNMM.GetInstalledBinPath());
            var config = Assert.Throws<ApplicationException>(() => SqlUtilNMM.GetInstalledConfigPath());
            Assert.Equal("Unable to determine NWFS path.", bin.Message);
            Assert.Equal(bin.Message, config.Message);
        }

        [Fact]
        public void DefaultExpireDays()
        {
            // A missing or non-numeric value gives 30 days.
            Assert.Equal(30, SqlUtilDDBMA.GetDefaultExpireDays());
            Registry.SetValue(SqlUtilDDBMA.APP_REG_PATH, "DefaultExpireDays", "14");
            Assert.Equal(14, SqlUtilDDBMA.GetDefaultExpireDays());
            Registry.SetValue(SqlUtilDDBMA.APP_REG_PATH, "DefaultExpireDays", "soon");
            Assert.Equal(30, SqlUtilDDBMA.GetDefaultExpireDays());
        }

        [Fact]
        public void HostNamesAndQuoting()
        {
            Assert.NotNull(SQLUtil.DisplayLocalHostName());
            // The resolved name comes back lower case, and null passes through as null.
            Assert.Equal("localhost", SQLUtil.GetHostResolvedName("LocalHost"));
            Assert.Null(SQLUtil.GetHostResolvedName(null));
            // Each apostrophe is doubled.
            Assert.Equal("O''Brien''s", SQLUtil.QuoteDatabaseIdentifier("O'Brien's"));
        }
    }
}
