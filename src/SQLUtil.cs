using System;
using System.Net;
using System.Text;
using System.Linq;
using System.IO;
using System.Data;
using System.Security;
using System.Diagnostics;
using System.ServiceProcess;
using System.Data.SqlClient;
using System.Security.Permissions;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections;
using Microsoft.Win32;
using System.Collections.Generic;
using SQLUtilNS.Properties;

namespace SQLUtilNS
{

    public class SQLUtil
    {
        public const String REG_SQL_KEY = @"SOFTWARE\Microsoft\Microsoft SQL Server";
        public const String REG_SQL_WOW_KEY = @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server";
        public const String REG_INSTANCE_KEY = @"InstalledInstances";
        public const String REG_SQL_INSTANCES_NAME_KEY = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
        public const String REG_MSSQL_SERVER_KEY = @"SOFTWARE\Microsoft\Microsoft SQL Server\";
        public const String REG_SOFTWARE_MS_KEY = @"SOFTWARE\Microsoft\";
        public enum EnumMssqlMajorVersion
        {
            SQL2008 = 10,
            SQL2012 = 11,
            SQL2014 = 12,
            SQL2016 = 13
        }
        public const String REG_SQL_WOW_INSTANCES_NAME_KEY = @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server\Instance Names\SQL";
        public const String REG_WOW_MSSQL_SERVER_KEY = @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server\";
        public const String REG_WOW_SOFTWARE_MS_KEY = @"SOFTWARE\Wow6432Node\Microsoft\";
        public const String REG_CURRENT_VERSION_KEY = @"\MSSQLServer\CurrentVersion";
        public const String REG_KEY_CLUSTER = @"\Cluster";
        public const String REG_KEY_CLUSTER_NAME = @"ClusterName";
        public const String REG_KEY_MSSQLSERVER_1 = @"\MSSQLSERVER";
        public const String REG_KEY_MSSQLSERVER = @"MSSQLSERVER";
        public const String REG_KEY_CURRENTVERSION = @"CurrentVersion";
        public const String REG_KEY_SQLEXPRESS = @"SQLEXPRESS";
        public const String REG_SQL_SETUP_KEY = @"\Setup";
        public const String MASTER_DB_NAME = @"master";
        public const String REG_SQL_2008_DATA_PATH_KEY = "SOFTWARE\\Microsoft\\Microsoft SQL Server";

        public const String REG_SQL_2008_DATA_PATH_KEY_ALTERNATE = "SOFTWARE\\Microsoft\\MSSQLServer\\Setup";

       
        public static readonly HashSet<string> SYSTEM_DATABASES =
           new HashSet<string> { "master", "msdb", "model" };

        /// <summary>
        /// This method returns a list of all the SQL instances found on the 
        /// current computer. SQL instances could have possible been created in 
        /// Virtual Machine or standalone. 
        /// The Format of the returned SQl path is 
        /// server01\MSSQLSERVER or 
        /// server01\MSSQLSERVER1 or
        /// server01\SQLEXPRESS1 or 
        /// server01\SQL or 
        /// server01\SQLEXPRESS
        /// The server name is always represented by the name of the computer
        /// </summary>
        /// <returns></returns>
        public static List<string> GetAllSQLInstances()
        {
            List<String> lstInstances = new List<String>();
            RegistryKey instanceKey = null;
            RegistryKey instanceWowKey = null;
            RegistryKey keyClusterName = null;
            RegistryKey keyClusterNameWow = null;
            RegistryKey localKey = null;
            try
            {
                // Opening New Registry Based on the OS Architecture type
                if (Environment.Is64BitOperatingSystem)
                {
                    localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    localKey = Registry.LocalMachine;
                }
                try
                {
                    // Find all the instances and return them in a list
                    instanceKey = localKey.OpenSubKey(REG_SQL_INSTANCES_NAME_KEY);
                    if (instanceKey != null)
                    {
                        // Each value name is an instance name, and its data is that instance's
                        // registry folder under the Microsoft SQL Server key. The folder is what
                        // locates the Cluster subkey.
                        foreach (String keyInstanceName in instanceKey.GetValueNames())
                        {
                            String keyInstancePath = instanceKey.GetValue(keyInstanceName).ToString();
                            Boolean isClustered = false;

                            // Check if instance path is not null or empty
                            if (!String.IsNullOrEmpty(keyInstancePath))
                            {
                                String sqlFolderPath = String.Empty;

                                // Try to check for if it is a clustered path
                                keyClusterName = localKey.OpenSubKey(REG_MSSQL_SERVER_KEY + keyInstancePath + REG_KEY_CLUSTER);

                                // If it is a clustered instance, then add it by name
                                if (keyClusterName != null)
                                {
                                    // A Cluster key that lacks the ClusterName value makes
                                    // GetValue return null, so ToString throws. The catch below
                                    // then stops the scan of this view, and entries already added
                                    // are kept.
                                    sqlFolderPath = keyClusterName.GetValue(REG_KEY_CLUSTER_NAME).ToString();
                                    // Sets the instance name to be concatenated with the servername 
                                    sqlFolderPath = sqlFolderPath + @"\" + keyInstanceName;
                                    isClustered = true;
                                    keyClusterName.Close();
                                    keyClusterName = null;
                                }

                                // If is a standlone instance then use the machine name VM or physical
                                if(isClustered == false)
                                {
                                    // For a standalone instance the result is
                                    // "MACHINE\INSTANCENAME", including the default instance as
                                    // "MACHINE\MSSQLSERVER".
                                    sqlFolderPath = Environment.MachineName;
                                    sqlFolderPath = sqlFolderPath + @"\" + keyInstanceName;       
                                }

                                // Add the instance name to the list
                                if (!String.IsNullOrEmpty(sqlFolderPath))
                                {
                                    lstInstances.Add(sqlFolderPath);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(String.Format("Could not find any instances under the registry key {0}: {1}",REG_SQL_INSTANCES_NAME_KEY, ex.ToString()));
                }
                finally
                {
                    if (instanceKey != null)
                    {
                        instanceKey.Close();
                        instanceKey = null;
                    }

                    // Releases a cluster key left open when an exception is thrown between opening
                    // it and closing it inside the loop.
                    if (keyClusterName != null)
                    {
                        keyClusterName.Close();
                        keyClusterName = null;
                    }

                }

                // For 32-bit instances installed on 64-bit OS
                if (Environment.Is64BitOperatingSystem)
                {
                    try
                    {
                        instanceWowKey = localKey.OpenSubKey(REG_SQL_WOW_INSTANCES_NAME_KEY);
                        if (instanceWowKey != null)
                        {
                            foreach (String keyInstanceName in instanceWowKey.GetValueNames())
                            {
                                String keyInstancePath = instanceWowKey.GetValue(keyInstanceName).ToString();
                                Boolean isClustered = false;

                                // Check if instance path is not null or empty
                                if (!String.IsNullOrEmpty(keyInstancePath))
                                {
                                    String sqlFolderPath = String.Empty;

                                    // Try to check for if it is a clustered path
                                    keyClusterNameWow = localKey.OpenSubKey(REG_WOW_MSSQL_SERVER_KEY + keyInstancePath + REG_KEY_CLUSTER);

                                    // If it is a clustered instance, then add it by name
                                    if (keyClusterNameWow != null)
                                    {
                                        sqlFolderPath = keyClusterNameWow.GetValue(REG_KEY_CLUSTER_NAME).ToString();
                                        // Sets the instance name to be concatenated with the servername 
                                        sqlFolderPath = sqlFolderPath + @"\" + keyInstanceName;
                                        isClustered = true;
                                        keyClusterNameWow.Close();
                                        keyClusterNameWow = null;
                                    }

                                    // If is a standlone instance then use the machine name VM or physical
                                    if (isClustered == false)
                                    {
                                        sqlFolderPath = Environment.MachineName;
                                        sqlFolderPath = sqlFolderPath + @"\" + keyInstanceName;
                                    }

                                    // Add the instance name to the list
                                    if (!String.IsNullOrEmpty(sqlFolderPath))
                                    {
                                        lstInstances.Add(sqlFolderPath);
                                    }
                                }
                            }
                         }
                    }
                    catch(Exception ex)
                    {
                         Trace.WriteLine(String.Format("Could not find any instances under the registry key {0}: {1}", REG_SQL_WOW_INSTANCES_NAME_KEY, ex.ToString()));
                    }
                    finally
                    {
                         if (instanceWowKey != null)
                         {
                             instanceWowKey.Close();
                             instanceWowKey = null;
                         }

                         if (keyClusterNameWow != null)
                         {
                             keyClusterNameWow.Close();
                             keyClusterNameWow = null;
                         }

                    }

                }
            }
            finally
            {
                // On a 32-bit OS this closes the shared Registry.LocalMachine handle.
                if (localKey != null)
                {
                    localKey.Close();
                    localKey = null;

                }
            }

            return lstInstances;
        }

        /// <summary>
        /// This method returns a True/False value indicating whether Virtual instance exists or not
        /// If the instance is not a virtual instance, then false is returned
        /// instancePath input parameter must be a valid instance obtain through
        /// GetAllsqlInstances() method
        /// </summary>
        /// <param name="instancePath"></param>
        /// <returns></returns>
        public static Boolean IsSQLVirtualServerInstance(String instancePath)
        {
            Boolean bFound = false;
            RegistryKey instanceKey = null;
            RegistryKey instanceKeyServerName = null;
            RegistryKey instanceWowKey = null;
            RegistryKey instanceWowKeyServerName = null;
            RegistryKey localKey = null;
            String serverName = String.Empty;
            String instanceName = String.Empty;

            Trace.WriteLine(String.Format("Entering IsSQLVirtualServerInstance({0})", instancePath));

            try
            {

                // Retrieve the server name and instance name from the path
                serverName = GetServerNameFromPath(instancePath);
                instanceName = GetInstanceNameFromPath(instancePath);

                // If the instance name or server name is not found return false
                if (String.IsNullOrEmpty(instanceName))
                {
                    instanceName = REG_KEY_MSSQLSERVER;
                }

                // Only the server part can be empty here, because the instance name was defaulted
                // above. A null path throws earlier, inside GetServerNameFromPath, before this
                // check.
                if (String.IsNullOrEmpty(serverName) || String.IsNullOrEmpty(instanceName))
                {
                    throw new System.ArgumentException("Invalid input parameter");
                }

                // Opening New Registry Based on the OS Architecture type
                if (Environment.Is64BitOperatingSystem)
                {
                    localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    localKey = Registry.LocalMachine;
                }

                try
                {
                    // Find if the virtual name matches and return true
                    instanceKey = localKey.OpenSubKey(REG_SQL_INSTANCES_NAME_KEY);
                    if (instanceKey != null)
                    {
                        foreach (String instanceValueName in instanceKey.GetValueNames())
                        {
                            // The comparison is ordinal and case-sensitive, so the caller's
                            // instance-name casing must match the registry value name.
                            if (instanceValueName == instanceName)
                            {
                                String keyInstancePath = instanceKey.GetValue(instanceName).ToString();
                                
                                // If the registry instance name is null or empty, then return false
                                if(String.IsNullOrEmpty(keyInstancePath))
                                {
                                    // Break ends the search in this registry view; the Wow6432Node
                                    // view is still checked below.
                                    break;
                                }

                                instanceKeyServerName = localKey.OpenSubKey(REG_MSSQL_SERVER_KEY + keyInstancePath + REG_KEY_CLUSTER);

                                // If the instance cluster key is null, then this could not be a clustered instance
                                // In this case return false
                                if (instanceKeyServerName == null)
                                {
                                    break;
                                }

                                String keyInstanceServerName = instanceKeyServerName.GetValue(REG_KEY_CLUSTER_NAME).ToString();

                                // If server name is not null or not-empty then compare 
                                // if the server names sent as input and in registry are the same
                                if (!String.IsNullOrEmpty(keyInstanceServerName) &&
                                    keyInstanceServerName == serverName)
                                {
                                    bFound = true;
                                    break;
                                }                                
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(String.Format("Could not find any instances under the registry key {0}: {1}", REG_SQL_INSTANCES_NAME_KEY, ex.ToString()));
                }
                finally
                {
                    if (instanceKey != null)
                    {
                        instanceKey.Close();
                        instanceKey = null;
                    }

                    if (instanceKeyServerName != null)
                    {
                        instanceKeyServerName.Close();
                        instanceKeyServerName = null;
                    }
                }


                // For 32-bit instances installed on 64-bit OS
                if (Environment.Is64BitOperatingSystem)
                {
                    try
                    {
                        instanceWowKey = localKey.OpenSubKey(REG_SQL_WOW_INSTANCES_NAME_KEY);
                        if (instanceWowKey != null)
                        {
                            foreach (String instanceValueName in instanceWowKey.GetValueNames())
                            {
                                if (instanceValueName == instanceName)
                                {
                                    String keyInstancePath = instanceWowKey.GetValue(instanceName).ToString();

                                    // If the registry instance name is null or empty, then return false
                                    if (String.IsNullOrEmpty(keyInstancePath))
                                    {
                                        break;
                                    }

                                    instanceWowKeyServerName = localKey.OpenSubKey(REG_WOW_MSSQL_SERVER_KEY + keyInstancePath + REG_KEY_CLUSTER);

                                    // If the instance cluster key is null, then this could not be a clustered instance
                                    // In this case return false
                                    if (instanceWowKeyServerName == null)
                                    {
                                        break;
                                    }

                                    String keyInstanceServerName = instanceWowKeyServerName.GetValue(REG_KEY_CLUSTER_NAME).ToString();

                                    // If server name is not null or not-empty then compare 
                                    // if the server names sent as input and in registry are the same
                                    if (!String.IsNullOrEmpty(keyInstanceServerName) &&
                                        keyInstanceServerName == serverName)
                                    {
                                        bFound = true;
                                        break;
                                    }                                
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(String.Format("Could not find any instances under the registry key {0}: {1}", REG_SQL_WOW_INSTANCES_NAME_KEY, ex.ToString()));
                    }
                    finally
                    {
                        if (instanceWowKey != null)
                        {
                            instanceWowKey.Close();
                            instanceWowKey = null;
                        }

                        if (instanceWowKeyServerName != null)
                        {
                            instanceWowKeyServerName.Close();
                            instanceWowKeyServerName = null;
                        }
                    }

                }
            }
            finally
            {
                if (localKey != null)
                {
                    localKey.Close();
                    localKey = null;

                }
            }

            Trace.WriteLine(String.Format("Exiting IsSQLVirtualServerInstance({0}) - {1}", instancePath, bFound));

            return bFound;
        }

        /// <summary>
        /// This method takes instancePath as input return a true/false if the instance is a default instance.
        /// Example for a default instance
        ///   server01\MSSQLSERVER
        /// Example of a named instance
        ///   server01\KATAMARI
        ///   server01\LIVING_ROOM
        /// </summary>
        /// <param name="instancePath"></param>
        /// <returns></returns>
        public static Boolean IsSQLDefaultInstance(String instancePath)
        {
            Boolean isDefaultInstance = false;
            String delimiter = @"\";

            Trace.WriteLine(String.Format("Entering IsSQLDefaultInstance({0})", instancePath));

            // Splits on every backslash. Only the second segment is compared, case-insensitively,
            // with MSSQLSERVER. A null path throws.
            String[] split = instancePath.Split(delimiter.ToCharArray());

            isDefaultInstance = (split.Length > 1 && String.Compare(split[1], REG_KEY_MSSQLSERVER, true) == 0);

            Trace.WriteLine(String.Format("Exiting IsSQLDefaultInstance({0}) - {1}", instancePath, isDefaultInstance));

            return isDefaultInstance;
        }

        /// <summary>
        /// This method returns all the databases available on the given instance/server
        /// </summary>
        /// <param name="instanceName"></param>
        /// <returns></returns>
        public static List<String> GetSQLDatabases(String instanceName, String userName = "", String password ="")
        {
            List<String> lstStrDBs = new List<String>();

            // Building SQL connection string
            using (SqlConnection sqlConn = new SqlConnection())
            {
                sqlConn.ConnectionString = GenerateConnString(instanceName, userName, password);

                try
                {
                    sqlConn.Open();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("\n GetSQLDatabases Error: " + ex.ToString());
                    throw new System.InvalidOperationException(Resources.FailedOpenConnectionError, ex);
                }

                using (SqlCommand sqlCommand = new SqlCommand())
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = CommandType.Text;
                    // sysdatabases is the older compatibility view and includes system databases.
                    // The connection always targets master, whatever the instance.
                    sqlCommand.CommandText = "SELECT name FROM master..sysdatabases";
                    using (SqlDataReader dbReader = sqlCommand.ExecuteReader())
                    {
                        while (dbReader.Read())
                        {
                            lstStrDBs.Add(dbReader.GetString(0));
                        }
                    }
                }
            }

           
            return lstStrDBs;
        }

        /// <summary>
        /// Queries the SQL server for the list of existing databases,
        /// and returns a set of the names of those databases.
        /// </summary>
        /// <param name="destInstance">The name of the SQL instance to query for existing databases.</param>
        /// <returns>A set of names for the databases known to the instance.</returns>
        public static HashSet<String> FindExistingDatabaseNames(String destInstance)
        {
            HashSet<String> existingDbSet = new HashSet<string>();
            try
            {
                // GetSQLDatabases reports connection failures as InvalidOperationException, which
                // this catch does not handle. Only a failing query is turned into an empty set.
                foreach (String dbName in GetSQLDatabases(destInstance))
                {
                    existingDbSet.Add(dbName);
                }
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                Trace.TraceWarning(
                    "Unable to obtain the list of databases for {0}: {1}.",
                    destInstance, ex);
            }
            return existingDbSet;
        }

        /// <summary>
        /// This method returns number of databases available on the given instance/server
        /// </summary>
        /// <param name="instanceName"></param>
        /// <returns></returns>
        public static Int32 GetSQLDbCount(String instanceName, String userName = "", String password = "")
        {
            Int32 iresult = 0;
            // Building SQL connection string
            using (SqlConnection sqlConn = new SqlConnection())
            {
                sqlConn.ConnectionString = GenerateConnString(instanceName, userName, password);

                try
                {
                    sqlConn.Open();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("\n GetSQLDbCount Error: " + ex.ToString());
                    throw new System.InvalidOperationException(Resources.FailedOpenConnectionError, ex);
                }

                using (SqlCommand sqlCommand = new SqlCommand())
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = CommandType.Text;
                    sqlCommand.CommandText = "SELECT count(*) FROM master..sysdatabases";
                    iresult = Convert.ToInt32(sqlCommand.ExecuteScalar());
                }
            }

            return iresult;
        }



        /// <summary>
        /// Obtain list of databases and their physical file paths for the given SQL instance
        /// </summary>
        /// <param name="instanceName">Name of the instance</param>
        /// <returns></returns>
        public static Dictionary<string, List<string>> GetSQLDatabasesAndFiles(String instanceName)
        {
            Dictionary<string, List<string>> dbToFilesDic = new Dictionary<string, List<string>>();

            // Building SQL connection string
            string conStr = GenerateConnString(instanceName, "", "");
            try
            {
                using (SqlConnection connObj = new SqlConnection(conStr))
                {
                    connObj.Open();

                    // This is an inner join, so a database with no rows in master_files is absent
                    // from the result. The key comparer is case-sensitive, while database names
                    // come back exactly as stored.
                    String queryStr = @"SELECT databases.name, files.physical_name " +
                                       "FROM master.sys.master_files AS files, master.sys.databases AS databases " +
                                       "WHERE files.database_id = databases.database_id";

                    using (SqlCommand cmObj = new SqlCommand(queryStr, connObj))
                    {

                        using (SqlDataReader dataReadObj = cmObj.ExecuteReader())
                        {
                            while (dataReadObj.Read())
                            {
                                String dbName = dataReadObj.GetString(0);
                                String physicalFileName = dataReadObj.GetString(1);
                                List<string> physicalFileList;

                                if (!dbToFilesDic.TryGetValue(dbName, out physicalFileList))
                                {
                                    physicalFileList = new List<string>();
                                    dbToFilesDic.Add(dbName, physicalFileList);
                                }
                                physicalFileList.Add(physicalFileName);
                            }
                        }

                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                // Open and ExecuteReader raise InvalidOperationException for more than timeouts,
                // for example a missing or closed connection. All such cases land here, and the
                // partly filled dictionary is returned.
                Trace.TraceWarning("Timeout exceeded: " + ex.Message);
            }
            catch (ArgumentException ex)
            {
                Trace.TraceWarning("Cannot connect to " + conStr + ": " + ex.Message);
            }
            catch (SqlException ex)
            {
                Trace.TraceWarning("Cannot determine list of SQL databases: " + ex.Message);
            }


            return dbToFilesDic;
        }

        /// <summary>
        /// Method to find if a backup was taken after a full backup
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="dbName"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static Boolean QuerySQLForRestoreAfterFullBackup(String instanceName, String dbName, String userName="", String password="")
        {
            Boolean bbackupPresent = false;

            using (SqlConnection sqlConn = new SqlConnection()) // Building SQL connection string
            {
                sqlConn.ConnectionString = GenerateConnString(instanceName, userName, password);

                try
                {
                    sqlConn.Open();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("\n QuerySQLForRestoreAfterFullBackup Error: " + ex.ToString());
                    throw new System.InvalidOperationException(Resources.FailedOpenConnectionError, ex);
                }

                using (SqlCommand sqlCommand = new SqlCommand())
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = CommandType.Text;
                    // Returns true only when a restore into this database happened after its
                    // latest full backup that is newer than its creation date. With no such full
                    // backup the subquery is NULL, the comparison is never true, and the result is
                    // false.
                    sqlCommand.CommandText = "SELECT TOP 1 rh.destination_database_name, rh.restore_date, bs.backup_start_date, bs.type " +
                                             "FROM msdb..restorehistory rh, msdb..backupset bs " +
                                             "WHERE rh.destination_database_name=@db " +
                                             "AND bs.type='D' " +
                                             "AND bs.database_name=@db " +
                                             "AND rh.restore_date > ( " +
                                             "SELECT TOP 1 bs.backup_start_date " +
                                             "FROM msdb..backupset bs, master..sysdatabases sd " +
                                             "WHERE bs.database_name = @db " +
                                             "AND sd.name = @db " +
                                             "AND bs.type = 'D' " +
                                             "AND bs.backup_start_date > sd.crdate " +
                                             "ORDER BY bs.backup_start_date DESC) " +
                                             "ORDER BY bs.backup_start_date DESC";
                    sqlCommand.Parameters.AddWithValue("@db", dbName);

                    using (SqlDataReader dbReader = sqlCommand.ExecuteReader())
                    {
                        if (dbReader.HasRows)
                        {
                            bbackupPresent = true;
                        }
                    }
                }
            }
            return bbackupPresent;
        }


        /// <summary>
        /// This method determines if the given database name is already present on the SQL instance
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="dbName"></param>
        /// <returns></returns>
        public static Boolean IsDatabaseExists(String instanceName, String dbName)
        {
            string conStr = GenerateConnString(instanceName, "", "");
            string queryStr = "select * from master.dbo.sysdatabases where name=@db";
            Boolean exists = false;

            using (SqlConnection connObj = new SqlConnection(conStr))
            {
                connObj.Open();
                using (SqlCommand cmObj = new SqlCommand(queryStr, connObj))
                {
                    cmObj.Parameters.AddWithValue("@db", dbName);
                    // The reader is not disposed explicitly; closing the connection when the using
                    // block ends releases it.
                    if (cmObj.ExecuteReader().HasRows)
                    {
                        exists = true;
                    }
                    else
                    {
                        exists = false;
                    }
                }
            }

            return exists;
        }


        /// <summary>
        /// This method returns if the given database is a system database (used for replication
        /// and SQL internal system)
        /// 
        /// Below are the names for system databases
        ///  - master
        ///  - model
        ///  - msdb
        /// </summary>
        /// <param name="dbName"></param>
        /// <returns></returns>
        public static Boolean IsSystemDatabase(String dbName)
        {
            // The check is case-sensitive and excludes tempdb, so "Master" or "tempdb" return
            // false.
            return SYSTEM_DATABASES.Contains(dbName);
        }


        

        /// <summary>
        /// This method will return a SQLDB object which contains database sizes and creation
        /// times
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="dbName"></param>
        /// <returns></returns>
        public static SQLDB GetSQLDBProperties(String instanceName, String dbName, String userName = "", String password = "")
        {
            SQLDB sqlDB = null;
            using (SqlConnection sqlConn = new SqlConnection()) // Building SQL connection string
            {
                sqlConn.ConnectionString = GenerateConnString(instanceName, userName, password);
                
                try
                {
                    sqlConn.Open();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("\n GetSQLDBProperties Error: " + ex.ToString());
                    throw new System.InvalidOperationException(Resources.FailedOpenConnectionError, ex);
                }

                using (SqlCommand sqlCommand = new SqlCommand())
                {

                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = CommandType.StoredProcedure;
                    sqlCommand.CommandText = @"sp_helpdb";

                    // sp_helpdb with a name returns the database row first and a file list as a
                    // second result set. Only the first result set is read, and the last row read
                    // wins.
                    sqlCommand.Parameters.Add(new SqlParameter(@"dbname", dbName));

                    using (SqlDataReader dbReader = sqlCommand.ExecuteReader())
                    {
                        while (dbReader.Read())
                        {
                            sqlDB = new SQLDB();
                            sqlDB.name = dbReader.GetString(0);
                            sqlDB.size = dbReader.GetString(1);
                            // Column 4 of the first sp_helpdb result set is read as the creation
                            // time string. The result is null when no row comes back.
                            sqlDB.creationTime = dbReader.GetString(4);
                        }
                    }


                }
            }

            return sqlDB;
        }

        /// <summary>
        /// Method to get the SQL DB recovery model
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="dbName"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static String GetSQLDBRecoveryModel(String instanceName, String dbName, String userName = "", String password = "")
        {

            using (SqlConnection sqlConn = new SqlConnection()) // Building SQL connection string
            {
                using (SqlCommand sqlCommand = new SqlCommand())
                {
                    sqlConn.ConnectionString = GenerateConnString(instanceName, userName, password);

                    try
                    {
                        sqlConn.Open();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("\n GetSQLDBRecoveryModel Error: " + ex.ToString());
                        throw new System.InvalidOperationException(Resources.FailedOpenConnectionError, ex);
                    }
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = CommandType.Text;
                    // This view is read without a database prefix, so it resolves in master, the
                    // catalog set by the connection string. No match returns an empty string.
                    sqlCommand.CommandText = "Select recovery_model_desc from sys.databases Where name=@db";
                    sqlCommand.Parameters.AddWithValue("@db", dbName);
                    using (SqlDataReader dbReader = sqlCommand.ExecuteReader())
                    {
                        if (dbReader.Read())
                        {
                            return dbReader.GetString(0);
                        }
                    }
                }
            }
            return String.Empty;
        }


        /// <summary>
        /// Method to obtain SQL product version
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static String GetSQLProductVersion(String instanceName, String userName = "", String password = "")
        {
            String productVersion = String.Empty;

            using (SqlConnection sqlConn = new SqlConnection()) // Building SQL connection string
            {
                sqlConn.ConnectionString = GenerateConnString(instanceName, userName, password);

                try
                {
                    sqlConn.Open();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("\n GetSQLProductVersion Error: " + ex.ToString());
                    throw new System.InvalidOperationException(Resources.FailedOpenConnectionError, ex);
                }

                using (SqlCommand sqlCommand = new SqlCommand())
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = CommandType.Text;
                    sqlCommand.CommandText = "Select SERVERPROPERTY('productversion')";
                    using (SqlDataReader dbReader = sqlCommand.ExecuteReader())
                    {
                        if (dbReader.Read())
                        {
                            productVersion = dbReader.GetString(0);
                        }
                    }
                }
            }
            return productVersion;
        }

        /// <summary>
        /// Method to obtain the default log and data paths of one instance
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static SQLDefaultPath GetSQLDefaultPaths(String instanceName, String userName = "", String password = "")
        {
            SQLDefaultPath sqlDefPath = new SQLDefaultPath();

            String productVersion = GetSQLProductVersion(instanceName, userName, password);

            if (!String.IsNullOrEmpty(productVersion))
            {
                // The major version is the text before the first dot of productversion; for
                // example, "10.50.1600.1" gives 10. A non-numeric value throws FormatException.
                int majorVer = int.Parse(productVersion.Split('.')[0]);

                // Versions up to 10 (2008 and 2008 R2) are read from the registry. Newer versions
                // are queried through SERVERPROPERTY.
                if (majorVer <= (int)EnumMssqlMajorVersion.SQL2008)
                {
                    GetSQLDefaultPaths08(sqlDefPath, instanceName);

                    // If the result is empty then check the alternate registry key
                    if (String.IsNullOrEmpty(sqlDefPath.log))
                    {
                        GetSQLDefaultPaths08Alternate(sqlDefPath);
                    }
                }
                else
                {
                    GetSQLDefaultPaths12(sqlDefPath, instanceName, userName, password);
                }
            }

            return sqlDefPath;
        }

        /// <summary>
        /// Private method to get sql default paths for SQL 2012 and above
        /// </summary>
        /// <param name="sqlDefPath"></param>
        /// <param name="instanceName"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        private static void GetSQLDefaultPaths12(SQLDefaultPath sqlDefPath, String instanceName, String userName = "", String password = "")
        {
            using (SqlConnection sqlConn = new SqlConnection()) // Building SQL connection string
            {
                sqlConn.ConnectionString = GenerateConnString(instanceName, userName, password);

                try
                {
                    sqlConn.Open();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("\n GetSQLDefaultPaths12 Error: " + ex.ToString());
                    throw new System.InvalidOperationException(Resources.FailedOpenConnectionError, ex);
                }

                using (SqlCommand sqlCommand = new SqlCommand())
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = CommandType.Text;
                    // Both properties return NULL on builds that lack them, and GetString then
                    // throws SqlNullValueException, which is not caught.
                    sqlCommand.CommandText = "Select SERVERPROPERTY('InstanceDefaultDataPath'), SERVERPROPERTY('InstanceDefaultLogPath')";
                    using (SqlDataReader dbReader = sqlCommand.ExecuteReader())
                    {
                        if (dbReader.Read())
                        {
                            sqlDefPath.data = dbReader.GetString(0);
                            sqlDefPath.log = dbReader.GetString(1);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Private method to get sql default paths for SQL 2008 and 2008R2
        /// </summary>
        /// <param name="sqlDefPath"></param>
        private static void GetSQLDefaultPaths08(SQLDefaultPath sqlDefPath, String instanceName)
        {
            // It is assumed by convention that the default log directory is a DATA subdirectory of the SQLPath
            // of the default instance. Because of this assumption, DBAs should not have DATA directories
            // anywhere else in the draining source directory, directly under SQLPath.
            object key = null;

            try
            {
                // Only the part after the last backslash is used as the registry value name, so
                // "srv\INST" and "INST" look up the same entry.
                Int32 iindex = instanceName.LastIndexOf('\\');
                String subInstanceName = null;
                if (iindex == -1)
                {
                    subInstanceName = instanceName;
                }
                else
                {
                    subInstanceName = instanceName.Substring(iindex + 1);
                }

                // Reads the non-Wow registry path through the process's own view. A 32-bit process
                // on a 64-bit OS is redirected to Wow6432Node.
                key = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", subInstanceName, null);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL" + "\n GetSQLDefaultPaths08 Error: " + ex.ToString());
                key = null;
            }

            string instanceKey = key != null ? key.ToString() : string.Empty;

            object defaultLogValue = null;
            // With no instance entry, instanceKey is empty and the path falls back to the
            // Microsoft SQL Server key's own Setup subkey.
            string regKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Microsoft SQL Server\" + instanceKey + SQLUtil.REG_SQL_SETUP_KEY;
            try
            {
                defaultLogValue = Microsoft.Win32.Registry.GetValue(regKey, "SQLPath", null);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(regKey + "\n GetSQLDefaultPaths08 Error: " + ex.ToString());
                defaultLogValue = null;
            }

            String defaultLogStr = defaultLogValue != null ? defaultLogValue.ToString() : String.Empty;

            if (!String.IsNullOrEmpty(defaultLogStr) && !defaultLogStr.EndsWith("\\"))
                defaultLogStr += "\\";

            // When SQLPath is empty, dataStr is the relative "DATA\", checked against the current
            // directory.
            String dataStr = defaultLogStr + "DATA\\";

            // Data and log are both set to the same folder. SQLPath's DATA subfolder is preferred
            // when it exists; otherwise SQLPath itself is used, with a trailing backslash added.
            if (Directory.Exists(dataStr))
            {
                sqlDefPath.data = dataStr;
                sqlDefPath.log = dataStr;
            }
            else
            {
                sqlDefPath.data = defaultLogStr;
                sqlDefPath.log = defaultLogStr;
            }
        }

        /// <summary>
        /// Private method to get sql default paths for SQL 2008 and 2008R2 alternate
        /// </summary>  
        /// <param name="sqlDefPath"></param>
        private static void GetSQLDefaultPaths08Alternate(SQLDefaultPath sqlDefPath)
        {
            object defaultLogValue = null;
            try
            {
                defaultLogValue = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\MSSQLServer\Setup", "SQLPath", null);
            }
            catch
            {
                defaultLogValue = null;
            }

            String defaultLogStr = defaultLogValue != null ? defaultLogValue.ToString() : String.Empty;

            if (!String.IsNullOrEmpty(defaultLogStr) && !defaultLogStr.EndsWith("\\"))
                defaultLogStr += "\\";

            sqlDefPath.data = defaultLogStr;
            sqlDefPath.log = defaultLogStr;
        }

        /// <summary>
        /// This method returns the instance name which is active node in cluster
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static String GetInstanceActiveNode(String instanceName, String userName = "", String password = "")
        {
            String activeNode = String.Empty;

            using (SqlConnection sqlConn = new SqlConnection()) // Building SQL connection string
            {
                using (SqlCommand sqlCommand = new SqlCommand())
                {
                    sqlConn.ConnectionString = GenerateConnString(instanceName, userName, password);

                    try
                    {
                        sqlConn.Open();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("\n GetInstanceActiveNode Error: " + ex.ToString());
                        throw new System.InvalidOperationException(Resources.FailedOpenConnectionError, ex);
                    }
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = CommandType.Text;
                    sqlCommand.CommandText = "Select ServerProperty('ComputerNamePhysicalNetBIOS')";
                    using (SqlDataReader dbReader = sqlCommand.ExecuteReader())
                    {
                        // The last row read wins; when no row is read, the result is an empty
                        // string.
                        while (dbReader.Read())
                        {
                            activeNode = dbReader.GetString(0);
                        }
                    }
                }
            }
            return activeNode;
        }


        /// <summary>
        /// Returns a list of logon names are mapped to running SQL Server instances.
        /// </summary>
        /// <returns>A list of logon names.</returns>
        public static IEnumerable<String> GetRunningInstanceLogonNames()
        {
            // Evaluation is deferred: the registry scan and service checks run each time the
            // result is enumerated.
            return SQLUtil.GetAllSQLInstances().Where(
                instanceName => IsRunningInstance(instanceName)).Select(
                    instanceName => GetLogonNameFromPath(instanceName));
        }

        
        public static Boolean IsRunningInstance(String instanceName)
        {
            Boolean isRunning = false;
            String serviceName = String.Empty;

            if (IsSQLDefaultInstance(instanceName))
            {
                serviceName = SQLUtil.REG_KEY_MSSQLSERVER;
            }
            else
            {
                // A named instance is mapped to its Windows service name, "MSSQL$" followed by the
                // text after the first backslash. For example, "srv\INST" becomes "MSSQL$INST".
                serviceName = @"MSSQL$" + instanceName.Substring(instanceName.IndexOf(@"\") + 1);
            }

            try
            {
                // Check if service running
                using (ServiceController sqlServiceController = new ServiceController(serviceName))
                {
                    if (sqlServiceController.Status == ServiceControllerStatus.Running)
                    {
                        isRunning = true;
                    }
                }
            }
            catch
            {
            }

            return isRunning;
        }

        public static String GetInstanceNameFromPath(String instancePath)
        {
            String resultInstanceName = String.Empty;

            // A null path throws here. The result is the text after the first backslash, or an
            // empty string when there is none.
            if (instancePath.Contains(@"\"))
            {
                resultInstanceName = instancePath.Substring(instancePath.IndexOf(@"\") + 1);
            }

            return resultInstanceName;
        }

        public static String GetSQLServerNameFromPath(String instancePath)
        {
            // For a clustered instance this returns the virtual server name from the path. For
            // anything else it returns the local DNS host name, whatever server the path names.
            if (IsSQLVirtualServerInstance(instancePath))
            {
                if (instancePath.Contains(@"\"))
                {
                    return instancePath.Substring(0, instancePath.IndexOf(@"\"));
                }
                else
                {
                    return instancePath;
                }
            }
            else
            { 
                return Dns.GetHostName();
            }
        }

        public static String GetServerNameFromPath(String instancePath)
        {
            if (instancePath.Contains(@"\"))
            {
                return instancePath.Substring(0, instancePath.IndexOf(@"\"));
            }
            else
            {
                return instancePath;
            }
        }


        #region Utility methods

        public static String DisplayLocalHostName()
        {
            String hostName = null;

            try
            {
                // Resolving an empty string returns the local host entry. The result is
                // lower-cased and is null on any failure.
                hostName = Dns.GetHostEntry("").HostName.ToLower();
            }
            catch (SocketException err)
            {
                Trace.WriteLine("Error Information: " + err.ToString());
            }
            catch (Exception err)
            {
                Trace.WriteLine("Error Information: " + err.ToString());
            }

            return hostName;
        }


        public static String GetLogonNameFromPath(String instancePath)
        {
            string delimiter = @"\";
            String logonName = instancePath;

            String[] split = instancePath.Split(delimiter.ToCharArray());

            // For the default instance the logon name is the bare server name; for a named
            // instance it is the full path. For example, "srv\MSSQLSERVER" gives "srv" and
            // "srv\INST" stays "srv\INST".
            if (split.Length > 1 && String.Compare(split[1], REG_KEY_MSSQLSERVER, true) == 0)
            {
                logonName = split[0];
            }
            return logonName;
        }



        /// <summary>
        /// A utility function to generate or unquote identifiers when concatinating them
        /// to create valid T-SQL statements.
        ///
        /// Replace any instances" (single quote) with "''" (double single quote)
        /// This has the effect of turning "'" into "''"
        /// so that it is a legal T-SQL identifier.
        ///
        /// More information available at
        ///  http://msdn.microsoft.com/en-us/library/ms175874.aspx
        /// </summary>
        /// <param name="identifier">to be quoted</param>
        /// <returns>original identifier<</returns>
        public static String QuoteDatabaseIdentifier(String identifier)
        {
            // Only single quotes are doubled, which suits values placed inside single-quoted T-SQL
            // literals; brackets and double quotes are left unchanged.
            return identifier.Replace("'", "''");
        }
        #endregion Utility methods


        /// <summary>
        /// Returns a list of names that include the textual name of the localhost,
        /// and the names for any virtual (clustered) SQL Server instances running on the local machine.
        /// </summary>
        /// <returns>A list of server name strings.</returns>
        public static List<String> GetLocalHostAliases()
        {
            List<String> aliases = new List<String>();

            aliases.AddRange(SQLUtil.GetVirtualServerNamesOnLocalMachine());

            try
            {
                using (ManagementObjectSearcher mos = new ManagementObjectSearcher(
                    @"root\MSCluster",
                    "SELECT * FROM MSCluster_Cluster"))
                {
                    foreach (ManagementObject mo in mos.Get())
                    {
                        using (mo)
                        {
                            // Adds cluster names found through WMI. On a machine without the
                            // MSCluster namespace the query fails and only the registry-derived
                            // names remain.
                            aliases.Add(mo.Properties["Name"].Value.ToString());
                        }
                    }
                }
            }
            catch (ManagementException)
            {
                // Operation failed, we have no meaningful alternative. 
            }

            // Distinct uses ordinal, case-sensitive comparison, so names that differ only in case
            // are both kept.
            return aliases.Distinct().ToList();
        }

        /// <summary>
        /// Provides an enumeration of all virtual SQL Server names on the local host.
        /// </summary>
        /// <returns>An enumeration of the string names of local virtual servers.</returns>
        private static List<String> GetVirtualServerNamesOnLocalMachine()
        {
            const string baseInstanceNameRegistryPath =
                SQLUtil.REG_SQL_INSTANCES_NAME_KEY;

            List<String> localVirtualServerNames = new List<String>();

            Action<RegistryKey> getVirtualServerNamesFromKey = (RegistryKey baseHKLMKey) =>
            {
                if (baseHKLMKey == null)
                {
                    return;
                }

                using (RegistryKey baseInstanceKey =
                    baseHKLMKey.OpenSubKey(baseInstanceNameRegistryPath))
                {
                    if (baseInstanceKey != null)
                    {
                        foreach (String keyInstanceName in
                            baseInstanceKey.GetValueNames())
                        {
                            String keyInstancePath =
                                baseInstanceKey.GetValue(keyInstanceName).ToString();
                            using (RegistryKey subInstanceKey =
                                baseHKLMKey.OpenSubKey(
                                    SQLUtil.REG_MSSQL_SERVER_KEY + keyInstancePath +
                                    SQLUtil.REG_KEY_CLUSTER))
                            {
                                if (subInstanceKey != null)
                                {
                                    String clusteredServerName =
                                        subInstanceKey.GetValue(
                                            SQLUtil.REG_KEY_CLUSTER_NAME).ToString();
                                    localVirtualServerNames.Add(clusteredServerName);
                                }
                            }
                        }
                    }
                }
                return;
            };

            using (RegistryKey localKey = Environment.Is64BitOperatingSystem ?
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64) :
                Registry.LocalMachine)
            {
                getVirtualServerNamesFromKey(localKey);
            }

            if (Environment.Is64BitOperatingSystem)
            {
                //For 32-bit SQL instances installed on 64-bit machines
                using (RegistryKey instanceWowKey =
                    RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    getVirtualServerNamesFromKey(instanceWowKey);
                }
            }

            return localVirtualServerNames;
        }

        /// <summary>
        /// This method returns all the databases available on the given instance/server
        /// which are not part of the AAG
        /// </summary>
        /// <param name="instanceName"></param>
        /// <returns></returns>
        public static List<String> GetNonAAGSQLDatabases(String instanceName, String userName = "", String password = "")
        {
            List<String> lstStrDBs = new List<String>();
            try
            {
                using (SqlConnection sqlConn = new SqlConnection())
                {
                    // Building SQL connection string
                    sqlConn.ConnectionString = GenerateConnString(instanceName, userName, password);

                    try
                    {
                        sqlConn.Open();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("\n GetNonAAGSQLDatabases Error: " + ex.ToString());
                        throw new System.InvalidOperationException(Resources.FailedOpenConnectionError, ex);
                    }

                    using (SqlCommand sqlCommand = new SqlCommand())
                    {
                        sqlCommand.Connection = sqlConn;
                        sqlCommand.CommandType = CommandType.Text;
                        // Databases that have replica state rows, meaning availability group
                        // databases, are excluded. The DMV exists from SQL Server 2012 onward, so
                        // on older versions the query fails and an empty list is returned.
                        sqlCommand.CommandText = "SELECT name FROM master..sysdatabases ms " +
                                                 "WHERE ms.dbid not in (select database_id from sys.dm_hadr_database_replica_states)";

                        using (SqlDataReader dbReader = sqlCommand.ExecuteReader())
                        {
                            while (dbReader.Read())
                            {
                                lstStrDBs.Add(dbReader.GetString(0));
                            }
                        }
                    }
                }
            }
            catch(SqlException ex)
            {
                Trace.TraceWarning("Cannot determine list of databases: " + ex.Message);
            }
            
            return lstStrDBs;
        }

        /// <summary>
        /// This method returns all the databases available on the given AAG and the AAG Name. Also this method handles only connection and not instance
        /// not part of the AAG
        /// </summary>
        /// <param name="instanceName"></param>
        /// <returns></returns>
        public static Dictionary<String, List<String>> GetAAGAndDBs(String instanceName)
        {
            Dictionary<string, List<string>> aagdbDic = new Dictionary<string, List<string>>();

            // Building SQL connection string
            string conStr = GenerateConnString(instanceName, "", "");
            try
            {
                using (SqlConnection connObj = new SqlConnection(conStr))
                {
                    connObj.Open();

                    //Query to get all the AAG and DB          
                    String queryStr = "SELECT DISTINCT ag.name, DB_NAME(dhdrs.database_id) as dbname " +
                                      "FROM sys.availability_groups ag, sys.dm_hadr_database_replica_states dhdrs " +
                                      "WHERE ag.group_id=dhdrs.group_id " +
                                      "ORDER by ag.name, dbname";

                    using (SqlCommand cmObj = new SqlCommand(queryStr, connObj))
                    {

                        using (SqlDataReader dataReadObj = cmObj.ExecuteReader())
                        {
                            // A rejected connection string throws ArgumentException, which is not
                            // caught; only SqlException is handled.
                            string aagCurrent = string.Empty;
                            string dbName = string.Empty;
                            while (dataReadObj.Read())
                            {
                                aagCurrent = dataReadObj.GetString(0);
                                dbName = dataReadObj.GetString(1);

                                // Populate the dictionary with the aag name and db name list
                                List<string> dbList;

                                if (!aagdbDic.TryGetValue(aagCurrent, out dbList))
                                {
                                    dbList = new List<string>();
                                    aagdbDic.Add(aagCurrent, dbList);
                                }
                                dbList.Add(dbName);
                            }
                        }

                    }
                }
            }
            catch (SqlException ex)
            {
                Trace.TraceWarning("Cannot determine list of SQL AAG and databases: " + ex.Message);
            }

            return aagdbDic;
        }
       
        /// <summary>
        /// This method returns all the AAG available on the given instance/server
        /// </summary>
        /// <param name="instanceName"></param>
        /// <returns></returns>
        public static List<String> GetAAGList(String instanceName)
        {
            List<String> lstAag = new List<String>();

            // Building SQL connection string
            string conStr = GenerateConnString(instanceName, "", "");
            try
            {
                using (SqlConnection connObj = new SqlConnection(conStr))
                {
                    connObj.Open();

                    //Query to get all the AAG         
                    String queryStr = "SELECT DISTINCT ag.name " +
                                      "FROM sys.availability_groups ag " +
                                      "ORDER by ag.name";

                    using (SqlCommand cmObj = new SqlCommand(queryStr, connObj))
                    {

                        using (SqlDataReader dataReadObj = cmObj.ExecuteReader())
                        {
                            while (dataReadObj.Read())
                            {
                                lstAag.Add(dataReadObj.GetString(0));
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                Trace.TraceWarning("Cannot determine list of SQL AAG : " + ex.Message);
            }

            return lstAag;
        }

        /// <summary>
        /// This method returns all the databases List on the given AAG and instance. Also this method 
        /// handles only connection and not instance
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="aagName"></param>
        /// <returns></returns>
        public static List<String> GetDbListOfAAG(String instanceName, string aagName)
        {
            // A null or empty group name returns null rather than an empty list.
            if (String.IsNullOrEmpty(aagName))
            {
                return null;
            }

            List<string> aagDBList = new List<string>();

            // Building SQL connection string
            string conStr = GenerateConnString(instanceName, "", "");
            try
            {
                using (SqlConnection connObj = new SqlConnection(conStr))
                {
                    connObj.Open();

                    //Query to get all the AAG and DB          
                    String queryStr = "SELECT DISTINCT ag.name, DB_NAME(dhdrs.database_id) as dbname " +
                                      "FROM sys.availability_groups ag, sys.dm_hadr_database_replica_states dhdrs " +
                                      "WHERE ag.name = @aag " +
                                      "and ag.group_id=dhdrs.group_id " +
                                      "ORDER by ag.name, dbname";

                    using (SqlCommand cmObj = new SqlCommand(queryStr, connObj))
                    {
                        cmObj.Parameters.AddWithValue("@aag", aagName);

                        using (SqlDataReader dataReadObj = cmObj.ExecuteReader())
                        {
                            while (dataReadObj.Read())
                            {
                                string dbName = dataReadObj.GetString(1);
                                // Add the db name to the list
                                aagDBList.Add(dbName);
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                Trace.TraceWarning("Cannot determine database list of SQL AAG : " + ex.Message);
            }

            return aagDBList;
        }


        /// <summary>
        /// This method returns all the database backup preference on the given AAG 
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="aagName"></param>
        /// <returns></returns>
        public static string GetBackupPrefOfAAG(String instanceName, string aagName)
        {
            // A null or empty group name returns null. An unknown group, or an unmapped preference
            // value, also yields null from the CASE expression, and GetString then throws
            // SqlNullValueException.
            if (String.IsNullOrEmpty(aagName))
            {
                return null;
            }
            string backupPrefDesc = null;

            // Building SQL connection string
            string conStr = GenerateConnString(instanceName, "", "");
            try
            {
                using (SqlConnection connObj = new SqlConnection(conStr))
                {
                    connObj.Open();

                    //Query to get all the AAG backup preference on the given AAG name        
                    String queryStr = "SELECT automated_backup_preference_desc, " +
                                      "CASE automated_backup_preference_desc " +
                                      "WHEN 'primary' THEN 'Primary' " +
                                      "WHEN 'secondary' THEN 'Prefer Secondary' " +
                                      "WHEN 'secondary_only' THEN 'Secondary Only' " +
                                      "WHEN 'none' THEN 'Any Replica' " +
                                      "END " +
                                      "FROM sys.availability_groups ag " +
                                      "WHERE ag.name = @aag";

                    using (SqlCommand cmObj = new SqlCommand(queryStr, connObj))
                    {
                        cmObj.Parameters.AddWithValue("@aag", aagName);

                        using (SqlDataReader dataReadObj = cmObj.ExecuteReader())
                        {
                            while (dataReadObj.Read())
                            {
                                // Use second column as primary/secondary option
                                // is for SQM 
                                backupPrefDesc = dataReadObj.GetString(1);
                                break;
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                Trace.TraceWarning("Cannot determine backup preference of SQL AAG : " + ex.Message);
            }

            return backupPrefDesc;
        }

        /// <summary>
        /// Method to generate the connection string
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string GenerateConnString(string instanceName, string username = "", string password = "")
        {
            RegistryKey tcpKey = null;
            RegistryKey sqlKey = null;
            String port = null;
            // Fallback connection string used when the registry cannot be opened or read; the
            // port-specific form below overwrites it on success.
            string connstr = string.Format("Server={0};Initial Catalog=master;", instanceName);

            // IndexOf returns -1 for a path with no backslash, so +1 yields 0 and the whole input
            // is taken as the instance name. A trailing backslash yields an empty string, which is
            // mapped to the default instance.
            string instanceNameOnly = instanceName.Substring(instanceName.IndexOf(@"\") + 1);
            if (instanceNameOnly == string.Empty)
            {
                // This registry key name is also the default instance's name, so a path that ends
                // in a backslash resolves to the default instance.
                instanceNameOnly = SQLUtil.REG_KEY_MSSQLSERVER;
            }

            try
            {
                // Opening New Registry Based on the OS Architecture type
                if (Environment.Is64BitOperatingSystem)
                {
                    sqlKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    sqlKey = Registry.LocalMachine;
                }

                try
                {
                    tcpKey = sqlKey.OpenSubKey(SQLUtil.REG_MSSQL_SERVER_KEY + instanceNameOnly + @"\MSSQLServer\SuperSocketNetLib\Tcp");

                    if (tcpKey != null)
                    {
                        // The port is read from the 64-bit registry view only. When the TcpPort
                        // value is absent, GetValue returns null and ToString throws; the inner
                        // catch then keeps the port-less string built above.
                        port = tcpKey.GetValue("TcpPort").ToString();
                    }

                    // If TCP port is empty return connction string without port number
                    if (string.IsNullOrEmpty(port))
                    {
                        connstr = string.Format("Server={0};Initial Catalog=master;", instanceName);
                    }
                    else
                    {
                        // The port is appended after a comma, which is the SqlClient form for an
                        // explicit TCP port. For example, "srv\INST" with port 1500 becomes
                        // "Server=srv\INST,1500;".
                        connstr = string.Format("Server={0},{1};Initial Catalog=master;", instanceName, port);
                    }
                }
                catch
                {
                    Trace.WriteLine("Could not find any instances under the registry key");
                }
                finally
                {
                    if (tcpKey != null)
                    {
                        tcpKey.Close();
                        tcpKey = null;
                    }

                }
            }
            catch
            {
                Trace.WriteLine("Could not find any instances under the registry key");
            }
            finally
            {
                if (sqlKey != null)
                {
                    sqlKey.Close();
                    sqlKey = null;

                }
            }

            //Check for Username and password empty
            //If not then create connection string with sqlserverlogin else use integrated security

            if (username != string.Empty && password != string.Empty)
            {
                // AppendKeyValuePair quotes a value that holds a delimiter such as ';' or '='.
                StringBuilder loginStr = new StringBuilder(connstr);
                System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(loginStr, "User Id", username);
                System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(loginStr, "Password", password);
                connstr = loginStr.Append(";").ToString();
            }
            else
            {
                connstr = connstr + "Integrated Security=SSPI;";
            }
            return connstr;
        }

        /// <summary>
        /// This method returns if the AAG name exists in the SQL
        /// </summary>
        /// <param name="aagName"></param>
        /// <param name="instanceName"></param>
        /// <param name="aagGUID"></param>
        /// <returns></returns>
        public static bool GetAAGGUIDFromAAGName(string aagName, string instanceName, out string aagGUID)
        {
            aagGUID = string.Empty;
            string conStr = GenerateConnString(instanceName, "", "");
            try
            {
                using (SqlConnection connObj = new SqlConnection(conStr))
                {
                    connObj.Open();

                    // Group names are compared by SQL collation rules.
                    string queryStr = "SELECT group_id FROM msdb.sys.availability_groups WHERE name=@aag";

                    using (SqlCommand cmObj = new SqlCommand(queryStr, connObj))
                    {
                        // AddWithValue has to be used as direct usage of the parameter causes SQL injection
                        cmObj.Parameters.AddWithValue("@aag", aagName);
                        using (SqlDataReader dataReadObj = cmObj.ExecuteReader())
                        {
                            // An unknown name gives no row, so the result is false and aagGUID
                            // stays empty.
                            if (dataReadObj.Read())
                            {
                                aagGUID = dataReadObj.GetGuid(0).ToString();
                                return true;
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                Trace.TraceWarning("Cannot determine the aag id of SQL AG '" + aagName + "' on instance '" + instanceName + "' : " + ex.Message);
            }
            return false;
        }


        /// <summary>
        /// Returns true if the AAG name is of cluster less type
        /// </summary>
        /// <param name="aagName"></param>
        /// <param name="instanceName"></param>
        /// <returns></returns>
        public static bool IsClusterLessAvailabilityGroup(string aagName, string instanceName)
        {
            string conStr = GenerateConnString(instanceName, "", "");
            try
            {
                using (SqlConnection connObj = new SqlConnection(conStr))
                {
                    connObj.Open();

                    string queryStr = "SELECT cluster_type FROM msdb.sys.availability_groups WHERE name=@aag";

                    using (SqlCommand cmObj = new SqlCommand(queryStr, connObj))
                    {
                        // AddWithValue has to be used as direct usage of the parameter causes SQL injection
                        cmObj.Parameters.AddWithValue("@aag", aagName);
                        using (SqlDataReader dataReadObj = cmObj.ExecuteReader())
                        {
                            dataReadObj.Read();
                            // cluster_type is read as a byte. Only 2 (NONE) is cluster less; any
                            // other value, a missing row or an exception returns false, because
                            // every exception is caught here.
                            byte aagClusterType = dataReadObj.GetByte(0);
                            if (aagClusterType == 2) // 2 None
                                return true; // cluster less types
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Cannot determine the cluster_type of SQL AG '" + aagName + "' on instance '" + instanceName + "' : " + ex.Message);
            }

            return false; // cluster full types or none or error occured
        }


        /// <summary>
        /// Method to check if the database is present in an AAG
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="dbName"></param>
        /// <returns></returns>
        public static Boolean IsDbInAAG(String instanceName, String dbName)
        {
            if (String.IsNullOrEmpty(dbName))
            {
                return false;
            }
            string groupDatabaseId = null;

            // Building SQL connection string
            string conStr = GenerateConnString(instanceName, "", "");
            try
            {
                using (SqlConnection connObj = new SqlConnection(conStr))
                {
                    connObj.Open();
                    String queryStr = "SELECT group_database_id FROM sys.databases sdb WHERE sdb.name = @db";

                    using (SqlCommand cmObj = new SqlCommand(queryStr, connObj))
                    {
                        cmObj.Parameters.AddWithValue("@db", dbName);
                        // group_database_id is NULL for databases outside an availability group.
                        // ExecuteScalar then returns DBNull, whose text is empty, so the result is
                        // false. An unknown database yields null and also false.
                        object value = cmObj.ExecuteScalar();
                        if (value != null)
                        {
                            groupDatabaseId = value.ToString();
                            if (groupDatabaseId.Length > 0)
                                return true;
                        }                      
                    }
                }
            }
            catch (SqlException ex)
            {
                Trace.TraceWarning("Cannot determine backup preference of SQL AAG : " + ex.Message);
            }

            return false; // not an AAG
        }

        /// <summary>
        /// This method returns true if the AAG has a database with AUTOMATIC seeding mode for at least one replica
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="aagName"></param>
        /// <returns></returns>
        public static Boolean IsAAGWithAutoSeeding(String instanceName, String aagName)
        {
            if (String.IsNullOrEmpty(aagName))
            {
                return false;
            }
            String seedingMode = null;

            // Building SQL connection string
            String conStr = GenerateConnString(instanceName, "", "");
            try
            {
                using (SqlConnection connObj = new SqlConnection(conStr))
                {
                    connObj.Open();
                    // The first line has no trailing space before FROM, and one join is followed
                    // by a non-breaking space character; the query text depends on the server
                    // accepting both.
                    String queryStr = @"SELECT ar.seeding_mode_desc AS 'SeedingMode'" +
                                      @"FROM sys.availability_replicas ar " +
                                      "JOIN sys.availability_groups ag\u00A0" +
                                      @"ON ar.group_id = ag.group_id " +
                                      @"JOIN sys.dm_hadr_availability_replica_states ars ON ars.replica_id = ar.replica_id" +
                                      @" WHERE ag.name=@aag" +
                                      @" GROUP BY ar.seeding_mode_desc";

                    using (SqlCommand cmObj = new SqlCommand(queryStr, connObj))
                    {
                        cmObj.Parameters.AddWithValue("@aag", aagName);
                        using (SqlDataReader dataReadObj = cmObj.ExecuteReader())
                        {
                            // One grouped row per seeding mode, so a second row means a mix of modes.
                            object value = dataReadObj.Read() ? dataReadObj.GetValue(0) : null;
                            if (value != null && !dataReadObj.Read())
                            {
                                seedingMode = value.ToString();
                                if (seedingMode.Length > 0 && seedingMode == @"AUTOMATIC") // if there is a mix of modes like MANUAL and AUTOMATIC given as input, that counts as manual seeding mode
                                    return true;
                            }
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                Trace.TraceWarning("Cannot determine backup preference of SQL AAG : " + ex.Message);
            }

            return false;
        }


        /// <summary>
        /// Resolves a potentially incomplete host name into the corresponding fully qualified domain name.
        /// </summary>
        /// <param name="hostName">The non-FQDN host name.</param>
        /// <returns>The resolved FQDN host name.</returns>
        public static String GetHostResolvedName(String hostName)
        {
            Trace.WriteLine(String.Format("Entering GetHostResolveName({0})", hostName));

            String resolvedName = hostName;

            try
            {
                // Returns the lower-cased name from DNS. When resolution throws, the input is
                // returned unchanged, with its original casing.
                resolvedName = Dns.GetHostEntry(hostName).HostName.ToLower();
            }
            catch (SystemException ex)
            {
                Trace.TraceError(@"Failed to resolve hostname: " + ex);
            }

            Trace.WriteLine(String.Format("Exiting GetHostResolveName({0}) - {1}", hostName, resolvedName));
            return resolvedName;
        }
    }
}
