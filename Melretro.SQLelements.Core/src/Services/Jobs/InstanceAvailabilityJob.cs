/*
 * Checks on a schedule whether a monitored SQL Server instance can be reached, and records the
 * outcome in the repository and in the instance-down, slow-response and partial-monitoring alerts.
 * SubJobPerform opens a connection with a short timeout. If that fails, RetryConnectionAttempt
 * tries once more and, when the retry also fails, classifies the failure from the exception and a
 * ping, then writes the availability code and down alert itself. On success, SubJobPerform checks
 * the server version, measures response time up to twice, clears the down state and tests sysadmin
 * membership. The two methods share the `down` and `_connectionInfo` fields, which SubJobPerform
 * sets before any retry.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Alerts;
using DbInstance = Melretro.SQLelements.Core.Repository.Data.Instance;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Core.Repository.Data;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Core.Services.Collectors;
using System.Security;

namespace Melretro.SQLelements.Core.Services.Jobs
{
    /// <summary>
    /// Manages SQLElements Availability Jobs
    /// </summary>
    internal class InstanceAvailabilityJob : BaseJob
    {
        /// <summary>
        /// A single static logger is shared by every instance of this job and scopes each run and
        /// each retry.
        /// </summary>
        private static TracerX.Logger logX = TracerX.Logger.GetLogger("InstanceAvailabilityJob");

        /// <summary>
        /// When true, likely we just established a connection we had lost at some prior point... 
        /// </summary>
        public bool AvailabilityChangedToConnected { get; private set; }

        /// <summary>
        /// This is assigned at the start of each SubJobPerform so that RetryConnectionAttempt and
        /// the outer catch can raise or clear the instance-down alert.
        /// </summary>
        InstanceStatusAlertDefinition down;

        /// <summary>
        /// These are connection settings with the availability-check timeout applied.
        /// RetryConnectionAttempt reuses them for its second open attempt.
        /// </summary>
        SqlServerConnectionInfo _connectionInfo;

        public InstanceAvailabilityJob(Scheduler scheduler, DbInstance instance)
            : base(scheduler, JobType.InstanceAvailability, instance) 
        {
            AvailabilityChangedToConnected = false;
        }
        
        /// <summary>
        /// Returns the default schedule of this job.
        /// </summary>
        /// <returns></returns>
        public override JobSchedule GetDefaultJobSchedule()
        {
            // Interval-based schedule: only RunEvery is set, from the configured availability
            // check interval. Unlike the grooming job, no RunAtTime or day set is given.
            JobSchedule js =
                new JobSchedule()
                {
                    JobType = this.JobType,
                    SQLInstanceID = this.SQLInstanceID,
                    Active = true,
                    RunEvery = CoreSettings.AvailabilityCheckInterval //Default per minutes
                };

            return js;
        }

        /// <summary>
        /// Checks that the instance can be reached and records its availability and response time.
        /// </summary>
        public override void SubJobPerform()
        {
            using (logX.VerboseCall(string.Format("InstanceAvailabilityJob.SubJobPerform({0})", SQLInstanceName)))
            {
                // All three alert definitions are looked up and cast on every run, before the try
                // block, so the definitions registered at the time of the run are used.
                down = (InstanceStatusAlertDefinition)AlertManager.Default[AlertMetrics.InstanceDown];
                var slow = (InstanceAlertDefinition)AlertManager.Default[AlertMetrics.InstanceSlow];
                var partial = (InstancePartiallyMonitoredAlertDefinition)AlertManager.Default[AlertMetrics.InstancePartiallyMonitored];

                // update the time this job was run
                UpdateLastRun();
                try
                {
                    // The null and disabled checks return before any availability or alert update,
                    // so the repository keeps the state from earlier runs.
                    if (_SQLInstance == null)
                    {
                        logX.Debug("no instance provided to collect data from");
                        return;
                    }

                    if (!_SQLInstance.Enabled)
                    {
                        logX.Debug("instance is disabled - skip collection");
                        return;
                    }

                    // Try to connect...
                    ISqlConnection await = null;
                    try
                    {
                        _connectionInfo = _SQLInstance.GetConnectionInfo();
                        // The shorter connect timeout only affects the stored `_connectionInfo`,
                        // which is used for this open and for the retry.
                        _connectionInfo.ConnectionTimeout = CoreSettings.AvailabilityCheckConnectTimeout;
                        await = SqlServerHelper.OpenConnection(_connectionInfo, true);
                    }
                    catch (Exception exNewConnection)
                    {
                        ExceptionLogger.Log(logX, String.Format("Failed connection to instance {0}", SQLInstanceName), exNewConnection);

                        // A null result means the retry could not connect. By then
                        // RetryConnectionAttempt has already written the availability code and the
                        // down alert, so only the slow alert is fed a zero duration here.
                        await = RetryConnectionAttempt();
                        if (null == await)
                        {
                            //If we get this far and we have to abandon the monitoring connection we'll get a false positive on
                            //an offline instance. We want to try to open the connection again and we do not want to record the start up latency
                            //Process unsuccessful response time measure
                            slow.Process(_SQLInstance, 0, this.JobType);
                            return;
                        }
                    }

                    try
                    {
                        // On an unsupported version, only the Unsupported availability is
                        // recorded; no alert is processed, and the finally block still disposes
                        // the connection.
                        if (!IsSupportedVersion(await, out var versionInfo))
                        {
                            RepositoryManager.p_UpdateInstanceAvailability(SQLInstanceID, (int)InstanceAvailability.Unsupported);
                            return;
                        }
                        // The collector state gets a fresh copy of the connection info, without
                        // the shortened availability timeout, alongside the open connection. A WMI
                        // helper is supplied only when the instance does not use OLE for WMI;
                        // otherwise null is passed.
                        var ci = _SQLInstance.GetConnectionInfo();
                        var cs = new CollectorState(ci, await, _SQLInstance.UseOleForWmi ? null : new WmiHelper { Authentication = _SQLInstance.WmiAuthToken });
                        var rt = new InstanceResponseTimeCollector(versionInfo, cs);
                        rt.Run();

                        // The measurement is tried twice with the same collector state. The
                        // instance is declared failed only when both runs give invalid data, and
                        // in that case the response time is not updated.
                        if (!rt.IsDataValid)
                        {
                            // Maybe it was just busy or trying to start.  Try again...
                            rt = new InstanceResponseTimeCollector(versionInfo, cs);
                            rt.Run();

                            if (!rt.IsDataValid)
                            {
                                RepositoryManager.p_UpdateInstanceAvailability(SQLInstanceID, (int)InstanceAvailability.FailedResponseCheck);
                                down.Process(_SQLInstance, InstanceAvailability.FailedResponseCheck);

                                //Process unsuccessful response time measure
                                slow.Process(_SQLInstance, 0, this.JobType);
                                return;
                            }
                        }

                        // This is read before any alert processing in this run, so it reflects the
                        // availability state left by earlier runs.
                        AvailabilityChangedToConnected = !_SQLInstance.IsAvailable;

                        // The duration is stored and then passed to the slow alert, and the down
                        // alert is processed with Connected. These steps happen only after a valid
                        // measurement.
                        RepositoryManager.p_UpdateInstanceResponseTime(SQLInstanceID, rt.Duration);

                        //Process response time measure and adjust alert state
                        slow.Process(_SQLInstance, rt.Duration, this.JobType);

                        // Bring instance back to life if needed...
                        down.Process(_SQLInstance, InstanceAvailability.Connected);

                        try
                        {
                            // Check permissions...
                            object result = SqlServerHelper.ExecuteScalar(await, "select is_srvrolemember('sysadmin')");
                            var monitoredUserIsSysAdmin = (result == null || result == DBNull.Value) ? 0 : (int)result;
                            partial.Process(_SQLInstance, monitoredUserIsSysAdmin);
                        }
                        catch (SqlException)
                        {
                            // Don't try to process so the server isn't flagged as partially managed
                        }
                    }
                    finally
                    {
                        // The null test guards against a null result from the open call; the
                        // connection is released on every path after it opened, including the
                        // early returns.
                        if (null != await)
                            await.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception in the run, including one from the repository or alert
                    // calls, is logged and recorded as UnknownError in both the down alert and the
                    // repository.
                    ExceptionLogger.Log(logX, String.Format("InstanceAvailabilityJob.SubJobPerform() Exception for instance {0}", SQLInstanceName), ex);
                    down.Process(_SQLInstance, InstanceAvailability.UnknownError);
                    RepositoryManager.p_UpdateInstanceAvailability(SQLInstanceID, (int)InstanceAvailability.UnknownError); //Unknown error
                }
            }
        }

        /// <summary>
        /// Retry connection attempt, this time going directly after the suspect, collecting diagnostic
        /// information.
        /// </summary>
        /// <returns></returns>
        private ISqlConnection RetryConnectionAttempt()
		{
            // RetryConnectionAttempt returns an open connection when the second attempt succeeds.
            // Otherwise it returns null after writing exactly one availability code and the
            // matching down alert, choosing the code from the first matching check in this order:
            // logon failure, SQL authentication failure, ping result, SQL error number, and then a
            // generic connection failure.
            using (logX.DebugCall(string.Format("InstanceAvailabilityJob.RetryConnectionAttempt({0})", SQLInstanceName)))
            {
                SqlException sqlException = null;

                // Try Open Conection with returnRaw=true
                try
                {

                    // This is the same open call with the same settings as the first attempt, so a
                    // transient failure can succeed here.
                    return SqlServerHelper.OpenConnection(_connectionInfo, true);
                }
                catch (Exception exNoConnection)
                {
                    // The cast yields null for any exception that is not a SqlException. The value
                    // is kept so that the ping switch and the final classification can tell SQL
                    // errors from other failures.
                    sqlException = exNoConnection as SqlException;

                    ExceptionLogger.Log(logX, String.Format("Retry connection failed to instance {0}", SQLInstanceName), exNoConnection);

                    // This seems like it should be pretty rare these days...
                    var se = exNoConnection as SecurityException;
                    if (null != se && se.Message.Contains("Could not logon user"))
                    {
                        RepositoryManager.p_UpdateInstanceAvailability(SQLInstanceID, (int)InstanceAvailability.AuthFailure);
                        down.Process(_SQLInstance, InstanceAvailability.AuthFailure);

                        return null;
                    }

                    if (null != sqlException)
                    {
                        // Authentication failures return before any ping is sent, and the
                        // SqlException ErrorCode is passed along with the AuthFailure code.
                        if (SqlServerHelper.IsAuthException(sqlException) || sqlException.Message.Contains("Cannot generate SSPI context"))
                        {
                            RepositoryManager.p_UpdateInstanceAvailability(SQLInstanceID, (int)InstanceAvailability.AuthFailure, sqlException.ErrorCode);
                            down.Process(_SQLInstance, InstanceAvailability.AuthFailure, sqlException.ErrorCode);

                            return null;
                        }
                    }
                }

                // Disable ping when queried fully qualified names, it may return a wrong
                // response (showing it as accessible) while it actually wasn't.
                if (!CommonGlobals.DisableIcmpPing)
                {
                    // Try Ping
                    try
                    {
                        // The ping target is the host part of the normalized instance name.
                        string name = SqlServerHelper.GetHostName(SqlServerHelper.NormalizeSqlServerInstanceName(SQLInstanceName));

                        // Don't bother with Ping for non-TCP:
                        if (!SqlServerHelper.IsNonTcpProtocol(name))
                        {
                            using (Ping ping = new Ping())
                            {
                                logX.VerboseFormat("Ping {0}...", name);
                                // Ping.Send uses its default timeout. A thrown PingException is
                                // handled below, and other statuses go through the switch.
                                PingReply reply = ping.Send(name);
                                logX.VerboseFormat("Ping {0} status:{1} ({2})", name, reply.Status.GetDescription(), reply.Status);
                                switch (reply.Status)
                                {
                                    // For timeout-like statuses, the IPStatus value is stored as
                                    // the detail code with ServerConnectionTimeout.
                                    case IPStatus.TimeExceeded:
                                    case IPStatus.TimedOut:
                                    case IPStatus.TtlExpired:
                                    case IPStatus.TtlReassemblyTimeExceeded:
                                        RepositoryManager.p_UpdateInstanceAvailability(SQLInstanceID, (int)InstanceAvailability.ServerConnectionTimeout, (int)reply.Status);
                                        down.Process(_SQLInstance, InstanceAvailability.ServerConnectionTimeout, (int)reply.Status);

                                        return null;

                                    // When the host or network cannot be reached,
                                    // ServerConnectionFailed is recorded with the IPStatus value.
                                    case IPStatus.DestinationNetworkUnreachable:
                                    case IPStatus.DestinationHostUnreachable:
                                    case IPStatus.DestinationProtocolUnreachable:
                                    case IPStatus.DestinationPortUnreachable:
                                    case IPStatus.SourceQuench:
                                    case IPStatus.BadDestination:
                                    case IPStatus.DestinationUnreachable:
                                        RepositoryManager.p_UpdateInstanceAvailability(SQLInstanceID, (int)InstanceAvailability.ServerConnectionFailed, (int)reply.Status);
                                        down.Process(_SQLInstance, InstanceAvailability.ServerConnectionFailed, (int)reply.Status);

                                        return null;

                                    // A successful ping means the host is up, so the failure is
                                    // classified from the SQL exception below, or as a plain
                                    // connection failure when there is none.
                                    case IPStatus.Success:
                                        break;

                                    default:
                                        // For an unlisted status, the ping result decides only
                                        // when there was no SQL exception; otherwise
                                        // classification falls through to the SQL error number.
                                        if (null == sqlException)
                                        {
                                            RepositoryManager.p_UpdateInstanceAvailability(SQLInstanceID, (int)InstanceAvailability.ServerConnectionFailed, (int)reply.Status);
                                            down.Process(_SQLInstance, InstanceAvailability.ServerConnectionFailed, (int)reply.Status);

                                            return null;
                                        }
                                        break;
                                }
                            }
                        }
                    }
                    catch (PingException pe)
                    {
                        ExceptionLogger.Log(logX, String.Format("Ping failed to instance {0}", SQLInstanceName), pe);

                        // The detail code is the socket's native error code when the inner
                        // exception is a SocketException, and 0 otherwise.
                        var winSockException = pe.InnerException as SocketException;
                        var ieid = 0;
                        if (null != winSockException)
                            ieid = winSockException.NativeErrorCode;
                        RepositoryManager.p_UpdateInstanceAvailability(SQLInstanceID, (int)InstanceAvailability.ServerConnectionFailed, ieid);
                        down.Process(_SQLInstance, InstanceAvailability.ServerConnectionFailed, ieid);

                        return null;
                    }
                    catch (Exception exPing)
                    {
                        ExceptionLogger.Log(logX, String.Format("Ping failed to instance {0}", SQLInstanceName), exPing);
                    }
                }

                if (null != sqlException)
                {
                    // SqlException Number -2 is treated as a client-side timeout and recorded as
                    // ConnectionTimeout; any other SQL error number becomes ConnectionFailed. Both
                    // pass the exception's ErrorCode.
                    if (sqlException.Number == -2)
                    {
                        RepositoryManager.p_UpdateInstanceAvailability(SQLInstanceID, (int)InstanceAvailability.ConnectionTimeout, sqlException.ErrorCode);
                        down.Process(_SQLInstance, InstanceAvailability.ConnectionTimeout, sqlException.ErrorCode);

                        return null;
                    }
                    else
                    {
                        RepositoryManager.p_UpdateInstanceAvailability(SQLInstanceID, (int)InstanceAvailability.ConnectionFailed, sqlException.ErrorCode);
                        down.Process(_SQLInstance, InstanceAvailability.ConnectionFailed, sqlException.ErrorCode);

                        return null;
                    }
                }
                
                // This is reached when the failure was not a SqlException and the ping succeeded,
                // was skipped or threw a non-ping error. For example, an InvalidOperationException
                // followed by a successful ping lands here and is recorded as ConnectionFailed
                // with no detail code.
                RepositoryManager.p_UpdateInstanceAvailability(SQLInstanceID, (int)InstanceAvailability.ConnectionFailed);
                down.Process(_SQLInstance, InstanceAvailability.ConnectionFailed);

                return null;
            }
        }
    }
}
