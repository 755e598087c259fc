// Stand-in: the CLR statements of the SQL Server stand-in (tests and the example only):
// configuration options, asymmetric keys, logins made from them, assemblies and CLR procedures.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public partial class Engine
    {
        const string Literal = @"('(?:[^']|'')*')";

        /// <summary>The file a statement names, with backslashes read as directory separators; it must exist.</summary>
        static string ExistingFile(string path)
        {
            string local = path.Replace('\\', Path.DirectorySeparatorChar);
            if (!File.Exists(local))
                throw new SqlError(15208, "The certificate, asymmetric key, or private key file is not valid or does not exist; or you do not have permissions for it.");
            return Path.GetFullPath(local);
        }

        Login FindLogin(string name)
        {
            return Instance.Logins.Find(l => Instance.Same(l.Name, name));
        }

        void AddClr()
        {
            procedures["sp_configure"] = (a, b) => Instance.Configured[a.Text("@configname", 0)] = int.Parse(a.Text("@configvalue", 1));
            On(@"RECONFIGURE", (m, b) =>
            {
                foreach (var option in Instance.Configured)
                    Instance.Running[option.Key] = option.Value;
            });

            On(@"create asymmetric key (\w+) from executable file = " + Literal, (m, b) =>
            {
                string file = ExistingFile(b.Text(m.Groups[2].Value));
                if (Instance.AsymmetricKeys.ContainsKey(m.Groups[1].Value))
                    throw new SqlError(15232, "A asymmetric key with name '{0}' already exists in the current database.", m.Groups[1].Value);
                Instance.AsymmetricKeys[m.Groups[1].Value] = file;
            });
            On(@"create login (\w+) from asymmetric key (\w+)", (m, b) =>
            {
                if (!Instance.AsymmetricKeys.ContainsKey(m.Groups[2].Value))
                    throw new SqlError(15151, "Cannot find the asymmetric key '{0}', because it does not exist or you do not have permission.", m.Groups[2].Value);
                if (FindLogin(m.Groups[1].Value) != null)
                    throw new SqlError(15025, "The server principal '{0}' already exists.", m.Groups[1].Value);
                Instance.Logins.Add(new Login { Name = m.Groups[1].Value, AsymmetricKey = m.Groups[2].Value });
            });
            On(@"grant unsafe assembly to (\w+)", (m, b) =>
            {
                Login login = FindLogin(m.Groups[1].Value);
                if (login == null)
                    throw new SqlError(15151, "Cannot find the login '{0}', because it does not exist or you do not have permission.", m.Groups[1].Value);
                login.UnsafeAssembly = true;
            });
            On(@"CREATE ASSEMBLY (\w+) from " + Literal + @" WITH PERMISSION_SET = (\w+)", (m, b) =>
            {
                string name = m.Groups[1].Value, file = ExistingFile(b.Text(m.Groups[2].Value));
                if (Instance.Assemblies.ContainsKey(name))
                    throw new SqlError(6246, "Assembly '{0}' already exists in database '{1}'.", name, b.Session.Database);
                if (m.Groups[3].Value.ToUpperInvariant() == "UNSAFE" && !Instance.Logins.Any(l => l.UnsafeAssembly && l.AsymmetricKey != null
                    && Instance.AsymmetricKeys.ContainsKey(l.AsymmetricKey) && Instance.AsymmetricKeys[l.AsymmetricKey] == file))
                    throw new SqlError(10327, "CREATE ASSEMBLY for assembly '{0}' failed because assembly '{0}' is not authorized for PERMISSION_SET = UNSAFE.", name);
                Instance.Assemblies[name] = file;
            });
            On(@"CREATE PROCEDURE (\w+) .*? AS EXTERNAL NAME (\w+)\.\[[^\]]+\]\.\w+", (m, b) =>
            {
                if (!Instance.Assemblies.ContainsKey(m.Groups[2].Value))
                    throw new SqlError(6528, "Assembly '{0}' was not found in the SQL catalog of database '{1}'.", m.Groups[2].Value, b.Session.Database);
                if (Instance.ClrProcedures.ContainsKey(m.Groups[1].Value))
                    throw new SqlError(2714, "There is already an object named '{0}' in the database.", m.Groups[1].Value);
                Instance.ClrProcedures[m.Groups[1].Value] = m.Groups[2].Value;
            });

            On(@"if exists ?\(select \* from sys\.(\w+) where .*?N?'(\w+)'.*?\) (drop .*)", (m, b) =>
            {
                string name = m.Groups[2].Value;
                switch (m.Groups[1].Value.ToLowerInvariant())
                {
                    case "objects": if (!Instance.ClrProcedures.ContainsKey(name)) return; break;
                    case "syslogins": if (FindLogin(name) == null) return; break;
                    case "asymmetric_keys": if (!Instance.AsymmetricKeys.ContainsKey(name)) return; break;
                    case "assemblies": if (!Instance.Assemblies.ContainsKey(name)) return; break;
                    default: throw new SqlError(208, "Invalid object name 'sys.{0}'.", m.Groups[1].Value);
                }
                Execute(m.Groups[3].Value, b);
            });
            On(@"drop PROCEDURE (\w+)", (m, b) => Drop(Instance.ClrProcedures.Remove(m.Groups[1].Value), "procedure", m.Groups[1].Value));
            On(@"drop login (\w+)", (m, b) => Drop(Instance.Logins.Remove(FindLogin(m.Groups[1].Value)), "login", m.Groups[1].Value));
            On(@"drop asymmetric key (\w+)", (m, b) =>
            {
                if (Instance.Logins.Any(l => Instance.Same(m.Groups[1].Value, l.AsymmetricKey)))
                    throw new SqlError(15580, "Cannot drop asymmetric key '{0}' because a login is mapped to it.", m.Groups[1].Value);
                Drop(Instance.AsymmetricKeys.Remove(m.Groups[1].Value), "asymmetric key", m.Groups[1].Value);
            });
            On(@"drop assembly (\w+)", (m, b) =>
            {
                string user = Instance.ClrProcedures.Where(p => Instance.Same(p.Value, m.Groups[1].Value)).Select(p => p.Key).FirstOrDefault();
                if (user != null)
                    throw new SqlError(6590, "DROP ASSEMBLY failed because '{0}' is referenced by object '{1}'.", m.Groups[1].Value, user);
                Drop(Instance.Assemblies.Remove(m.Groups[1].Value), "assembly", m.Groups[1].Value);
            });
        }

        static void Drop(bool dropped, string kind, string name)
        {
            if (!dropped)
                throw new SqlError(3701, "Cannot drop the {0} '{1}', because it does not exist or you do not have permission.", kind, name);
        }
    }
}
