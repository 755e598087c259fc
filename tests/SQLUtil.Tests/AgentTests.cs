using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace SQLUtilNS.Tests
{
    /// <summary>A command run through a temporary SQL Server Agent job of the stand-in.</summary>
    [Collection("StandIn")]
    public class AgentTests
    {
        /// <summary>
        /// The StandIn login used by every test here, unless a test passes a wrong password on
        /// purpose.
        /// </summary>
        const string P = StandIn.Path, U = StandIn.User, W = StandIn.Password;
        readonly StandIn standIn;

        public AgentTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// Polls every 100 ms while the status is -1 (still running). After 30 seconds it returns
        /// the last status, so a hung job fails the caller's assert instead of hanging the test.
        /// </summary>
        static int WaitForStatus(SQLAgentJob job)
        {
            var watch = Stopwatch.StartNew();
            int status;
            while ((status = job.getJobRunStatus()) == -1 && watch.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(100);
            return status;
        }

        /// <summary>
        /// Each job, proxy and credential the helper made must be gone once it is uninitialized or
        /// disposed.
        /// </summary>
        void AssertNothingLeft()
        {
            Assert.Empty(standIn.Instance.Jobs);
            Assert.Empty(standIn.Instance.Proxies);
            Assert.Empty(standIn.Instance.Credentials);
        }

        [Fact]
        public void RunsACommandThroughAProxy()
        {
            // A runner other than the agent service account needs a proxy. The apostrophe in the
            // password must get through into the credential.
            using (var job = new SQLAgentJob(P, U, W, @"STANDIN\runner", "it's secret", "backup", "echo 'hello agent'"))
            {
                job.initializeSQLAgentJob();
                Assert.Single(standIn.Instance.Proxies);
                job.runAgentJob();

                Assert.Equal(1, WaitForStatus(job));
                // The ref argument is the read offset. The first read returns "hello agent\n" and
                // moves it to 12. The second read finds nothing new and leaves it at 12.
                int length = 0;
                Assert.Equal("hello agent\n", job.getLogMessageOfJob(ref length));
                Assert.Equal("", job.getLogMessageOfJob(ref length));
                Assert.Equal(12, length);
                job.unitializeSQLAgentJob();
            }
            AssertNothingLeft();
        }

        [Fact]
        public void FailingCommandWithoutAProxy()
        {
            // The service account is given in upper case, yet no proxy is made, so the account
            // match ignores case.
            using (var job = new SQLAgentJob(P, U, W, standIn.Instance.AgentServiceAccount.ToUpper(), "pw", "failing", "exit 3"))
            {
                job.initializeSQLAgentJob();
                Assert.Empty(standIn.Instance.Proxies);
                job.runAgentJob();

                // 0 is the failed status, and the step failure text carries the command's exit
                // code.
                Assert.Equal(0, WaitForStatus(job));
                Assert.Contains("Exit Code 3", job.stepExecutionFail());
                job.unitializeSQLAgentJob();
            }
            AssertNothingLeft();
        }

        [Fact]
        public void StopsALongCommand()
        {
            using (var job = new SQLAgentJob(P, U, W, @"STANDIN\runner", "pw", "stopping", "sleep 20"))
            {
                job.initializeSQLAgentJob();
                job.runAgentJob();
                // The job is still running (-1), so a second run is refused. There is no
                // uninitialize call here, so disposing alone must clean up.
                Assert.Equal(-1, job.getJobRunStatus());
                Assert.Throws<InvalidOperationException>(() => job.runAgentJob());
            }
            AssertNothingLeft();

            using (var job = new SQLAgentJob(P, U, W, standIn.Instance.AgentServiceAccount, "pw", "stopped", "sleep 20"))
            {
                job.initializeSQLAgentJob();
                job.runAgentJob();
                // A stopped job reports 3, and stopping it again is refused.
                job.stopAgentJob();
                Assert.Equal(3, job.getJobRunStatus());
                Assert.Throws<InvalidOperationException>(() => job.stopAgentJob());
                job.unitializeSQLAgentJob();
            }
            AssertNothingLeft();
        }

        [Fact]
        public void FailedInitializationRemovesWhatItCreated()
        {
            // The credential name is expected to be the job name, an underscore and the current
            // time to the second. Taking this second and the next four makes initialization
            // collide if it runs within five seconds.
            lock (standIn.Instance)
                for (int second = 0; second < 5; second++)
                    standIn.Instance.Credentials.Add(new SqlServerStandIn.Credential { Name = "taken_" + DateTime.Now.AddSeconds(second).ToString("yyyyMMddHHmmss") });
            using (var job = new SQLAgentJob(P, U, W, @"STANDIN\runner", "pw", "taken", "echo never"))
            {
                Assert.Throws<InvalidOperationException>(() => job.initializeSQLAgentJob());
            }
            // Initialization must remove the job and proxy it made. The preset credentials stay
            // and are cleared by hand.
            Assert.Empty(standIn.Instance.Jobs);
            Assert.Empty(standIn.Instance.Proxies);
            standIn.Instance.Credentials.Clear();
        }

        [Fact]
        public void ReadsTheInstanceState()
        {
            using (var job = new SQLAgentJob(P))
            {
                Assert.False(job.isSQLVirtualServerInstance());
                Assert.Equal(standIn.Instance.AgentServiceAccount, job.getSQLAgentColumn("service_account"));
                Assert.Equal("SQL Server Agent (INST)", job.getSQLAgentColumn("servicename"));
                Assert.Throws<InvalidOperationException>(() => job.getSQLAgentColumn("no_such_column"));
                // The instance is shared across the collection, so the flag is restored in
                // finally.
                standIn.Instance.IsClustered = true;
                try { Assert.True(job.isSQLVirtualServerInstance()); }
                finally { standIn.Instance.IsClustered = false; }
            }
            // Opening the connection happens in the constructor. Its message joins the prefix and
            // the server error with "::".
            var e = Assert.Throws<InvalidOperationException>(() => new SQLAgentJob(P, U, "wrong"));
            Assert.StartsWith("Unable to open SQL database due to::(SQL Error) Login failed", e.Message);
        }
    }
}
