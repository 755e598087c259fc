using System;
using System.IO;
using SqlServerStandIn;
using Xunit;

namespace SQLUtilNS.Tests
{
    /// <summary>
    /// The SQL Server stand-in, started in-process on STANDIN_PORT (the port that stubs/kerberos.sh
    /// gave a service principal) with the sample instance of stubs/instance.xml.
    /// </summary>
    public class StandIn : IDisposable
    {
        public const string Path = @"localhost\INST", User = "sa", Password = "StandIn#1";
        public readonly TdsServer Server;

        public StandIn()
        {
            Server = Start(Load(), int.Parse(Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "14330"));
        }

        public Instance Instance
        {
            get { return Server.Engine.Instance; }
        }

        public static Instance Load()
        {
            return Instance.Load(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(new Uri(typeof(StandIn).Assembly.CodeBase).LocalPath), "instance.xml"));
        }

        public static TdsServer Start(Instance instance, int port)
        {
            // Mono's registry points at the tests' folder before the stand-in writes to it.
            Assert.NotNull(TestRegistry.Folder);
            var server = new TdsServer(instance, port);
            server.Start();
            return server;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandIn> { }
}
