// Stand-in: the catalog statements of the SQL Server stand-in (tests and the example only):
// databases, their files, backups and restores, server properties and availability groups.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public partial class Engine
    {
        IEnumerable<Database> Sorted
        {
            get { return Instance.Databases.OrderBy(d => d.DbId); }
        }

        /// <summary>The rows of sys.dm_hadr_database_replica_states: one a database of a group.</summary>
        IEnumerable<KeyValuePair<AvailabilityGroup, Database>> ReplicaStates
        {
            get
            {
                return from g in Instance.AvailabilityGroups
                       from gd in g.Databases
                       let d = Instance.FindDatabase(gd.Name)
                       where d != null
                       select new KeyValuePair<AvailabilityGroup, Database>(g, d);
            }
        }

        object DatabaseColumn(Database database, string column)
        {
            switch (column.ToLowerInvariant())
            {
                case "name": return database.Name;
                case "recovery_model_desc": return database.RecoveryModel;
                case "group_database_id":
                    foreach (AvailabilityGroup group in Instance.AvailabilityGroups)
                        foreach (GroupDatabase gd in group.Databases)
                            if (Instance.Same(gd.Name, database.Name))
                                return gd.GroupDatabaseId;
                    return null;
            }
            throw new SqlError(207, "Invalid column name '{0}'.", column);
        }

        object GroupColumn(AvailabilityGroup group, string column)
        {
            switch (column.ToLowerInvariant())
            {
                case "name": return group.Name;
                case "group_id": return group.GroupId;
                case "cluster_type": return group.ClusterType;
                case "automated_backup_preference_desc": return group.BackupPreference;
            }
            throw new SqlError(207, "Invalid column name '{0}'.", column);
        }

        object ServerProperty(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "productversion": return Instance.ProductVersion;
                case "isclustered": return Instance.IsClustered ? 1 : 0;
                case "instancedefaultdatapath": return Instance.DefaultDataPath;
                case "instancedefaultlogpath": return Instance.DefaultLogPath;
                case "computernamephysicalnetbios": return Instance.ComputerNamePhysicalNetBIOS;
            }
            return null;
        }

        void AddCatalog()
        {
            On(@"SELECT name FROM master\.\.sysdatabases", (m, b) =>
                b.Result(Rows(new Table("name"), Sorted, d => new object[] { d.Name })));
            On(@"SELECT count\(\*\) FROM master\.\.sysdatabases", (m, b) =>
                b.Result(new Table("").Add(Instance.Databases.Count)));
            On(@"select \* from master\.dbo\.sysdatabases where name=(@\w+)", (m, b) =>
                b.Result(Rows(new Table("name", "dbid", "crdate"), Sorted.Where(d => Instance.Same(d.Name, b.Value(m.Groups[1].Value))),
                    d => new object[] { d.Name, d.DbId, d.Created })));
            On(@"SELECT name FROM master\.\.sysdatabases ms WHERE ms\.dbid not in \(select database_id from sys\.dm_hadr_database_replica_states\)", (m, b) =>
                b.Result(Rows(new Table("name"), Sorted.Where(d => !ReplicaStates.Any(s => s.Value == d)), d => new object[] { d.Name })));
            On(@"SELECT databases\.name, files\.physical_name FROM master\.sys\.master_files AS files, master\.sys\.databases AS databases WHERE files\.database_id = databases\.database_id", (m, b) =>
                b.Result(Rows(new Table("name", "physical_name"), from d in Sorted from f in d.Files select new object[] { d.Name, f }, r => r)));
            On(@"Select (\w+) from sys\.databases(?: \w+)? Where (?:\w+\.)?name ?= ?(@\w+)", (m, b) =>
                b.Result(Rows(new Table(m.Groups[1].Value), Sorted.Where(d => Instance.Same(d.Name, b.Value(m.Groups[2].Value))),
                    d => new object[] { DatabaseColumn(d, m.Groups[1].Value) })));
            On(@"SELECT TOP 1 rh\.destination_database_name, rh\.restore_date, bs\.backup_start_date, bs\.type FROM msdb\.\.restorehistory rh, msdb\.\.backupset bs WHERE rh\.destination_database_name=(@\w+) AND bs\.type='D' AND bs\.database_name=@\w+ AND rh\.restore_date > \( SELECT TOP 1 bs\.backup_start_date FROM msdb\.\.backupset bs, master\.\.sysdatabases sd WHERE bs\.database_name = @\w+ AND sd\.name = @\w+ AND bs\.type = 'D' AND bs\.backup_start_date > sd\.crdate ORDER BY bs\.backup_start_date DESC\) ORDER BY bs\.backup_start_date DESC",
                (m, b) => b.Result(RestoreAfterFullBackup(Instance.FindDatabase(b.Value(m.Groups[1].Value)))));
            On(@"Select ((?:SERVERPROPERTY\('\w+'\)(?:, )?)+)", (m, b) =>
            {
                var names = Regex.Matches(m.Groups[1].Value, @"'(\w+)'").Cast<Match>().Select(p => p.Groups[1].Value).ToArray();
                b.Result(new Table(names.Select(n => "").ToArray()).Add(names.Select(ServerProperty).ToArray()));
            });
            procedures["sp_helpdb"] = HelpDb;

            On(@"SELECT DISTINCT ag\.name FROM sys\.availability_groups ag ORDER by ag\.name", (m, b) =>
                b.Result(Rows(new Table("name"), Instance.AvailabilityGroups.Select(g => g.Name).Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase), n => new object[] { n })));
            On(@"SELECT DISTINCT ag\.name, DB_NAME\(dhdrs\.database_id\) as dbname FROM sys\.availability_groups ag, sys\.dm_hadr_database_replica_states dhdrs WHERE (?:ag\.name = (@\w+) and )?ag\.group_id=dhdrs\.group_id ORDER by ag\.name, dbname", (m, b) =>
                b.Result(Rows(new Table("name", "dbname"), ReplicaStates
                    .Where(s => !m.Groups[1].Success || Instance.Same(s.Key.Name, b.Value(m.Groups[1].Value)))
                    .Select(s => s.Key.Name + "\0" + s.Value.Name).Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s, StringComparer.OrdinalIgnoreCase), s => s.Split('\0'))));
            On(@"SELECT automated_backup_preference_desc, CASE automated_backup_preference_desc ((?:WHEN '[^']*' THEN '[^']*' )+)END FROM sys\.availability_groups ag WHERE ag\.name = (@\w+)", (m, b) =>
            {
                var mapping = Regex.Matches(m.Groups[1].Value, @"WHEN '([^']*)' THEN '([^']*)'").Cast<Match>();
                b.Result(Rows(new Table("automated_backup_preference_desc", ""), Instance.AvailabilityGroups.Where(g => Instance.Same(g.Name, b.Value(m.Groups[2].Value))),
                    g => new object[] { g.BackupPreference, mapping.Where(w => Instance.Same(w.Groups[1].Value, g.BackupPreference)).Select(w => w.Groups[2].Value).FirstOrDefault() }));
            });
            On(@"SELECT (\w+) FROM msdb\.sys\.availability_groups WHERE name=(@\w+)", (m, b) =>
                b.Result(Rows(new Table(m.Groups[1].Value), Instance.AvailabilityGroups.Where(g => Instance.Same(g.Name, b.Value(m.Groups[2].Value))),
                    g => new object[] { GroupColumn(g, m.Groups[1].Value) })));
            On(@"SELECT ar\.seeding_mode_desc AS 'SeedingMode' ?FROM sys\.availability_replicas ar JOIN sys\.availability_groups ag ON ar\.group_id = ag\.group_id JOIN sys\.dm_hadr_availability_replica_states ars ON ars\.replica_id = ar\.replica_id WHERE ag\.name=(@\w+) GROUP BY ar\.seeding_mode_desc", (m, b) =>
                b.Result(Rows(new Table("SeedingMode"), Instance.AvailabilityGroups.Where(g => Instance.Same(g.Name, b.Value(m.Groups[1].Value)))
                    .SelectMany(g => g.Replicas).Select(r => r.SeedingMode).Distinct(StringComparer.OrdinalIgnoreCase), s => new object[] { s })));
        }

        static Table Rows<T>(Table table, IEnumerable<T> items, Func<T, object[]> row)
        {
            foreach (T item in items)
                table.Rows.Add(row(item));
            return table;
        }

        /// <summary>
        /// A row only when a restore into the database is later than its latest full backup that is
        /// newer than its creation date.
        /// </summary>
        static Table RestoreAfterFullBackup(Database database)
        {
            var table = new Table("destination_database_name", "restore_date", "backup_start_date", "type");
            if (database == null || !database.FullBackups.Any(f => f > database.Created))
                return table;
            DateTime lastFull = database.FullBackups.Where(f => f > database.Created).Max();
            var restores = database.Restores.Where(r => r > lastFull).ToList();
            if (restores.Count > 0)
                table.Add(database.Name, restores.Max(), database.FullBackups.Max(), "D");
            return table;
        }

        /// <summary>sp_helpdb @dbname: the database row, then its files.</summary>
        void HelpDb(Arguments arguments, Batch batch)
        {
            string name = arguments.Text("@dbname", 0);
            Database database = Instance.FindDatabase(name);
            if (database == null)
                throw new SqlError(15010, "The database '{0}' does not exist. Supply a valid database name. To see available databases, use sys.databases.", name);
            int compatibility = new Version(Instance.ProductVersion).Major * 10;
            batch.Result(new Table("name", "db_size", "owner", "dbid", "created", "status", "compatibility_level").Add(
                database.Name, string.Format(CultureInfo.InvariantCulture, "{0:0.00} MB", database.SizeMB), database.Owner, database.DbId,
                string.Format(CultureInfo.InvariantCulture, "{0:MMM} {1,2} {0:yyyy}", database.Created, database.Created.Day),
                "Status=ONLINE, Recovery=" + database.RecoveryModel, (byte)compatibility));
            batch.Result(Rows(new Table("name", "fileid", "filename"), database.Files.Select((f, i) => new { f, i }),
                x => new object[] { Path.GetFileNameWithoutExtension(x.f.Replace('\\', '/')), x.i + 1, x.f }));
        }
    }
}
