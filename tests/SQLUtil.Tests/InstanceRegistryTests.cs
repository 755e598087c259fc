using System;
using Microsoft.Win32;
using Xunit;

namespace SQLUtilNS.Tests
{
    /// <summary>Instances found in the registry, and the connection string.</summary>
    public class InstanceRegistryTests : TestRegistry
    {
        const string Names = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
        const string WowNames = @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server\Instance Names\SQL";

        public InstanceRegistryTests() : base(
            @"SOFTWARE\Microsoft\Microsoft SQL Server\REGSTAND",
            @"SOFTWARE\Microsoft\Microsoft SQL Server\REGCLUS",
            @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server\REGWOW")
        {
            // These values sit in shared names keys not passed to the base, so they are removed by
            // hand.
            RemoveNames();
        }

        void RemoveNames()
        {
            foreach (string key in new[] { Names, WowNames })
                using (RegistryKey names = Registry.LocalMachine.CreateSubKey(key))
                    foreach (string name in new[] { "REGSTAND", "REGCLUS", "REGWOW", "REGEMPTY" })
                        names.DeleteValue(name, false);
        }

        /// <summary>
        /// The value name and data are both the instance name. ClusterName goes under the
        /// instance's Cluster key, e.g. "...\Instance Names\SQL" becomes "...\REGCLUS\Cluster".
        /// </summary>
        void AddInstance(string namesKey, string instance, string clusterName = null)
        {
            Registry.SetValue(HKLM + namesKey, instance, instance);
            if (clusterName != null)
                Registry.SetValue(HKLM + namesKey.Replace(@"Instance Names\SQL", instance + @"\Cluster"), "ClusterName", clusterName);
        }

        [Fact]
        public void FindsStandaloneAndClusteredInstancesInBothViews()
        {
            AddInstance(Names, "REGSTAND");
            AddInstance(Names, "REGCLUS", "VCLUS");
            AddInstance(WowNames, "REGWOW", "VWOW");

            var instances = SQLUtil.GetAllSQLInstances();

            // Standalone instances are prefixed with the machine name and clustered ones with the
            // cluster name, from both registry views.
            Assert.Contains(Environment.MachineName + @"\REGSTAND", instances);
            Assert.Contains(@"VCLUS\REGCLUS", instances);
            Assert.Contains(@"VWOW\REGWOW", instances);
            Assert.False(SQLUtil.IsSQLVirtualServerInstance(Environment.MachineName + @"\REGSTAND"));
            Assert.True(SQLUtil.IsSQLVirtualServerInstance(@"VCLUS\REGCLUS"));
            Assert.True(SQLUtil.IsSQLVirtualServerInstance(@"VWOW\REGWOW"));
            // The server part must match the cluster name.
            Assert.False(SQLUtil.IsSQLVirtualServerInstance(@"OTHER\REGCLUS"));
            Assert.Equal("VCLUS", SQLUtil.GetSQLServerNameFromPath(@"VCLUS\REGCLUS"));
            // A non-clustered instance gives the local DNS host name, whatever server part was
            // passed.
            Assert.Equal(System.Net.Dns.GetHostName(), SQLUtil.GetSQLServerNameFromPath(@"elsewhere\REGSTAND"));
        }

        [Fact]
        public void ClusterKeyWithoutNameStopsTheScanOfThatViewOnly()
        {
            Registry.SetValue(HKLM + Names, "REGCLUS", "REGCLUS");
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\REGCLUS\Cluster").Close();
            Registry.SetValue(HKLM + Names, "REGEMPTY", "");
            AddInstance(WowNames, "REGWOW");

            var instances = SQLUtil.GetAllSQLInstances();

            // A Cluster key without ClusterName drops REGCLUS and the value after it. The Wow view
            // is still read.
            Assert.DoesNotContain(instances, i => i.EndsWith(@"\REGCLUS") || i.EndsWith(@"\REGEMPTY"));
            Assert.Contains(Environment.MachineName + @"\REGWOW", instances);
            // An empty server part throws.
            Assert.Throws<ArgumentException>(() => SQLUtil.IsSQLVirtualServerInstance(@"\REGCLUS"));
        }

        [Fact]
        public void SplitsInstancePaths()
        {
            // The MSSQLSERVER match ignores case, and a path without an instance is not the
            // default.
            Assert.True(SQLUtil.IsSQLDefaultInstance(@"srv\mssqlserver"));
            Assert.False(SQLUtil.IsSQLDefaultInstance(@"srv\INST"));
            Assert.False(SQLUtil.IsSQLDefaultInstance("srv"));
            Assert.Equal("srv", SQLUtil.GetServerNameFromPath(@"srv\INST"));
            Assert.Equal("srv", SQLUtil.GetServerNameFromPath("srv"));
            Assert.Equal("INST", SQLUtil.GetInstanceNameFromPath(@"srv\INST"));
            Assert.Equal("", SQLUtil.GetInstanceNameFromPath("srv"));
            // The logon name drops the default instance part.
            Assert.Equal("srv", SQLUtil.GetLogonNameFromPath(@"srv\MSSQLSERVER"));
            Assert.Equal(@"srv\INST", SQLUtil.GetLogonNameFromPath(@"srv\INST"));
        }

        [Fact]
        public void ConnectionStringTakesThePortAndTheLogin()
        {
            Registry.SetValue(HKLM + @"SOFTWARE\Microsoft\Microsoft SQL Server\REGSTAND\MSSQLServer\SuperSocketNetLib\Tcp", "TcpPort", "1500");

            Assert.Equal(@"Server=srv\REGSTAND,1500;Initial Catalog=master;User Id=sa;Password=pw;",
                SQLUtil.GenerateConnString(@"srv\REGSTAND", "sa", "pw"));
            // A password containing ';' is wrapped in double quotes.
            Assert.Equal(@"Server=srv\REGSTAND,1500;Initial Catalog=master;User Id=sa;Password=""pw;1"";",
                SQLUtil.GenerateConnString(@"srv\REGSTAND", "sa", "pw;1"));
            // An empty password switches to integrated security, and the user name is dropped.
            Assert.Equal(@"Server=srv\REGSTAND,1500;Initial Catalog=master;Integrated Security=SSPI;",
                SQLUtil.GenerateConnString(@"srv\REGSTAND", "sa", ""));
        }

        [Fact]
        public void ConnectionStringWithoutPort()
        {
            // A Tcp key with no TcpPort, or no key at all, leaves the port off.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\REGSTAND\MSSQLServer\SuperSocketNetLib\Tcp").Close();

            Assert.Equal(@"Server=srv\REGSTAND;Initial Catalog=master;Integrated Security=SSPI;",
                SQLUtil.GenerateConnString(@"srv\REGSTAND"));
            Assert.Equal(@"Server=srv\REGCLUS;Initial Catalog=master;Integrated Security=SSPI;",
                SQLUtil.GenerateConnString(@"srv\REGCLUS"));
        }
    }
}
