/*
 * Installs and removes a SQL Server CLR assembly and the stored procedures that wrap its methods,
 * and reads install settings from the registry. DeployCLRRoutine opens one connection and turns on
 * advanced options and CLR integration. It then registers the DLL through an asymmetric key and a
 * login granted unsafe assembly, creates the procedure wrappers (adding a second set only when
 * installRP is true) and records the deployment in the registry. UndeployCLRRoutine works in the
 * opposite order on one connection: procedures first, then login, key and assembly, since an
 * assembly cannot be dropped while procedures still reference it.
 */
using System;
using Microsoft.Win32;

namespace SQLUtilNS
{
    public class SqlUtilDDBMA
    {
        /// <summary>
        /// Full registry key, hive included, used with Registry.SetValue and Registry.GetValue
        /// below for the install path, the deployment flag and the expiry setting.
        /// </summary>
        public const string APP_REG_PATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\RENRILIO\DDBMSS";
        // DLL Constants
        public const string CLR_DLL_NAME = "DDBMASQLCLRLib.dll";
        /// <summary>
        /// CreateCLRAssembly and RemoveCLRAssembly both build their T-SQL from these names, so
        /// renaming one here also changes what gets dropped.
        /// </summary>
        public const string CLR_DLL_EXT_KEY = "ddbmaCLRExtensionKey";
        public const string CLR_DLL_EXT_LOGIN = "ddbmaCLRExtLogin";
        /// <summary>
        /// Must match the ddbmaSQLCLR prefix written into the EXTERNAL NAME clauses of every stored
        /// procedure created below.
        /// </summary>
        public const string CLR_DLL_ASSEMBLY_NAME = "ddbmaSQLCLR";
        private const string DEFAULT_EXPIRE_DAYS_KEY = "DefaultExpireDays";
        /// <summary>
        /// Returned by GetDefaultExpireDays when the registry value is missing or cannot be parsed.
        /// </summary>
        public const int DEFAULT_EXPIRE_DAYS = 30;
        public const string REGISTRY_VALUE_PATH = "Path";

        /// <summary>
        /// assemblyPath is the folder holding the DLL, and an empty value means the installed bin
        /// folder from the registry. There is no transaction, so a failing statement throws out of
        /// the using block, leaving earlier steps applied and the registry flag unset.
        /// </summary>
        public static void DeployCLRRoutine(string instanceName, string username = "", string password = "", string assemblyPath = "", bool installRP = false)
        {
            // Generate the Connection String
            string connStr = SQLUtil.GenerateConnString(instanceName, username, password);
            // Open the Connection
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connStr))
            {
                connection.Open();
                // Allow Advanced configuration options
                using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand("exec sp_configure 'show advanced options', 1;", connection))
                {
                    // ExecuteScalar is only used to run each statement and its result is ignored.
                    // RECONFIGURE makes each sp_configure value take effect, and clr enabled can
                    // only be set after show advanced options is on.
                    command.ExecuteScalar();
                    command.CommandText = "RECONFIGURE;";
                    command.ExecuteScalar();

                    command.CommandText = "exec sp_configure 'clr enabled', 1;";
                    command.ExecuteScalar();
                    command.CommandText = "RECONFIGURE;";
                    command.ExecuteScalar();
                }

                // Create the clr dll
                CreateCLRAssembly(connection, assemblyPath);

                // Create stored procedure wrappers
                CreateDDStoredProcs(connection);
                // UndeployCLRRoutine removes this optional set unconditionally, which its
                // existence guards allow.
                if (installRP)
                {
                    CreateRPStoredProcs(connection);
                }

                // Reached only after every SQL step succeeded, and the value is stored as the
                // string "true".
                Registry.SetValue(APP_REG_PATH, "CLRDeployed", "true");
                connection.Close();
            }
        }

        /// <summary>
        /// Every drop is guarded by an existence check, so this runs without error on a partly
        /// deployed instance or one where nothing was deployed.
        /// </summary>
        public static void UndeployCLRRoutine(string instanceName, string username = "", string password = "")
        {
            // Generate the Connection String
            string connStr = SQLUtil.GenerateConnString(instanceName, username, password);

            // Open the Connection
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connStr))
            {
                connection.Open();

                RemoveRPStoredProcs(connection);
                RemoveDDStoredProcs(connection);
                RemoveCLRAssembly(connection);
                connection.Close();
            }
        }

        /// <summary>
        /// The order is required: the key is read from the DLL file, a login is made from that key
        /// and granted unsafe assembly, and only then can CREATE ASSEMBLY with PERMISSION_SET =
        /// UNSAFE load that signed DLL.
        /// </summary>
        private static void CreateCLRAssembly(System.Data.SqlClient.SqlConnection connection, string assemblyPath)
        {
            if (String.IsNullOrEmpty(assemblyPath))
            {
                // This can still be empty if the registry has no Path, and the next step then
                // turns it into a single backslash, so the file becomes \DDBMASQLCLRLib.dll.
                assemblyPath = GetInstalledBinPath();
            }

            if (!assemblyPath.EndsWith("\\"))
                assemblyPath += "\\";

            // Doubling single quotes keeps the path inside the quoted T-SQL literal, for example
            // C:\App's\bin\ becomes C:\App''s\bin\.
            string safePath = assemblyPath.Replace("'", "''");

            // Folder and file name are joined directly, which relies on the trailing backslash
            // ensured above.
            using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(String.Format(@"create asymmetric key {0} from executable file = '{1}{2}'", CLR_DLL_EXT_KEY, safePath, CLR_DLL_NAME), connection))
            {
                cmd.ExecuteScalar();
                cmd.CommandText = string.Format(@"create login {0} from asymmetric key {1};", CLR_DLL_EXT_LOGIN, CLR_DLL_EXT_KEY);
                cmd.ExecuteScalar();
                cmd.CommandText = string.Format(@"grant unsafe assembly to {0};", CLR_DLL_EXT_LOGIN);
                cmd.ExecuteScalar();
                cmd.CommandText = string.Format(@"CREATE ASSEMBLY {0} from
'{1}{2}' WITH PERMISSION_SET = UNSAFE;", CLR_DLL_ASSEMBLY_NAME, safePath, CLR_DLL_NAME);

                cmd.ExecuteScalar();
            }
        }

        private static void RemoveCLRAssembly(System.Data.SqlClient.SqlConnection connection)
        {

            // The login is dropped before the key it was created from, and the assembly last,
            // after UndeployCLRRoutine has already removed the procedures bound to it.
            using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(String.Format(@"if exists (select * from sys.syslogins
where name = N'{0}') drop login {0};", CLR_DLL_EXT_LOGIN), connection))
            {
                cmd.ExecuteScalar();

                cmd.CommandText = String.Format(@"if exists (select * from sys.asymmetric_keys
where name = '{0}')
drop asymmetric key {0}", CLR_DLL_EXT_KEY);

                cmd.ExecuteScalar();

                cmd.CommandText = String.Format(@"if exists(select * from sys.assemblies
where name = '{0}')
drop assembly {0};", CLR_DLL_ASSEMBLY_NAME);
                cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Each procedure takes one nvarchar(MAX) command text and is bound to a method of the
        /// DDBMASQL class in the assembly. CREATE PROCEDURE fails if the name already exists, so
        /// redeploying needs UndeployCLRRoutine first.
        /// </summary>
        private static void CreateDDStoredProcs(System.Data.SqlClient.SqlConnection connection)
        {
            using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(@"CREATE PROCEDURE renrilio_run_backup @cmdText nvarchar(MAX)
AS EXTERNAL NAME ddbmaSQLCLR.[ddbmaSQLCLRLib.DDBMASQL].RunBackup;", connection))
            {
                cmd.ExecuteScalar();

                cmd.CommandText = @"CREATE PROCEDURE renrilio_run_restore @cmdText nvarchar(MAX)
AS EXTERNAL NAME ddbmaSQLCLR.[ddbmaSQLCLRLib.DDBMASQL].RunRestore;";
                cmd.ExecuteScalar();

                cmd.CommandText = @"CREATE PROCEDURE renrilio_run_delete @cmdText nvarchar(MAX)
AS EXTERNAL NAME ddbmaSQLCLR.[ddbmaSQLCLRLib.DDBMASQL].RunDelete;";
                cmd.ExecuteScalar();
            }
        }

        private static void RemoveDDStoredProcs(System.Data.SqlClient.SqlConnection connection)
        {
            // type = N'PC' matches only CLR stored procedures, so a T-SQL procedure with the same
            // name is not dropped.
            using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(@"if exists (select * from sys.objects
where  object_id = OBJECT_ID(N'renrilio_run_backup') and type = N'PC')
drop PROCEDURE renrilio_run_backup;", connection))
            {
                cmd.ExecuteScalar();

                cmd.CommandText = @"if exists (select * from sys.objects
where  object_id = OBJECT_ID(N'renrilio_run_restore') and type = N'PC')
drop PROCEDURE renrilio_run_restore;";

                cmd.ExecuteScalar();

                cmd.CommandText = @"if exists (select * from sys.objects
where  object_id = OBJECT_ID(N'renrilio_run_delete') and type = N'PC')
drop PROCEDURE renrilio_run_delete;";

                cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// This follows the CreateDDStoredProcs pattern, except that the restore procedure takes a
        /// second nvarchar(MAX) parameter named stdin and the delete procedure is bound to
        /// RunPPAdmin.
        /// </summary>
        private static void CreateRPStoredProcs(System.Data.SqlClient.SqlConnection connection)
        {
            using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(@"CREATE PROCEDURE protectpoint_run_backup @cmdText nvarchar(MAX)
AS EXTERNAL NAME ddbmaSQLCLR.[ddbmaSQLCLRLib.DDBMASQL].RunPPBackup;", connection))
            {
                cmd.ExecuteScalar();

                cmd.CommandText = @"CREATE PROCEDURE protectpoint_run_restore @cmdText nvarchar(MAX), @stdin nvarchar(MAX)
AS EXTERNAL NAME ddbmaSQLCLR.[ddbmaSQLCLRLib.DDBMASQL].RunPPRestore;";
                cmd.ExecuteScalar();

                cmd.CommandText = @"CREATE PROCEDURE protectpoint_run_delete @cmdText nvarchar(MAX)
AS EXTERNAL NAME ddbmaSQLCLR.[ddbmaSQLCLRLib.DDBMASQL].RunPPAdmin;";
                cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Mirrors RemoveDDStoredProcs for the optional set and runs even when that set was never
        /// installed, since each drop is guarded.
        /// </summary>
        private static void RemoveRPStoredProcs(System.Data.SqlClient.SqlConnection connection)
        {
            using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(@"if exists (select * from sys.objects
where  object_id = OBJECT_ID(N'protectpoint_run_backup') and type = N'PC')
drop PROCEDURE protectpoint_run_backup;", connection))
            {
                cmd.ExecuteScalar();

                cmd.CommandText = @"if exists (select * from sys.objects
where  object_id = OBJECT_ID(N'protectpoint_run_restore') and type = N'PC')
drop PROCEDURE protectpoint_run_restore;";
                cmd.ExecuteScalar();

                cmd.CommandText = @"if exists (select * from sys.objects
where  object_id = OBJECT_ID(N'protectpoint_run_delete') and type = N'PC')
drop PROCEDURE protectpoint_run_delete;";
                cmd.ExecuteScalar();
            }
        }
        /// <summary>
        /// Returns the registry Path with a trailing backslash and bin\ appended, so C:\Prog gives
        /// C:\Prog\bin\. A missing value or any registry exception yields an empty string instead
        /// of throwing.
        /// </summary>
        private static string GetInstalledBinPath()
        {
            // Get Path from registry
            object obj = null;
            string path = String.Empty;
            try
            {
                obj = Registry.GetValue(APP_REG_PATH, REGISTRY_VALUE_PATH, null);
            }
            catch
            {
                obj = null;
            }
            path = (obj == null) ? String.Empty : obj.ToString();

            if (!String.IsNullOrEmpty(path))
            {
                if (!path.EndsWith(@"\"))
                    path += @"\";

                path += "bin" + @"\";
            }

            return path;
        }

        public static int GetDefaultExpireDays()
        {
            object obj = null;
            int expireDays = DEFAULT_EXPIRE_DAYS;

            try
            {
                // A missing value keeps 30, and a value that int.Parse rejects or a registry error
                // is traced and also leaves 30. A DWORD value's ToString gives decimal digits, so
                // it parses.
                obj = Registry.GetValue(APP_REG_PATH, DEFAULT_EXPIRE_DAYS_KEY, null);
                if (obj != null)
                    expireDays = int.Parse(obj.ToString());
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(String.Format("Error occured while getting default expire days '{0}'", ex.ToString()));
            }

            return expireDays;
        }
    }
}
