/*
 * Adds SQL execution to BaseCollector. RunInternal uses the state's connection if there is one;
 * otherwise it opens, and later disposes, a connection from the state's connection info. It then
 * runs the constructor's command text as a reader and passes the reader to the subclass's
 * CommandComplete. A SqlException from the command is logged and, when RetryOnError is set, the
 * command is retried once on a fresh connection. Without RetryOnError, or when the retry fails,
 * the exception is added to the collector's exception list.
 */
namespace Melretro.SQLelements.Core.Services.Collectors
{
    using Melretro.SQLelements.Common;
    using Melretro.SQLelements.Common.Helpers;
    using Melretro.SQLelements.Common.SqlServer;
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics.CodeAnalysis;
    using TracerX;

    abstract class BaseSqlCollector : BaseCollector
    {
        private static TracerX.Logger _logX = Logger.GetLogger("BaseSqlCollector");
        private string _cmdText = string.Empty;

        protected abstract void CommandComplete(SqlDataReader rd, long ellapsed);

        protected virtual int CommandTimeout
        {
            get { return SqlServerHelper.DefaultCommandTimeout; }
        }

        protected BaseSqlCollector(string cmdText, CollectorState state)
            : base(state)
        {
            _cmdText = cmdText;
        }

        /// <summary>
        /// Defaults to true; a subclass that sets it to false records a SqlException at once,
        /// without opening a retry connection.
        /// </summary>
        protected bool RetryOnError = true;

        private void RunInternal(SqlServerConnectionInfo info)
        {
            if (info == null)
            {
                _logX.DebugFormat("RunInternal(SqlServerConnectionInfo info, {0}) failed to run due to null SqlServerConnectionInfo object", this.InstanceName);
                return;
            }

            // Opening happens outside the SqlException handler below, so a failure here reaches
            // BaseCollector.Run, which records it.
            using (var conn = SqlServerHelper.OpenConnection(info))
            {
                RunInternal(conn);
            }
        }

        private void RunInternal(ISqlConnection conn)
        {
            if (conn == null)
            {
                _logX.DebugFormat("RunInternal(ISqlConnection conn, {0}) failed to run due to null SqlConnection object", this.InstanceName);
                return;
            }

            try
            {
                // Only SqlException is caught here; any other exception reaches BaseCollector.Run
                // and is recorded there.
                RunCommand(conn);
            }
            catch (SqlException sqlException)
            {
                ExceptionLogger.Log(_logX, string.Format(this.ClassName + ".RunInternal(ISqlConnection conn, {0}) Exception ", this.InstanceName), sqlException);

                if (RetryOnError)
                {
                    // The retry always uses State.ConnectionInfo, even when this run used
                    // State.Connection.
                    RecoverFromSqlException(this.State.ConnectionInfo, sqlException);
                }
                else
                {
                    AddException(sqlException);
                }
            }
        }

        protected override void RunInternal()
        {
            using (_logX.DebugCall(string.Format("{0}.RunInternal({1})", this.ClassName, this.InstanceName)))
            {
                if (State == null)
                {
                    _logX.Debug("RunInternal() failed to run due to no State object");
                    return;
                }

                if (State.Connection != null)
                {
                    // A supplied connection is used as is and is not disposed here; only
                    // connections opened from ConnectionInfo are disposed after the run.
                    RunInternal(State.Connection);
                }
                else
                {
                    RunInternal(State.ConnectionInfo);
                }
            }
        }

        [SuppressMessage("Microsoft.Security", "CA2100:ReviewSqlQueriesForSecurityVulnerabilities")]
        private void RunCommand(ISqlConnection conn)
        {
            // Empty command text returns quietly with no exception recorded, so the run still
            // counts toward IsDataValid.
            if (string.IsNullOrEmpty(_cmdText))
            {
                _logX.DebugFormat("RunCommand(ISqlConnection conn, {0}) failed to run due to no command text", this.InstanceName);
                return;
            }

            if (conn.GetState() != ConnectionState.Open)
                conn.Open();

            using (var cmd = conn.CreateCommand(_cmdText))
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = GetTimeout();
                using (var rd = cmd.ExecuteReader())
                {
                    try
                    {
                        // LastExecutionDuration is read while the stopwatch is still running, so
                        // it is the time since Run started, including any connection opening and
                        // query execution. Exceptions from CommandComplete are logged but not
                        // recorded, so they leave HasException false.
                        CommandComplete(rd, LastExecutionDuration);
                    }
                    catch (Exception e)
                    {
                        ExceptionLogger.Log(string.Format(this.ClassName + " CommandComplete Exception for: " + this.InstanceName), e);
                    }
                }
            }
        }

        protected int GetTimeout()
        {
            return CommandTimeout;
        }

        [SuppressMessage("Microsoft.Security", "CA2100:ReviewSqlQueriesForSecurityVulnerabilities")]
        private void RecoverFromSqlException(SqlServerConnectionInfo info, SqlException sqlEx)
        {
            using (_logX.InfoCall(string.Format(this.ClassName + ".RecoverFromSqlException({0}, {1})", this.InstanceName, sqlEx.Message)))
            {
                // Without connection info, nothing is retried and nothing is added to the
                // exception list.
                if (info == null) return;

                try
                {
                    using (var con = SqlServerHelper.OpenConnection(info))
                    {
						_logX.Info(this.ClassName + " - Recovery connection created to " + this.InstanceName);

                        using (var cmd = con.CreateCommand(_cmdText))
                        {
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandTimeout = CommandTimeout;

							_logX.Info(this.ClassName + " - Recovery command created for " + this.InstanceName);

                            using (var rd = cmd.ExecuteReader())
                            {
								_logX.Info(this.ClassName + " - Recovery command executed for " + this.InstanceName);

                                // Unlike the first attempt, a failure in CommandComplete here
                                // falls through to the catch below.
                                CommandComplete(rd, LastExecutionDuration);
                                _logX.Info(this.ClassName +  " - Recovery success! for " + this.InstanceName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(_logX, this.ClassName + ".RecoverFromSqlException() Exception on "+ this.InstanceName, ex);
                    // The original SqlException is recorded, not the retry's exception, which is
                    // only logged.
                    AddException(sqlEx);
                    _logX.Debug(_cmdText);
                }
            }
        }
    }
}
