using System.Data.SqlClient;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace SQLUtilNS.Tests
{
    /// <summary>The CLR backup procedures deployed to and removed from the stand-in.</summary>
    [Collection("StandIn")]
    public class ClrTests : TestRegistry
    {
        const string P = StandIn.Path, U = StandIn.User, W = StandIn.Password;
        readonly StandIn standIn;
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ClrTests(StandIn standIn) : base(@"SOFTWARE\RENRILIO\DDBMSS")
        {
            this.standIn = standIn;
            // The DLL is written both to the folder and to its bin subfolder.
            Directory.CreateDirectory(Path.Combine(folder, "bin"));
            File.WriteAllText(Path.Combine(folder, SqlUtilDDBMA.CLR_DLL_NAME), "assembly");
            File.WriteAllText(Path.Combine(folder, "bin", SqlUtilDDBMA.CLR_DLL_NAME), "assembly");
            // Clears anything an earlier test left on the shared instance.
            SqlUtilDDBMA.UndeployCLRRoutine(P, U, W);
        }

        void AssertDeployed(int procedures)
        {
            var instance = standIn.Instance;
            // A deployment enables CLR and adds one key, one assembly and a login allowed unsafe
            // assemblies. It also writes "true" to the registry.
            Assert.Equal(1, instance.Running["clr enabled"]);
            Assert.Equal(new[] { SqlUtilDDBMA.CLR_DLL_EXT_KEY }, instance.AsymmetricKeys.Keys);
            Assert.Equal(new[] { SqlUtilDDBMA.CLR_DLL_ASSEMBLY_NAME }, instance.Assemblies.Keys);
            Assert.Contains(instance.Logins, l => l.Name == SqlUtilDDBMA.CLR_DLL_EXT_LOGIN && l.UnsafeAssembly);
            Assert.Equal(procedures, instance.ClrProcedures.Count);
            Assert.Equal("true", Registry.GetValue(SqlUtilDDBMA.APP_REG_PATH, "CLRDeployed", null));
        }

        void AssertRemoved()
        {
            var instance = standIn.Instance;
            Assert.Empty(instance.AsymmetricKeys);
            Assert.Empty(instance.Assemblies);
            Assert.Empty(instance.ClrProcedures);
            Assert.DoesNotContain(instance.Logins, l => l.Name == SqlUtilDDBMA.CLR_DLL_EXT_LOGIN);
        }

        [Fact]
        public void DeploysAndUndeploys()
        {
            SqlUtilDDBMA.DeployCLRRoutine(P, U, W, folder);
            AssertDeployed(3);
            SqlUtilDDBMA.UndeployCLRRoutine(P, U, W);
            AssertRemoved();
        }

        [Fact]
        public void DeploysFromTheRegistryPathWithTheExtraProcedures()
        {
            Registry.SetValue(SqlUtilDDBMA.APP_REG_PATH, "Path", folder);
            // An empty folder with true takes the path from the registry and adds three extra
            // procedures: 6 instead of 3.
            SqlUtilDDBMA.DeployCLRRoutine(P, U, W, "", true);
            AssertDeployed(6);
            // Deploying again while deployed fails with the server's error.
            Assert.Throws<SqlException>(() => SqlUtilDDBMA.DeployCLRRoutine(P, U, W, folder));

            // Undeploy must cope with procedures already gone, and must cope with being run twice.
            standIn.Instance.ClrProcedures.Remove("renrilio_run_backup");
            standIn.Instance.ClrProcedures.Remove("protectpoint_run_delete");
            SqlUtilDDBMA.UndeployCLRRoutine(P, U, W);
            AssertRemoved();
            SqlUtilDDBMA.UndeployCLRRoutine(P, U, W);
        }

        [Fact]
        public void MissingDllFailsWithTheServerError()
        {
            var e = Assert.Throws<SqlException>(() => SqlUtilDDBMA.DeployCLRRoutine(P, U, W, Path.Combine(folder, "missing")));
            // The server error number passes through. The registry flag is not written and nothing
            // is left behind.
            Assert.Equal(15208, e.Number);
            Assert.Null(Registry.GetValue(SqlUtilDDBMA.APP_REG_PATH, "CLRDeployed", null));
            AssertRemoved();
        }
    }
}
