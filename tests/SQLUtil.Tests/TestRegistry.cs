using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SQLUtilNS.Tests
{
    /// <summary>
    /// Points Mono's registry at a fresh folder before any test touches it, and removes the keys a
    /// test wrote.
    /// </summary>
    public abstract class TestRegistry : IDisposable
    {
        public const string HKLM = @"HKEY_LOCAL_MACHINE\";

        public static readonly string Folder = CreateFolder();

        static string CreateFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sqlutil-registry-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", folder);
            return folder;
        }

        private readonly string[] ownedKeys;

        protected TestRegistry(params string[] ownedKeys)
        {
            this.ownedKeys = ownedKeys;
            Dispose();
        }

        public void Dispose()
        {
            foreach (string key in ownedKeys)
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
        }
    }
}
