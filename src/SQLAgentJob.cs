using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

namespace SQLUtilNS
{
    /// <summary>
    /// Wraps a temporary SQL Server Agent job that runs one CmdExec command on the instance, with
    /// an optional credential and proxy, and owns the open connection used for every call. Call
    /// initializeSQLAgentJob before running, polling or stopping the job, because the job, step and
    /// proxy names are empty until then.
    /// </summary>
    public class SQLAgentJob : IDisposable
    {
        public SqlConnection sqlConn;
        private string instanceName = null;
        private string proxyUserName = null;
        private string proxyPassword = null;
        private string processName = null;
        private string processCommand = null;
        private string credentialName = null;
        private string proxyName = null;
        private string jobName = null;
        private string stepName = null;
        private string jobId = null;
        private Int32 instanceId;
        private bool disposed = false;
        private bool isProxyRequire = false;

        /// <summary>
        /// Opens the connection at once with empty user and password. Any failure comes back as
        /// InvalidOperationException, with the driver error kept as the inner exception.
        /// </summary>
        public SQLAgentJob(string instanceName)
        {
            this.instanceName = instanceName;
            sqlConn = new SqlConnection();
            try
            {
                sqlConn.ConnectionString = SQLUtil.GenerateConnString(instanceName, String.Empty, String.Empty);
                sqlConn.Open();
            }
            catch(Exception e)
            {
                Trace.WriteLine("\n Open SQL connection error: " + e.ToString());
                string errmsg = string.Format("{0}:(SQL Error) {1}", Properties.Resources.FailedOpenConnectionError, e.Message);

                throw new InvalidOperationException(errmsg, e);
            }
        }

        public SQLAgentJob(string instanceName, string userName, string password)
        {
            this.instanceName = instanceName;
            sqlConn = new SqlConnection();
            try
            {
                sqlConn.ConnectionString = SQLUtil.GenerateConnString(instanceName, userName, password);
                sqlConn.Open();
            }
            catch(Exception e)
            {
                Trace.WriteLine("\n Open SQL connection error: " + e.ToString());
                string errmsg = string.Format("{0}:(SQL Error) {1}", Properties.Resources.FailedOpenConnectionError, e.Message);

                throw new InvalidOperationException(errmsg, e);
            }
        }

        /// <summary>
        /// Single quotes in the proxy user, password and command are doubled here because those
        /// three values are spliced into T-SQL string literals later rather than passed as
        /// parameters. A null proxyUserName, proxyPassword or processCommand throws
        /// NullReferenceException before any connection is made.
        /// </summary>
        public SQLAgentJob(string instanceName, string userName, string password, string proxyUserName, string proxyPassword, string processName, string processCommand)
        {
            this.instanceName = instanceName;
            this.proxyUserName = proxyUserName.Replace("'", "''");
            this.proxyPassword = proxyPassword.Replace("'", "''");
            this.processName = processName;
            this.processCommand = processCommand.Replace("'", "''");
            sqlConn = new SqlConnection();
            try
            {
                sqlConn.ConnectionString = SQLUtil.GenerateConnString(instanceName, userName, password);
                sqlConn.Open();
            }
            catch(Exception e)
            {
                Trace.WriteLine("\n Open SQL connection error: " + e.ToString());
                string errmsg = string.Format("{0}:(SQL Error) {1}", Properties.Resources.FailedOpenConnectionError, e.Message);

                throw new InvalidOperationException(errmsg, e);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only closes the connection; it never removes the agent job, proxy or credential, so
        /// callers must call unitializeSQLAgentJob themselves.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                if (sqlConn.State == System.Data.ConnectionState.Open)
                {
                    sqlConn.Close();
                }
            }

            disposed = true;
        }

        private static void addParameter(SqlCommand sqlCommand, string parameterName, string value)
        {
            // A null value is sent as an empty string, because AddWithValue with null would leave
            // the parameter without a value and the command would fail.
            sqlCommand.Parameters.AddWithValue(parameterName, value ?? String.Empty);
        }

        /// <summary>
        /// Brackets the name and doubles any closing bracket, so a name like a]b becomes [a]]b],
        /// which is safe to use where T-SQL cannot take a parameter, such as CREATE or DROP
        /// CREDENTIAL.
        /// </summary>
        private static string quoteIdentifier(string name)
        {
            return "[" + (name ?? String.Empty).Replace("]", "]]") + "]";
        }

        public bool isSQLVirtualServerInstance()
        {
            bool isClustered = false;
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                try
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.CommandText = "Select ServerProperty('IsClustered')";

                    isClustered = Convert.ToBoolean(sqlCommand.ExecuteScalar());
                }
                catch (Exception e)
                {
                    Trace.WriteLine("\n Exception while checking SQL server is cluster or not: " + e.ToString());
                    throw new InvalidOperationException(e.Message, e);
                }
            }
            return isClustered;
        }

        /// <summary>
        /// columnName is placed into the SELECT text as is, so only fixed column names from this
        /// class should be passed. An empty string is returned when no Agent service row matches,
        /// because Convert.ToString(null) gives "".
        /// </summary>
        public string getSQLAgentColumn(string columnName)
        {
            string returnVal = string.Empty;
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                try
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    // The LIKE prefix also matches named-instance Agent services; ExecuteScalar
                    // keeps only the first row.
                    sqlCommand.CommandText = String.Format("SELECT {0} FROM msdb.sys.dm_server_services WHERE servicename LIKE 'SQL Server Agent%'", columnName);

                    returnVal = Convert.ToString(sqlCommand.ExecuteScalar());                    
                }
                catch (Exception e)
                {
                    string errmsg = string.Format("\n GetSQLAgentColumn error for column {0}", columnName);
                    string woutput = string.Format("{0}:{1}", errmsg, e.ToString());
                    Trace.WriteLine(woutput);
                    throw new InvalidOperationException(errmsg, e);
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Order matters here. The names must be set before the credential and proxy are created;
        /// the proxy needs the credential; the step needs the job and the proxy; jobId must exist
        /// before getInstanceId. On any failure, whatever was already created is removed before
        /// rethrowing.
        /// </summary>
        public void initializeSQLAgentJob()
        {
            try
            {
                // Job, step, proxy and credential all share one name, processName plus a timestamp
                // to the second, e.g. "restore_20240102030405". Two jobs initialized for the same
                // process in the same second get the same name and collide.
                string uniqueString = string.Format("{0}_{1}", processName, getUniqueString());
                setParameterForJob(uniqueString, uniqueString, uniqueString, uniqueString);

                if (!String.IsNullOrWhiteSpace(proxyUserName) && !String.IsNullOrWhiteSpace(proxyPassword))
                {
                    string serviceAccount = getSQLAgentColumn("service_account");
                    // No proxy is needed when the Agent service already runs as the proxy user,
                    // since CmdExec steps without a proxy run under the service account. The
                    // comparison ignores case but compares the whole string, so a different domain
                    // prefix form counts as a mismatch.
                    if (serviceAccount.ToLower() != proxyUserName.ToLower())
                    {
                        isProxyRequire = true;
                        createCredential();
                        createProxy();
                    }
                }

                createAgentJob();
                string subsystemType = "CmdExec";
                addSteptoJob(subsystemType);
                jobId = getJobId();
                instanceId = getInstanceId();
            }
            catch (Exception e)
            {
                unitializeSQLAgentJob();
                throw new InvalidOperationException(e.Message, e);
            }
        }

        /// <summary>
        /// The job is deleted before the proxy, because a proxy still referenced by a job step
        /// cannot be deleted, and the proxy is deleted before the credential it uses. Each drop
        /// first checks that the object exists, so this may be called after a partial
        /// initialization.
        /// </summary>
        public void unitializeSQLAgentJob()
        {
            removeAgentJob();
            if(isProxyRequire)
            {
                removeProxy();
                removeCredential();
            }
        }

        private void setParameterForJob(string jobName, string stepName, string proxyName, string credentialName)
        {
            this.jobName = jobName;
            this.stepName = stepName;
            this.proxyName = proxyName;
            this.credentialName = credentialName;
        }

        private bool isCredentialAvailable()
        {
            bool credentialAvailable = false;
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                try
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.CommandText = "SELECT name from msdb.sys.credentials where name=@credentialName";
                    addParameter(sqlCommand, "@credentialName", credentialName);

                    object commandResult = sqlCommand.ExecuteScalar();
                    if (commandResult != null)
                    {
                        credentialAvailable = true;
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("\n Exception while checking credential availabilty: " + e.ToString());
                    throw new InvalidOperationException(e.Message, e);
                }
            }
            return credentialAvailable;
        }

        private bool isProxyAvailable()
        {
            bool proxyAvailable = false;
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                try
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.CommandText = "SELECT name from msdb.dbo.sysproxies where name=@proxyName";
                    addParameter(sqlCommand, "@proxyName", proxyName);

                    object commandResult = sqlCommand.ExecuteScalar();
                    if (commandResult != null)
                    {
                        proxyAvailable = true;
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("\n Exception while checking proxy availabilty: " + e.ToString());
                    throw new InvalidOperationException(e.Message, e);
                }
            }
            return proxyAvailable;
        }

        private bool isJobAvailable()
        {
            bool jobAvailable = false;
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                try
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.CommandText = "SELECT name from msdb.dbo.sysjobs where name=@jobName";
                    addParameter(sqlCommand, "@jobName", jobName);

                    object commandResult = sqlCommand.ExecuteScalar();
                    if (commandResult != null)
                    {
                        jobAvailable = true;
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("\n Exception while checking job availabilty: " + e.ToString());
                    throw new InvalidOperationException(e.Message, e);
                }
            }
            return jobAvailable;
        }

        private void createCredential()
        {
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                try
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    // The identity and secret go in as literals, which is why the constructor
                    // doubles their quotes; CREATE CREDENTIAL does not take variables for them.
                    sqlCommand.CommandText = String.Format("USE msdb ;CREATE CREDENTIAL {0} WITH IDENTITY = '{1}',   SECRET = '{2}';", quoteIdentifier(credentialName), proxyUserName, proxyPassword);

                    sqlCommand.ExecuteScalar();
                }
                catch (Exception e)
                {
                    Trace.WriteLine("\n Create credential error: " + e.ToString());
                    throw new InvalidOperationException(e.Message, e);
                }
            }
        }

        private void removeCredential()
        {
            if (isCredentialAvailable())
            {
                using (SqlCommand sqlCommand = new SqlCommand())
                {
                    try
                    {
                        sqlCommand.Connection = sqlConn;
                        sqlCommand.CommandType = System.Data.CommandType.Text;
                        sqlCommand.CommandText = String.Format("DROP CREDENTIAL {0}", quoteIdentifier(credentialName));

                        sqlCommand.ExecuteScalar();
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("\n Remove credential error: " + e.ToString());
                        throw new InvalidOperationException(e.Message, e);
                    }
                }
            }
        }

        private void createProxy()
        {
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                try
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    // Subsystem id 3 is CmdExec, which must match the subsystem used in
                    // addSteptoJob; otherwise the step cannot use this proxy.
                    sqlCommand.CommandText = "EXEC msdb.dbo.sp_add_proxy @proxy_name = @proxyName, @enabled = 1, @description = 'Proxy for SQL restore using SQL Agent.', @credential_name = @credentialName ;EXEC msdb.dbo.sp_grant_proxy_to_subsystem @proxy_name = @proxyName, @subsystem_id = 3 ;";
                    addParameter(sqlCommand, "@proxyName", proxyName);
                    addParameter(sqlCommand, "@credentialName", credentialName);

                    sqlCommand.ExecuteScalar();
                }
                catch (Exception e)
                {
                    Trace.WriteLine("\n Create Proxy error: " + e.ToString());
                    throw new InvalidOperationException(e.Message, e);
                }
            }
        }

        private void removeProxy()
        {
            if (isProxyAvailable())
            {
                using (SqlCommand sqlCommand = new SqlCommand())
                {
                    try
                    {
                        sqlCommand.Connection = sqlConn;
                        sqlCommand.CommandType = System.Data.CommandType.Text;
                        sqlCommand.CommandText = "EXEC msdb.dbo.sp_delete_proxy @proxy_name=@proxyName";
                        addParameter(sqlCommand, "@proxyName", proxyName);

                        sqlCommand.ExecuteScalar();
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("\n Remove Proxy error: " + e.ToString());
                        throw new InvalidOperationException(e.Message, e);
                    }
                }
            }
        }

        private void createAgentJob()
        {
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                try
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    // The owner login is the proxy user put in as a literal. When no proxy user
                    // was given this is N'', which relies on the server's handling of an empty
                    // owner.
                    sqlCommand.CommandText = String.Format("DECLARE @jobId BINARY(16); EXEC  msdb.dbo.sp_add_job @job_name=@jobName, @enabled=1,  @notify_level_eventlog=0,  @notify_level_email=2,  @notify_level_netsend=2,  @notify_level_page=2,  @delete_level=0,  @category_name=N'[Uncategorized (Local)]',  @owner_login_name=N'{0}', @job_id = @jobId OUTPUT; select @jobId; EXEC msdb.dbo.sp_add_jobserver @job_name=@jobName, @server_name = @serverName; ", proxyUserName);
                    addParameter(sqlCommand, "@jobName", jobName);
                    addParameter(sqlCommand, "@serverName", instanceName);

                    sqlCommand.ExecuteScalar();
                }
                catch (Exception e)
                {
                    Trace.WriteLine("\n Create Agent Job error: " + e.ToString());
                    throw new InvalidOperationException(e.Message, e);
                }
            }
        }

        private void removeAgentJob()
        {
            if (isJobAvailable())
            {
                using (SqlCommand sqlCommand = new SqlCommand())
                {
                    try
                    {
                        sqlCommand.Connection = sqlConn;
                        sqlCommand.CommandType = System.Data.CommandType.Text;
                        // delete_unused_schedule=1 also removes any schedules left with no job
                        // attached.
                        sqlCommand.CommandText = "EXEC msdb.dbo.sp_delete_job @job_name=@jobName, @delete_unused_schedule=1";
                        addParameter(sqlCommand, "@jobName", jobName);

                        sqlCommand.ExecuteScalar();
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("\n Remove Agent Job error: " + e.ToString());
                        throw new InvalidOperationException(e.Message, e);
                    }
                }
            }
        }

        private void addSteptoJob(string subsystemType)
        {
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                string proxyValue;
                // An empty proxy name tells sp_add_jobstep to run under the Agent service account.
                if (isProxyRequire)
                {
                    proxyValue = proxyName;
                }
                else
                {
                    proxyValue = String.Empty;
                }
                try
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    // The command is put in as a literal with its quotes already doubled. flags=8
                    // makes the step write its output to a table, which is what getLogMessageOfJob
                    // reads from sysjobstepslogs. on_fail_action=2 ends the job reporting failure.
                    sqlCommand.CommandText = String.Format("EXEC msdb.dbo.sp_add_jobstep @job_name=@jobName, @step_name=@stepName, @step_id=1, @cmdexec_success_code=0, @on_success_action=1, @on_fail_action=2, @retry_attempts=0, @retry_interval=0, @os_run_priority=0, @subsystem=@subsystemType, @command=N'{0}', @database_name=N'master', @flags=8, @proxy_name=@proxyName EXEC msdb.dbo.sp_update_job @job_name=@jobName, @enabled=1, @start_step_id=1, @notify_level_eventlog=0, @notify_level_email=2, @notify_level_netsend=2, @notify_level_page=2, @delete_level=0, @description=N'', @category_name=N'[Uncategorized (Local)]', @owner_login_name=N'{1}', @notify_email_operator_name=N'', @notify_netsend_operator_name=N'', @notify_page_operator_name=N'' ", processCommand, proxyUserName);
                    addParameter(sqlCommand, "@jobName", jobName);
                    addParameter(sqlCommand, "@stepName", stepName);
                    addParameter(sqlCommand, "@subsystemType", subsystemType);
                    addParameter(sqlCommand, "@proxyName", proxyValue);

                    sqlCommand.ExecuteScalar();
                }
                catch (Exception e)
                {
                    Trace.WriteLine("\n Add step to Job error: " + e.ToString());
                    throw new InvalidOperationException(e.Message, e);
                }
            }
        }

        /// <summary>
        /// sp_start_job returns as soon as the job is queued. Completion is detected by polling
        /// getJobRunStatus. When the start fails, the job and proxy are removed before rethrowing.
        /// </summary>
        public void runAgentJob()
        {
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                try
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.CommandText = "EXECUTE [msdb].[dbo].sp_start_job @jobName";
                    addParameter(sqlCommand, "@jobName", jobName);

                    sqlCommand.ExecuteScalar();
                }
                catch (Exception e)
                {
                    Trace.WriteLine("\n Run agent Job error: " + e.ToString());
                    unitializeSQLAgentJob();
                    throw new InvalidOperationException(e.Message, e);
                }
            }
        }

        public string getJobId()
        {
            string jobId;
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                try
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.CommandText = "SELECT job_id FROM [msdb].[dbo].[sysjobs] WHERE name = @jobName";
                    addParameter(sqlCommand, "@jobName", jobName);

                    jobId = Convert.ToString(sqlCommand.ExecuteScalar());
                }
                catch (Exception e)
                {
                    Trace.WriteLine("\n Get JobId error: " + e.ToString());
                    throw new InvalidOperationException(e.Message, e);
                }
            }
            return jobId;
        }

        /// <summary>
        /// Returns the highest history id for this step, or -1 when there is none. It is captured
        /// before the job starts, so later history rows with a higher id belong to this run.
        /// </summary>
        public Int32 getInstanceId()
        {
            Int32 instanceId = -1;
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                try
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.CommandText = "SELECT MAX(instance_id) FROM [msdb].[dbo].[sysjobhistory] jh WHERE jh.job_id = @jobId AND jh.step_name = @stepName";
                    addParameter(sqlCommand, "@jobId", jobId);
                    addParameter(sqlCommand, "@stepName", stepName);

                    object commandResult = sqlCommand.ExecuteScalar();
                    if (commandResult != null)
                    {
                        string tmpString = commandResult.ToString();
                        if (!String.IsNullOrWhiteSpace(tmpString))
                        {
                            instanceId = Convert.ToInt32(commandResult);
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("\n Get Instance Id error: " + e.ToString());
                    throw new InvalidOperationException(e.Message, e);
                }
            }
            return instanceId;
        }

        /// <summary>
        /// Returns -1 while no history row newer than instanceId exists, i.e. the step has not
        /// finished yet. Otherwise it returns the sysjobhistory run_status of the first matching
        /// row.
        /// </summary>
        public int getJobRunStatus()
        {
            Int32 runStatus = -1;
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                try
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.CommandText = String.Format("SELECT run_status FROM [msdb].[dbo].[sysjobhistory] jh WHERE jh.job_id = @jobId AND jh.step_name = @stepName AND jh.instance_id > {0}", instanceId);
                    addParameter(sqlCommand, "@jobId", jobId);
                    addParameter(sqlCommand, "@stepName", stepName);

                    object commandResult = sqlCommand.ExecuteScalar();
                    if (commandResult != null)
                    {
                        string tmpString = commandResult.ToString();
                        if (!String.IsNullOrWhiteSpace(tmpString))
                        {
                            runStatus = Convert.ToInt32(commandResult);
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("\n Get Job status error: " + e.ToString());
                    unitializeSQLAgentJob();
                    throw new InvalidOperationException(e.Message, e);
                }
            }
            return runStatus;
        }

        /// <summary>
        /// Incremental log read. length is how many characters the caller has already seen. Only
        /// the new tail is returned, and length is moved to the full size. Example: a log of 120
        /// characters with length 100 returns characters 100 to 119 and sets length to 120. If the
        /// log is unchanged or shorter, "" is returned and length is left as it was.
        /// </summary>
        public string getLogMessageOfJob(ref Int32 length)
        {
            string returnString = string.Empty;
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                try
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.CommandText = "SELECT sjsl.log FROM msdb.dbo.sysjobs sj INNER JOIN msdb.dbo.sysjobsteps sjs ON sj.job_id = sjs.job_id INNER JOIN msdb.dbo.sysjobstepslogs sjsl ON sjs.step_uid = sjsl.step_uid where sj.name=@jobName;";
                    addParameter(sqlCommand, "@jobName", jobName);

                    object commandResult = sqlCommand.ExecuteScalar();
                    if (commandResult != null)
                    {
                        string tmpString = commandResult.ToString();
                        if (!String.IsNullOrWhiteSpace(tmpString) && tmpString.Length > length)
                        {
                            returnString = tmpString.Substring(length);
                            length = tmpString.Length;
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("\n Get Log Message of Job error: " + e.ToString());
                    unitializeSQLAgentJob();
                    throw new InvalidOperationException(e.Message, e);
                }
            }
            return returnString;
        }

        public string stepExecutionFail()
        {
            string returnString = string.Empty;
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                try
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    // This filters by step name only, not by job id. It relies on the timestamped
                    // step name being unique across all jobs.
                    sqlCommand.CommandText = "select top 1 message from msdb.dbo.sysjobhistory where step_name=@stepName order by instance_id desc";
                    addParameter(sqlCommand, "@stepName", stepName);

                    object commandResult = sqlCommand.ExecuteScalar();
                    if (commandResult != null)
                    {
                        returnString = commandResult.ToString();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("\n Step Execution Fail error: " + e.ToString());
                    unitializeSQLAgentJob();
                    throw new InvalidOperationException(e.Message, e);
                }
            }
            return returnString;
        }

        public void stopAgentJob()
        {
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                try
                {
                    sqlCommand.Connection = sqlConn;
                    sqlCommand.CommandType = System.Data.CommandType.Text;
                    sqlCommand.CommandText = "EXEC msdb.dbo.sp_stop_job @job_name = @jobName; ";
                    addParameter(sqlCommand, "@jobName", jobName);

                    sqlCommand.ExecuteScalar();
                }
                catch (Exception e)
                {
                    Trace.WriteLine("\n Stop agent Job error: " + e.ToString());
                    throw new InvalidOperationException(e.Message, e);
                }
            }
        }

        /// <summary>
        /// Starts the named service on the host part of instanceName (the text before any
        /// backslash), waits up to 120 one-second polls for Running, then pauses 3 more seconds in
        /// every case. Failures are reported through err and a false return rather than by
        /// throwing.
        /// </summary>
        public bool startSQLAgentService(string svcName, ref string err)
        {
            string delimitedString = @"\";
            string[] serverArray = instanceName.Split(delimitedString.ToCharArray());

            bool status = true;
            ServiceController sc = null;

            try
            {
                // Split always returns at least one element, so this branch is always taken; an
                // empty instanceName gives an empty machine name.
                if (serverArray.Length > 0)
                {
                    sc = new ServiceController(svcName, serverArray[0]);
                    sc.Start();

                    Int32 timeOutSec = 120;
                    while ((sc.Status != ServiceControllerStatus.Running) && (timeOutSec > 0))
                    {
                        System.Threading.Thread.Sleep(1000);
                        timeOutSec--;
                        sc.Refresh();
                    }

                    if (sc.Status != ServiceControllerStatus.Running && timeOutSec == 0)
                    {
                        err = "Not able to start SQL Agent Service on remote instance even after waiting for 120 seconds.";
                        Trace.TraceError(err);
                        status = false;
                    }
                    System.Threading.Thread.Sleep(3000);
                }
                else
                {
                    err = "Not able to detect server name whie starting SQL Agent Service on remote instances.";
                    Trace.TraceError(err);
                    status = false;
                }
            }
            catch(Exception ex)
            {
                Trace.TraceError("Can not start SQL agent service: {0}", ex.ToString());
                status = false;
                err = string.Format("Can not start SQL Agent Service: {0}. Please start SQL agent service on remote instance and then perform redirect restore operation", ex.Message);
            }
            finally
            {
                if (sc != null)
                {
                    sc.Close();
                }
            }

            return status;
        }

        /// <summary>
        /// Uses local time to the second, e.g. 2024-01-02 03:04:05 becomes "20240102030405".
        /// </summary>
        private string getUniqueString()
        {
            DateTime now = DateTime.Now;
            return String.Format("{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
        }
    }
}
