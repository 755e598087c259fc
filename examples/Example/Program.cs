using System;
using SQLUtilNS;

namespace Example
{
    /// <summary>
    /// Prints the SQL Server instances found in the registry, then one instance's version, default
    /// paths, databases and availability groups. Usage: Example.exe [instance path] [user password]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string instance = args.Length > 0 ? args[0] : @"localhost\INST";
            string user = args.Length > 2 ? args[1] : "", password = args.Length > 2 ? args[2] : "";

            Console.WriteLine("Instances: " + string.Join(", ", SQLUtil.GetAllSQLInstances()));
            Console.WriteLine("Version of {0}: {1}", instance, SQLUtil.GetSQLProductVersion(instance, user, password));
            SQLDefaultPath paths = SQLUtil.GetSQLDefaultPaths(instance, user, password);
            Console.WriteLine("Default data path: {0}, log path: {1}", paths.data, paths.log);
            foreach (string database in SQLUtil.GetSQLDatabases(instance, user, password))
                Console.WriteLine("Database {0}: {1}", database, SQLUtil.GetSQLDBRecoveryModel(instance, database, user, password));
            foreach (var group in SQLUtil.GetAAGAndDBs(instance))
                Console.WriteLine("Availability group {0}: {1}", group.Key, string.Join(", ", group.Value));
        }
    }
}
