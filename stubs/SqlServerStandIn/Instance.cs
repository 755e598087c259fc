// Stand-in: the state of one SQL Server instance for the SQL Server stand-in (tests and the
// example only), read from an XML file and kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace SqlServerStandIn
{
    public class Instance
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string ProductVersion;
        [XmlAttribute] public bool IsClustered;
        [XmlAttribute] public string VirtualServerName;
        [XmlAttribute] public string ComputerNamePhysicalNetBIOS;
        [XmlAttribute] public string DefaultDataPath;
        [XmlAttribute] public string DefaultLogPath;
        [XmlAttribute] public string AgentServiceAccount;
        [XmlElement("Login")] public List<Login> Logins = new List<Login>();
        [XmlElement("Database")] public List<Database> Databases = new List<Database>();
        [XmlElement("AvailabilityGroup")] public List<AvailabilityGroup> AvailabilityGroups = new List<AvailabilityGroup>();
        [XmlIgnore] public List<Credential> Credentials = new List<Credential>();
        [XmlIgnore] public List<Proxy> Proxies = new List<Proxy>();
        [XmlIgnore] public List<Job> Jobs = new List<Job>();
        [XmlIgnore] public List<JobHistory> History = new List<JobHistory>();
        [XmlIgnore] public Dictionary<string, int> Configured = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        [XmlIgnore] public Dictionary<string, int> Running = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        [XmlIgnore] public Dictionary<string, string> AsymmetricKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        [XmlIgnore] public Dictionary<string, string> Assemblies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        [XmlIgnore] public Dictionary<string, string> ClrProcedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static Instance Load(string path)
        {
            using (var reader = File.OpenRead(path))
                return (Instance)new XmlSerializer(typeof(Instance)).Deserialize(reader);
        }

        /// <summary>Writes what an installed instance leaves in the registry, flushed for other processes.</summary>
        public void WriteRegistry(int port)
        {
            const string sqlKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\";
            // The value's data is the instance name itself, and the later keys sit under that
            // name. A real installation maps the name to a separate instance ID and keeps its keys
            // under that ID.
            SetValue(sqlKey + @"Instance Names\SQL", Name, Name);
            SetValue(sqlKey + Name + @"\MSSQLServer\SuperSocketNetLib\Tcp", "TcpPort", port.ToString());
            if (IsClustered)
                SetValue(sqlKey + Name + @"\Cluster", "ClusterName", VirtualServerName);
        }

        static void SetValue(string key, string name, string value)
        {
            using (RegistryKey subKey = Registry.LocalMachine.CreateSubKey(key))
            {
                subKey.SetValue(name, value);
                subKey.Flush();
            }
        }

        public Database FindDatabase(object name)
        {
            return Databases.Find(d => Same(d.Name, name));
        }

        /// <summary>Names compare as the default case-insensitive collation does.</summary>
        public static bool Same(string name, object value)
        {
            return value != null && string.Equals(name, value.ToString(), StringComparison.OrdinalIgnoreCase);
        }
    }

    public class Login
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Password;
        [XmlIgnore] public string AsymmetricKey;
        [XmlIgnore] public bool UnsafeAssembly;
    }

    public class Database
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public int DbId;
        [XmlAttribute] public decimal SizeMB;
        [XmlAttribute] public DateTime Created;
        [XmlAttribute] public string RecoveryModel;
        [XmlAttribute] public string Owner;
        [XmlElement("File")] public List<string> Files = new List<string>();
        [XmlElement("FullBackup")] public List<DateTime> FullBackups = new List<DateTime>();
        [XmlElement("Restore")] public List<DateTime> Restores = new List<DateTime>();
    }

    public class AvailabilityGroup
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public Guid GroupId;
        [XmlAttribute] public string BackupPreference;
        [XmlAttribute] public byte ClusterType;
        [XmlElement("Database")] public List<GroupDatabase> Databases = new List<GroupDatabase>();
        [XmlElement("Replica")] public List<Replica> Replicas = new List<Replica>();
    }

    public class GroupDatabase
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public Guid GroupDatabaseId;
    }

    public class Replica
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string SeedingMode;
    }
}
