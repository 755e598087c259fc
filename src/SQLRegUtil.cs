using Microsoft.Win32;
using System;

namespace SQLUtilNS
{
    /// <summary>
    /// Fields default to "", so any value missing from the registry is read as empty, never null.
    /// </summary>
    public class ItemPointInfo
    {
        public string version = string.Empty;
        public string installPath = string.Empty;
        public string sqlExe = string.Empty;
        public string mountPointFolder = string.Empty;
    }

    public class SQLRegUtil
    {
        public const string REG_SQL_ITEM_POINT_PATH32_KEY = @"SOFTWARE\RENRILIO\ItemPoint";
        public const string REG_SQL_ITEM_POINT_PATH64_KEY = @"SOFTWARE\Wow6432Node\RENRILIO\ItemPoint";
        public const string NMMREG_SQL_NWFS_PATH_KEY = @"SOFTWARE\Legato\Networker\NWFS";
        public const string DDREG_SQL_NWFS_PATH_KEY = @"SOFTWARE\RENRILIO\DDBMSS\NWFS";
        /// <summary>
        /// Kept as a string because it is also written back to the registry as a string value.
        /// </summary>
        public const string MAXIMUM_PARALLELISM_NUMBER = "31";

        /// <summary>
        /// Returns "" when the value or key is missing or the read throws.
        /// </summary>
        public static string GetMountPointPath()
        {
            string mountPoint = string.Empty;
            object nwfsDirObj = null;

            try
            {
                nwfsDirObj = Microsoft.Win32.Registry.GetValue(
                    String.Format(@"HKEY_LOCAL_MACHINE\{0}", NMMREG_SQL_NWFS_PATH_KEY), 
                    "MountPoint",
                    null);
            }
            catch
            {
                nwfsDirObj = null;
            }

            mountPoint = nwfsDirObj != null ? nwfsDirObj.ToString() : string.Empty;

            return mountPoint;
        }

        /// <summary>
        /// The first key is tried, and the second is read only when no Version was found there. All
        /// three fields then come from a single key, never mixed from both.
        /// </summary>
        public static ItemPointInfo GetItemPointInfo()
        {
            ItemPointInfo itemPointInfo = new ItemPointInfo();
            GetItemPointInstallPath32(itemPointInfo);
            if (string.IsNullOrEmpty(itemPointInfo.version))
            {
                GetItemPointInstallPath64(itemPointInfo);
            }
            return itemPointInfo; 
        }

        private static void GetItemPointInstallPath32(ItemPointInfo itemPointInfo)
        {
            object installPathObj = null;
            object itemPointSqlExeObj = null;
            object itemPointVersionObj = null;
            try
            {
                installPathObj = Microsoft.Win32.Registry.GetValue(
                    String.Format(@"HKEY_LOCAL_MACHINE\{0}", REG_SQL_ITEM_POINT_PATH32_KEY), 
                    "InstallLocationSql",
                    null);
                itemPointSqlExeObj = Microsoft.Win32.Registry.GetValue(
                    String.Format(@"HKEY_LOCAL_MACHINE\{0}", REG_SQL_ITEM_POINT_PATH32_KEY), 
                    "SqlExe",
                    null);
                itemPointVersionObj = Microsoft.Win32.Registry.GetValue(
                    String.Format(@"HKEY_LOCAL_MACHINE\{0}", REG_SQL_ITEM_POINT_PATH32_KEY), 
                    "Version",
                    null);
            }
            catch
            {
                installPathObj = null;
                itemPointSqlExeObj = null;
                itemPointVersionObj = null;
            }

            string installPath = installPathObj != null ? installPathObj.ToString() : string.Empty;
            
            // A trailing backslash is added so callers can append file names directly, e.g.
            // C:\Tool becomes C:\Tool\. An empty path is left empty.
            if (!string.IsNullOrEmpty(installPath) && !installPath.EndsWith(@"\"))
            {
                installPath = installPath + @"\";
            }

            itemPointInfo.installPath = installPath;
            
            itemPointInfo.sqlExe = itemPointSqlExeObj != null ? itemPointSqlExeObj.ToString() : string.Empty;
            
            itemPointInfo.version = itemPointVersionObj != null ? itemPointVersionObj.ToString() : string.Empty;
        }

        private static void GetItemPointInstallPath64(ItemPointInfo itemPointInfo)
        {
            object installPathObj = null;
            object itemPointSqlExeObj = null;
            object itemPointVersionObj = null;
            try
            {
                installPathObj = Microsoft.Win32.Registry.GetValue(
                    String.Format(@"HKEY_LOCAL_MACHINE\{0}", REG_SQL_ITEM_POINT_PATH64_KEY), 
                    "InstallLocationSql",
                    null);
                itemPointSqlExeObj = Microsoft.Win32.Registry.GetValue(
                    String.Format(@"HKEY_LOCAL_MACHINE\{0}", REG_SQL_ITEM_POINT_PATH64_KEY), 
                    "SqlExe",
                    null);
                itemPointVersionObj = Microsoft.Win32.Registry.GetValue(
                    String.Format(@"HKEY_LOCAL_MACHINE\{0}", REG_SQL_ITEM_POINT_PATH64_KEY), 
                    "Version",
                    null);
            }
            catch
            {
                installPathObj = null;
                itemPointSqlExeObj = null;
                itemPointVersionObj = null;
            }

            string installPath = installPathObj != null ? installPathObj.ToString() : string.Empty;
            
            if (!string.IsNullOrEmpty(installPath) && !installPath.EndsWith(@"\"))
            {
                installPath = installPath + @"\";
            }

            itemPointInfo.installPath = installPath;
            
            itemPointInfo.sqlExe = itemPointSqlExeObj != null ? itemPointSqlExeObj.ToString() : string.Empty;
            
            itemPointInfo.version = itemPointVersionObj != null ? itemPointVersionObj.ToString() : string.Empty;
        }

        /// <summary>
        /// Installed means a Version value exists under either key, whatever its contents; an empty
        /// string still counts.
        /// </summary>
        public static bool IsItemPointInstalled()
        {
            bool isInstalled = false;
            object itemPointVersionObj = null;
            try
            {
                itemPointVersionObj = Microsoft.Win32.Registry.GetValue(
                    String.Format(@"HKEY_LOCAL_MACHINE\{0}", REG_SQL_ITEM_POINT_PATH32_KEY), 
                    "Version",
                    null);
            }
            catch
            {
                itemPointVersionObj = null;
            }
            
            if (itemPointVersionObj == null)
            {            
                try
                {
                    itemPointVersionObj = Microsoft.Win32.Registry.GetValue(
                        String.Format(@"HKEY_LOCAL_MACHINE\{0}", REG_SQL_ITEM_POINT_PATH64_KEY), 
                        "Version",
                        null);
                }
                catch
                {
                    itemPointVersionObj = null;
                }
            }

            if (itemPointVersionObj != null)
            {
                isInstalled = true;
            }

            return isInstalled;
        }

        // for DD
        public static string GetDDMountPointPath()
        {
            string mountPoint = string.Empty;
            object nwfsDirObj = null;

            try
            {
                nwfsDirObj = Microsoft.Win32.Registry.GetValue(
                    String.Format(@"HKEY_LOCAL_MACHINE\{0}", DDREG_SQL_NWFS_PATH_KEY),
                    "MountPoint",
                    null);
            }
            catch
            {
                nwfsDirObj = null;
            }

            mountPoint = nwfsDirObj != null ? nwfsDirObj.ToString() : string.Empty;

            return mountPoint;
        }

        public static int GetNMMParallelism()
        {
            return GetParallelism(String.Format(@"HKEY_LOCAL_MACHINE\{0}", NMMREG_SQL_NWFS_PATH_KEY));
        }

        public static int GetDDParallelism()
        {
            return GetParallelism(String.Format(@"HKEY_LOCAL_MACHINE\{0}", DDREG_SQL_NWFS_PATH_KEY));
        }
        /// <summary>
        /// Defaults to 31. A missing or non-numeric value is overwritten in the registry with 31 as
        /// a side effect, so this getter needs write access. When that write throws, the exception
        /// escapes even though the read itself was caught. A numeric value is returned as stored,
        /// with no range check.
        /// </summary>
        public static int GetParallelism(string keyName)
        {
            int parallelismValue = Convert.ToInt32(MAXIMUM_PARALLELISM_NUMBER);
            object parallelismValueObj = null;
            try
            {
                parallelismValueObj = Microsoft.Win32.Registry.GetValue(
                    keyName,
                    "Parallelism",
                    null);
            }
            catch
            {
                parallelismValueObj = null;
            }
            
            if (parallelismValueObj != null)
            {
                try
                {
                    parallelismValue = Convert.ToInt32(parallelismValueObj);
                }
                catch
                {
                    SetParallelism(keyName, MAXIMUM_PARALLELISM_NUMBER);
                }
            }
            else
            {
                SetParallelism(keyName, MAXIMUM_PARALLELISM_NUMBER);
            }

            return parallelismValue;
        }

        public static void SetNMMParallelism(string value)
        {
            SetParallelism(String.Format(@"HKEY_LOCAL_MACHINE\{0}", NMMREG_SQL_NWFS_PATH_KEY), value);
        }

        public static void SetDDParallelism(string value)
        {
            SetParallelism(String.Format(@"HKEY_LOCAL_MACHINE\{0}", DDREG_SQL_NWFS_PATH_KEY), value);
        }

        /// <summary>
        /// Registry.SetValue creates the key if it is missing and stores the string as a REG_SZ
        /// value. It can throw on access denied, unlike the getters.
        /// </summary>
        public static void SetParallelism(string keyName, string value)
        {
            Microsoft.Win32.Registry.SetValue(
                    keyName,
                    "Parallelism",
                    value);
        }
    }
}
