using System;
using System.Data.SqlClient;
using Microsoft.Win32;
using Xunit;

namespace SQLUtilNS.Tests
{
    /// <summary>Databases, database and instance details, and availability groups read from the SQL Server stand-in, with a SQL login and integrated security.</summary>
    [Collection("StandIn")]
    public class CatalogTests : TestRegistry
    {
        const string P = StandIn.Path, U = StandIn.User, W = StandIn.Password;
        readonly StandIn standIn;

        /// <summary>
        /// Keys read by Version10PathsComeFromTheRegistry.
        /// </summary>
        public CatalogTests(StandIn standIn) : base(@"SOFTWARE\Microsoft\Microsoft SQL Server\OLD", @"SOFTWARE\Microsoft\MSSQLServer")
        {
            this.standIn = standIn;
        }

        [Fact]
        public void ListsDatabasesAndFiles()
        {
            // The order matters: system databases come first, as the server lists them.
            var all = new[] { "master", "tempdb", "model", "msdb", "Sales", "Stock" };
            Assert.Equal(all, SQLUtil.GetSQLDatabases(P, U, W));
            Assert.Equal(6, SQLUtil.GetSQLDbCount(P, U, W));
            // This one returns a set, so only membership is checked.
            Assert.True(SQLUtil.FindExistingDatabaseNames(P).SetEquals(all));
            Assert.Equal(new[] { @"C:\SQL\Data\Sales.mdf", @"C:\SQL\Log\Sales_log.ldf" }, SQLUtil.GetSQLDatabasesAndFiles(P)["Sales"]);
            // The name match ignores case.
            Assert.True(SQLUtil.IsDatabaseExists(P, "sales"));
            Assert.False(SQLUtil.IsDatabaseExists(P, "Nope"));
            // tempdb is not counted as a system database here, while msdb is.
            Assert.True(SQLUtil.IsSystemDatabase("msdb"));
            Assert.False(SQLUtil.IsSystemDatabase("tempdb"));
            // Sales belongs to AG1 and is left out.
            Assert.Equal(new[] { "master", "tempdb", "model", "msdb", "Stock" }, SQLUtil.GetNonAAGSQLDatabases(P, U, W));
        }

        [Fact]
        public void WrongPasswordFailsToOpen()
        {
            // The message here is only the prefix, and the server error stays in InnerException.
            // The agent job constructor joins them instead.
            var e = Assert.Throws<InvalidOperationException>(() => SQLUtil.GetSQLDatabases(P, U, "wrong"));
            Assert.Equal("Unable to open SQL database due to:", e.Message);
            Assert.Contains("Login failed for user 'sa'", e.InnerException.Message);
        }

        [Fact]
        public void ReadsOneDatabase()
        {
            SQLDB db = SQLUtil.GetSQLDBProperties(P, "Sales", U, W);
            // The size has two decimals and "MB". The creation date is the month abbreviation, day
            // and year.
            Assert.Equal(new[] { "Sales", "80.00 MB", "Jan 10 2025" }, new[] { db.name, db.size, db.creationTime });
            Assert.Equal("BULK_LOGGED", SQLUtil.GetSQLDBRecoveryModel(P, "Stock", U, W));
            // For an unknown database the recovery model reads as empty, but the properties call
            // throws.
            Assert.Equal("", SQLUtil.GetSQLDBRecoveryModel(P, "Nope", U, W));
            Assert.Throws<SqlException>(() => SQLUtil.GetSQLDBProperties(P, "Nope", U, W));
        }

        [Fact]
        public void RestoreCountsOnlyAfterTheLastFullBackup()
        {
            // Only Sales has a restore after its last full backup.
            Assert.True(SQLUtil.QuerySQLForRestoreAfterFullBackup(P, "Sales", U, W));
            Assert.False(SQLUtil.QuerySQLForRestoreAfterFullBackup(P, "Stock", U, W));
            Assert.False(SQLUtil.QuerySQLForRestoreAfterFullBackup(P, "master", U, W));
        }

        [Fact]
        public void ReadsInstanceDetails()
        {
            Assert.Equal("15.0.2000.5", SQLUtil.GetSQLProductVersion(P, U, W));
            SQLDefaultPath paths = SQLUtil.GetSQLDefaultPaths(P, U, W);
            Assert.Equal(new[] { @"C:\SQL\Data\", @"C:\SQL\Log\" }, new[] { paths.data, paths.log });
            Assert.Equal("NODE1", SQLUtil.GetInstanceActiveNode(P));
        }

        [Fact]
        public void Version10PathsComeFromTheRegistry()
        {
            // A product version of 10.x makes the default paths come from the registry instead of
            // the server.
            var old = StandIn.Load();
            old.Name = "OLD";
            old.ProductVersion = "10.50.1600.1";
            using (StandIn.Start(old, 0))
            {
                // With only the shared Setup key set, the log path comes from it and gets a
                // trailing backslash.
                Registry.SetValue(HKLM + @"SOFTWARE\Microsoft\MSSQLServer\Setup", "SQLPath", @"C:\Alternate");
                Assert.Equal(@"C:\Alternate\", SQLUtil.GetSQLDefaultPaths(@"localhost\OLD", U, W).log);

                // The instance's own Setup key then takes priority for both data and log.
                Registry.SetValue(HKLM + @"SOFTWARE\Microsoft\Microsoft SQL Server\OLD\Setup", "SQLPath", @"C:\Old SQL");
                SQLDefaultPath paths = SQLUtil.GetSQLDefaultPaths(@"localhost\OLD", U, W);
                Assert.Equal(new[] { @"C:\Old SQL\", @"C:\Old SQL\" }, new[] { paths.data, paths.log });
            }
        }

        [Fact]
        public void ReadsAvailabilityGroups()
        {
            string groupId;
            Assert.Equal(new[] { "AG1" }, SQLUtil.GetAAGList(P));
            Assert.Equal(new[] { "Sales" }, SQLUtil.GetAAGAndDBs(P)["AG1"]);
            // The group name match ignores case.
            Assert.Equal(new[] { "Sales" }, SQLUtil.GetDbListOfAAG(P, "ag1"));
            Assert.Equal("Prefer Secondary", SQLUtil.GetBackupPrefOfAAG(P, "AG1"));
            Assert.True(SQLUtil.GetAAGGUIDFromAAGName("AG1", P, out groupId));
            Assert.Equal("6f1f6f0e-2d7c-4b0a-9a55-3a1f0c2b7d11", groupId);
            Assert.False(SQLUtil.IsClusterLessAvailabilityGroup("AG1", P));
            Assert.True(SQLUtil.IsDbInAAG(P, "Sales"));
            Assert.True(SQLUtil.IsAAGWithAutoSeeding(P, "AG1"));
        }

        [Fact]
        public void UnknownOrEmptyGroupsAndDatabasesOutsideGroups()
        {
            string groupId;
            Assert.False(SQLUtil.GetAAGGUIDFromAAGName("Nope", P, out groupId));
            // On failure the out value is empty, not null.
            Assert.Equal("", groupId);
            // An empty or null name gives null, while an unknown name gives an empty list.
            Assert.Null(SQLUtil.GetDbListOfAAG(P, ""));
            Assert.Empty(SQLUtil.GetDbListOfAAG(P, "Nope"));
            Assert.Null(SQLUtil.GetBackupPrefOfAAG(P, null));
            Assert.False(SQLUtil.IsDbInAAG(P, "Stock"));
            Assert.False(SQLUtil.IsDbInAAG(P, "Nope"));
            Assert.False(SQLUtil.IsClusterLessAvailabilityGroup("Nope", P));
            Assert.False(SQLUtil.IsAAGWithAutoSeeding(P, "Nope"));
        }

        [Fact]
        public void GroupRulesFollowTheStoredValues()
        {
            // The group is shared, so every stored value changed here is put back in finally.
            var group = standIn.Instance.AvailabilityGroups[0];
            try
            {
                // Only cluster type 2 counts as cluster-less; 0 and 1 do not.
                group.ClusterType = 1;
                Assert.False(SQLUtil.IsClusterLessAvailabilityGroup("AG1", P));
                group.ClusterType = 2;
                group.Replicas[0].SeedingMode = "MANUAL";
                // An unrecognised backup preference reads as SQL NULL and throws.
                group.BackupPreference = "unknown";
                Assert.True(SQLUtil.IsClusterLessAvailabilityGroup("AG1", P));
                Assert.False(SQLUtil.IsAAGWithAutoSeeding(P, "AG1"));
                Assert.Throws<System.Data.SqlTypes.SqlNullValueException>(() => SQLUtil.GetBackupPrefOfAAG(P, "AG1"));
            }
            finally
            {
                group.ClusterType = 0;
                group.Replicas[0].SeedingMode = "AUTOMATIC";
                group.BackupPreference = "secondary";
            }
        }
    }
}
