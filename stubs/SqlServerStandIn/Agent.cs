// Stand-in: SQL Server Agent of the SQL Server stand-in (tests and the example only): credentials,
// proxies and jobs in msdb, with CmdExec steps whose commands really run in the background.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public class Credential
    {
        public string Name, Identity, Secret;
    }

    public class Proxy
    {
        public string Name, CredentialName;
        public readonly List<int> Subsystems = new List<int>();
    }

    public class Job
    {
        public string Name, Owner, StepName, Subsystem, Command, ProxyName, Log;
        public Guid Id = Guid.NewGuid(), StepUid = Guid.NewGuid();
        public int SuccessCode, Flags;
        public Process Running;
    }

    public class JobHistory
    {
        public int InstanceId, RunStatus;
        public Guid JobId;
        public string StepName, Message;
    }

    public partial class Engine
    {
        const int CmdExec = 3;

        Credential FindCredential(string name) { return Instance.Credentials.Find(c => Instance.Same(c.Name, name)); }
        Proxy FindProxy(string name) { return Instance.Proxies.Find(p => Instance.Same(p.Name, name)); }
        Job FindJob(string name) { return Instance.Jobs.Find(j => Instance.Same(j.Name, name)); }

        Job ExistingJob(string name)
        {
            Job job = FindJob(name);
            if (job == null)
                throw new SqlError(14262, "The specified @job_name ('{0}') does not exist.", name);
            return job;
        }

        static bool SameId(Guid id, object value)
        {
            Guid parsed;
            return value != null && Guid.TryParse(value.ToString(), out parsed) && parsed == id;
        }

        static Regex Like(string pattern)
        {
            return new Regex("^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase);
        }

        void AddAgent()
        {
            On(@"SELECT (\w+) FROM msdb\.sys\.dm_server_services WHERE servicename LIKE '([^']*)'", (m, b) =>
            {
                string service = "SQL Server Agent (" + Instance.Name + ")";
                if (!new[] { "servicename", "service_account" }.Contains(m.Groups[1].Value.ToLowerInvariant()))
                    throw new SqlError(207, "Invalid column name '{0}'.", m.Groups[1].Value);
                var table = new Table(m.Groups[1].Value);
                if (Like(m.Groups[2].Value).IsMatch(service))
                    table.Add(m.Groups[1].Value.ToLowerInvariant() == "servicename" ? service : Instance.AgentServiceAccount);
                b.Result(table);
            });
            On(@"SELECT name from msdb\.(sys\.credentials|dbo\.sysproxies|dbo\.sysjobs) where name=(@\w+)", (m, b) =>
            {
                string name = b.Text(m.Groups[2].Value);
                IEnumerable<string> names = m.Groups[1].Value.EndsWith("credentials") ? Instance.Credentials.Select(c => c.Name)
                    : m.Groups[1].Value.EndsWith("sysproxies") ? Instance.Proxies.Select(p => p.Name) : Instance.Jobs.Select(j => j.Name);
                b.Result(Rows(new Table("name"), names.Where(n => Instance.Same(n, name)), n => new object[] { n }));
            });
            On(@"SELECT job_id FROM \[msdb\]\.\[dbo\]\.\[sysjobs\] WHERE name = (@\w+)", (m, b) =>
                b.Result(Rows(new Table("job_id"), Instance.Jobs.Where(j => Instance.Same(j.Name, b.Value(m.Groups[1].Value))), j => new object[] { j.Id })));
            On(@"SELECT MAX\(instance_id\) FROM \[msdb\]\.\[dbo\]\.\[sysjobhistory\] jh WHERE jh\.job_id = (@\w+) AND jh\.step_name = (@\w+)", (m, b) =>
            {
                var ids = History(b, m).Select(h => (int?)h.InstanceId).ToList();
                b.Result(new Table("").Add(ids.Count > 0 ? (object)ids.Max().Value : null));
            });
            On(@"SELECT run_status FROM \[msdb\]\.\[dbo\]\.\[sysjobhistory\] jh WHERE jh\.job_id = (@\w+) AND jh\.step_name = (@\w+) AND jh\.instance_id > (-?\d+)", (m, b) =>
                b.Result(Rows(new Table("run_status"), History(b, m).Where(h => h.InstanceId > int.Parse(m.Groups[3].Value)), h => new object[] { h.RunStatus })));
            On(@"SELECT sjsl\.log FROM msdb\.dbo\.sysjobs sj INNER JOIN msdb\.dbo\.sysjobsteps sjs ON sj\.job_id = sjs\.job_id INNER JOIN msdb\.dbo\.sysjobstepslogs sjsl ON sjs\.step_uid = sjsl\.step_uid where sj\.name=(@\w+)", (m, b) =>
                b.Result(Rows(new Table("log"), Instance.Jobs.Where(j => Instance.Same(j.Name, b.Value(m.Groups[1].Value)) && j.Log != null), j => new object[] { j.Log })));
            On(@"select top 1 message from msdb\.dbo\.sysjobhistory where step_name=(@\w+) order by instance_id desc", (m, b) =>
                b.Result(Rows(new Table("message"), Instance.History.Where(h => Instance.Same(h.StepName, b.Value(m.Groups[1].Value)))
                    .OrderByDescending(h => h.InstanceId).Take(1), h => new object[] { h.Message })));

            On(@"CREATE CREDENTIAL \[((?:[^\]]|\]\])*)\] WITH IDENTITY = ('(?:[^']|'')*'), SECRET = ('(?:[^']|'')*')", (m, b) =>
            {
                string name = m.Groups[1].Value.Replace("]]", "]");
                if (FindCredential(name) != null)
                    throw new SqlError(15025, "The server principal '{0}' already exists.", name);
                Instance.Credentials.Add(new Credential { Name = name, Identity = b.Text(m.Groups[2].Value), Secret = b.Text(m.Groups[3].Value) });
            });
            On(@"DROP CREDENTIAL \[((?:[^\]]|\]\])*)\]", (m, b) =>
            {
                Credential credential = FindCredential(m.Groups[1].Value.Replace("]]", "]"));
                if (credential == null)
                    throw new SqlError(15151, "Cannot drop the credential '{0}', because it does not exist or you do not have permission.", m.Groups[1].Value);
                if (Instance.Proxies.Any(p => Instance.Same(p.CredentialName, credential.Name)))
                    throw new SqlError(15541, "Cannot drop the credential '{0}' because it is used by a proxy.", credential.Name);
                Instance.Credentials.Remove(credential);
            });

            msdbProcedures["sp_add_proxy"] = (a, b) =>
            {
                string name = a.Text("@proxy_name"), credential = a.Text("@credential_name");
                if (FindCredential(credential) == null)
                    throw new SqlError(14529, "The credential '{0}' does not exist.", credential);
                if (FindProxy(name) != null)
                    throw new SqlError(14261, "The specified @proxy_name ('{0}') already exists.", name);
                Instance.Proxies.Add(new Proxy { Name = name, CredentialName = credential });
            };
            msdbProcedures["sp_grant_proxy_to_subsystem"] = (a, b) => ExistingProxy(a.Text("@proxy_name")).Subsystems.Add(int.Parse(a.Text("@subsystem_id")));
            msdbProcedures["sp_delete_proxy"] = (a, b) =>
            {
                Proxy proxy = ExistingProxy(a.Text("@proxy_name"));
                if (Instance.Jobs.Any(j => Instance.Same(j.ProxyName, proxy.Name)))
                    throw new SqlError(14264, "The proxy '{0}' is used by a job step.", proxy.Name);
                Instance.Proxies.Remove(proxy);
            };

            msdbProcedures["sp_add_job"] = (a, b) =>
            {
                string name = a.Text("@job_name"), owner = a.Text("@owner_login_name");
                if (FindJob(name) != null)
                    throw new SqlError(14261, "The specified @name ('{0}') already exists.", name);
                var job = new Job { Name = name, Owner = string.IsNullOrEmpty(owner) ? b.Session.Login : owner };
                Instance.Jobs.Add(job);
                a.Output("@job_id", job.Id.ToByteArray());
            };
            msdbProcedures["sp_add_jobserver"] = (a, b) => ExistingJob(a.Text("@job_name"));
            msdbProcedures["sp_update_job"] = (a, b) => ExistingJob(a.Text("@job_name"));
            msdbProcedures["sp_add_jobstep"] = (a, b) =>
            {
                Job job = ExistingJob(a.Text("@job_name"));
                string proxyName = a.Text("@proxy_name");
                if (!string.IsNullOrEmpty(proxyName) && !ExistingProxy(proxyName).Subsystems.Contains(CmdExec))
                    throw new SqlError(14531, "Proxy '{0}' does not have access to subsystem 'CmdExec'.", proxyName);
                job.StepName = a.Text("@step_name");
                job.Subsystem = a.Text("@subsystem");
                job.Command = a.Text("@command");
                job.SuccessCode = int.Parse(a.Text("@cmdexec_success_code") ?? "0");
                job.Flags = int.Parse(a.Text("@flags") ?? "0");
                job.ProxyName = string.IsNullOrEmpty(proxyName) ? null : proxyName;
            };
            msdbProcedures["sp_start_job"] = (a, b) => StartJob(ExistingJob(a.Text("@job_name", 0)));
            msdbProcedures["sp_stop_job"] = (a, b) =>
            {
                Job job = ExistingJob(a.Text("@job_name", 0));
                if (job.Running == null)
                    throw new SqlError(22022, "SQLServerAgent Error: Request to stop job {0} (from User {1}) refused because the job is not currently running.", job.Name, b.Session.Login);
                Process process = job.Running;
                job.Running = null;
                try { process.Kill(); } catch (InvalidOperationException) { }
                AddHistory(job, 3, "The job was stopped prior to completion by User " + b.Session.Login + ".");
            };
            msdbProcedures["sp_delete_job"] = (a, b) =>
            {
                Job job = ExistingJob(a.Text("@job_name", 0));
                if (job.Running != null)
                    try { job.Running.Kill(); } catch (InvalidOperationException) { }
                Instance.Jobs.Remove(job);
                Instance.History.RemoveAll(h => h.JobId == job.Id);
            };
        }

        IEnumerable<JobHistory> History(Batch batch, Match match)
        {
            object jobId = batch.Value(match.Groups[1].Value), stepName = batch.Value(match.Groups[2].Value);
            return Instance.History.Where(h => SameId(h.JobId, jobId) && Instance.Same(h.StepName, stepName));
        }

        Proxy ExistingProxy(string name)
        {
            Proxy proxy = FindProxy(name);
            if (proxy == null)
                throw new SqlError(14262, "The specified @proxy_name ('{0}') does not exist.", name);
            return proxy;
        }

        void AddHistory(Job job, int runStatus, string message)
        {
            int next = Instance.History.Count == 0 ? 1 : Instance.History.Max(h => h.InstanceId) + 1;
            Instance.History.Add(new JobHistory { InstanceId = next, JobId = job.Id, StepName = job.StepName, RunStatus = runStatus, Message = message });
        }

        /// <summary>
        /// Starts the CmdExec step's command in the background (/bin/sh -c on Unix, cmd /c on
        /// Windows). When it ends its output becomes the step's log and a history row is added.
        /// </summary>
        void StartJob(Job job)
        {
            if (job.Running != null)
                throw new SqlError(22022, "SQLServerAgent Error: Request to run job {0} refused because the job is already running.", job.Name);
            if (job.Command == null)
                throw new SqlError(14245, "Job '{0}' has no steps.", job.Name);
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(unix ? "/bin/sh" : "cmd.exe")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                }
            };
            process.StartInfo.Arguments = unix ? "-c \"" + job.Command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : "/c " + job.Command;
            var output = new StringBuilder();
            DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (output) output.Append(e.Data).Append('\n'); };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            job.Running = process;
            new System.Threading.Thread(() =>
            {
                process.WaitForExit();
                lock (Instance)
                {
                    if (job.Running != process || !Instance.Jobs.Contains(job))
                        return;
                    job.Running = null;
                    if ((job.Flags & 8) != 0)
                        lock (output)
                            job.Log = output.ToString();
                    bool succeeded = process.ExitCode == job.SuccessCode;
                    AddHistory(job, succeeded ? 1 : 0, string.Format("Executed as user: {0}. Process Exit Code {1}. The step {2}.",
                        job.ProxyName == null ? Instance.AgentServiceAccount : FindCredential(FindProxy(job.ProxyName).CredentialName).Identity,
                        process.ExitCode, succeeded ? "succeeded" : "failed"));
                }
            }) { IsBackground = true }.Start();
        }
    }
}
