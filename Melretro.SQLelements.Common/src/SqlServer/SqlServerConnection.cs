using System;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Runtime.ExceptionServices;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Resources;
using Melretro.SQLelements.Common.Helpers;
using TracerX;



namespace Melretro.SQLelements.Common.SqlServer
{
    /// <summary>
    /// Represents an open connection to a specific <see cref="SqlServerDatabase"/>.
    /// SqlServerConnections are returned by ConnectionManager.GetConnection() and the 
    /// lifetime of the returned instance should be as short as possible. Dispose the 
    /// instance as soon as you are done with it.
    /// </summary>
    public sealed class SqlServerConnection : ISqlConnection, IDisposable
    {
        #region Logging

        private static TracerX.Logger logX = TracerX.Logger.GetLogger("SqlServerConnection");

        #endregion Logging

        #region Fields

        //
        // Fields

        SqlConnection m_conn;
        SqlServerConnectionInfo m_info;

        // Retry a connection one time if true.
        public bool RetryFailedConnections { get; set; } 
      
        #endregion Fields

        #region Internal

        //
        // Internal Methods

        //
        // Ctor
        private SqlServerConnection()
        {
            RetryFailedConnections = true;
        }

        //
        // Public Methods

        //
        // Attributes
        public SqlServerConnectionInfo ConnectionInfo { get { return m_info; } }

        //
        // Ctor
        public SqlServerConnection(SqlServerConnectionInfo info) : this ()
        {
            ArgumentHelper.AssertNotNull(info, "connectionInfo");

            this.m_info = info;
        }

        //
        // Attributes
        public System.Data.ConnectionState State
        {
            // Return the state reported by the underlying SqlConnection.
            get
            {
                // Accessing this before Open, or after Close or Dispose, fails the assertion
                // because m_conn is null at those times.
                ArgumentHelper.AssertNotNull(m_conn, "_conn");

                return this.m_conn.State;
            }
        }

        public string DataSource
        {
            get
            {
                ArgumentHelper.AssertNotNull(m_conn, "_conn");

                return this.m_conn.DataSource;
            }
        }

        public string Database
        {
            get
            {
                ArgumentHelper.AssertNotNull(m_conn, "_conn");

                return this.m_conn.Database;
            }
        }

        public string ServerVersion
        {
            get
            {
                ArgumentHelper.AssertNotNull(m_conn, "_conn");
                // ServerVersion is three parts e.g. '10.50.1723'.
                return m_conn.ServerVersion;
            }
        }

        /// <summary>
        /// Opens a connection using the current value of <see cref="SqlServerConnectionInfo.SecurityModel"/>. 
        /// </summary>
        /// <param name="remote">If true, login the specified windows user, otherwise login the impersonated user.</param>
        [HandleProcessCorruptedStateExceptions]
        private void OpenConnection (bool remote)
        {
            // Reset on each pass so the finally block only undoes the impersonation begun by the
            // current attempt.
            WindowsImpersonationContext ctx = null;
            // Set after the first failure; the loop therefore makes at most two attempts.
            bool retry = false;
            
            do
            {
                ctx = null;

                try
                {
                    // Impersonate user if desired.
                    if (m_info.SecurityModel == SqlServerSecurityModel.IntegratedWindowsImpersonation)
                    {
                        // Impersonation must start before Open so that an integrated login
                        // authenticates as the impersonated account. The finally block ends
                        // impersonation once Open has returned, and the open connection keeps the
                        // identity it logged in with.
                        ctx = AuthenticationHelper.ImpersonateRemoteUser(m_info.SqlUsername, m_info.SqlPassword, remote);
                    }

                    // Allocate new connection.
                    ClearConnection ();

                    // Any connection left over from a failed first attempt has already been
                    // disposed by the ClearConnection call above, so it is not leaked when the
                    // field is replaced.
                    m_conn = new SqlConnection(SqlServerHelper.BuildConnectionString(m_info));
                    m_conn.Open();

                    // Successfully opened a connection.
                    break;
                }
                catch (Exception ex)
                {
                    // This connection failed
                    if (m_conn != null)
                    {
                        // Removes the pooled connections for this connection string so that the
                        // retry builds a fresh physical connection instead of reusing a broken
                        // pooled one.
                        SqlConnection.ClearPool(m_conn);
                    }

                    // If we're not retrying with this connection, or if this was the retry of a failed
                    // connection, then throw this exception to the caller.
                    if (retry || !RetryFailedConnections)
                    {
                        // A bare throw keeps the original stack trace. The finally block still
                        // runs first, so impersonation never outlives a failed attempt.
                        throw;
                    }

                    // The first failure is only logged; the caller sees an exception only if the
                    // second attempt also fails.
                    ExceptionLogger.Log(logX, "Retry OpenConnection due to exception!", ex);
                    
                    // One attempt will be made to retry with a new connection.
                    retry = true;
                }
                finally
                {
                    // Undo impersonation
                    if (ctx != null)
                    {
                        AuthenticationHelper.UndoImpersonation(ref ctx);
                    }
                }
            }
            while (retry);
        }

        public void Open()
        {
            ArgumentHelper.AssertNotNull(m_info, "_info");

            // Dispose of any existing connection.
            Close();
            // Suppress the net api Logon call for a 'local' instance. 
            // If we're on machine ABC and we attempt to connect as DomainA\UserA to AbC\InstanceB,
            // LoginUser will (wrongly) need to call a remote computer. The net API call will fail
            // because the user's computer is not trusted. In this case there's no reason for
            // the call anyway, so we suppress the call.
            // 'local' in this contest means DNS name (this computer), "(local)" or "." 
            // Instance names of the format machine\instance or .\instance are NOT considered local.

            try
            {
                // A non-local instance passes true, which asks the impersonation helper for a
                // remote logon. Local names such as "(local)", "." or this machine's DNS name pass
                // false.
                OpenConnection(!SqlServerHelper.IsLocalInstance(m_info.InstanceName));
            }
            catch (Exception ex)
            {
                // This fallback applies only to impersonation against a non-local instance.
                // Because each OpenConnection call can retry once, a single Open can try to
                // connect up to four times.
                if (m_info.SecurityModel == SqlServerSecurityModel.IntegratedWindowsImpersonation &&
                    !SqlServerHelper.IsLocalInstance(m_info.InstanceName))
                {
                    // Retry connecting under the current user account.
                    logX.DebugFormat ("Attempting a local login for {0} on {1}", m_info.SqlUsername, m_info.InstanceName);

                    try
                    {
                        // The second call passes false, so impersonation is requested without the
                        // remote logon.
                        OpenConnection(false);
                        return;
                    }
                    catch (Exception innerEx)
                    {
                        // Logs the fallback's own exception and rethrows it. The exception from
                        // the first attempt is dropped on this path.
                        ExceptionLogger.Log(logX, String.Format("SqlServerConnection.Open() Inner Exception for current user {0} on instance {1}", WindowsIdentity.GetCurrent().Name, m_info.InstanceName), innerEx);
                        throw;
                    }
                }

                // Reached for non-impersonated or local instances, where no fallback is tried.
                ExceptionLogger.Log(logX, String.Format("SqlServerConnection.Open() Outer Exception for current user {0} on instance {1}", WindowsIdentity.GetCurrent().Name, m_info.InstanceName), ex);
                throw;
            }
        }

        public SqlCommand CreateCommand()
        {
            ArgumentHelper.AssertNotNull(m_conn, "_conn");

            return m_conn.CreateCommand();
        }

        /// <summary>
        /// Creates a <see cref="SqlCommand"/> attached to this connection 
        /// with its <see cref="SqlCommand.CommandText"/> set to the specified Transact-SQL string.
        /// </summary>
        /// <param name="tsql">The Transact-SQL string to assign to <see cref="SqlCommand.CommandText"/></param>
        /// <returns>The new SqlCommand instance.</returns>
        [SuppressMessage("Microsoft.Security", "CA2100:ReviewSqlQueriesForSecurityVulnerabilities")]
        public SqlCommand CreateCommand(string tsql)
        {
            ArgumentHelper.AssertNotNull(m_conn, "_conn");

            // The command shares this connection. Once the connection is closed or disposed, the
            // command cannot execute.
            SqlCommand cmd = new SqlCommand(tsql, m_conn);
            return cmd;
        }

        public System.Data.ConnectionState GetState()
        {
            return State;
        }

        public string GetDataSource()
        {
            return DataSource;
        }

        public string GetDatabase()
        {
            return Database;
        }

        public string GetServerVersion()
        {
            return ServerVersion;
        }

        // IDispose using Close() since ADO objects don't free native memory in Dispose().
        public void Dispose()
        {
            // Close can be called any number of times because ClearConnection does nothing when
            // m_conn is already null.
            Close();
        }

        public void Close()
        {
            // Dispose or close the connection if there is one.
            ClearConnection();
        }

        /// <summary>
        /// Dispose or close the current connection if there is one.
        /// Just as a precaution, clear the object's reference to it anyway,
        /// even if Dispose throws an exception.
        /// </summary>
        private void ClearConnection ()
        {
            if (m_conn != null)
            {
                // Exceptions from disposing are logged and swallowed so that Close and Dispose
                // never throw here.
                try
                {
                    // Do not call ClearPool() here - this will HANG expired connections, i.e. those that are idle longer than ConnectionTimeout.
                    // Inside a TransactionScope the connection is closed once its transaction has
                    // ended: Mono's Transaction.Dispose rolls back a transaction that is still
                    // active, and SqlClient disposes its copy of it while committing when the
                    // connection was closed before, so the commit would end in an abort.
                    var conn = m_conn;
                    var transaction = System.Transactions.Transaction.Current;
                    if (transaction != null)
                        transaction.TransactionCompleted += (sender, e) => conn.Dispose();
                    else
                    using (m_conn) 
                        { ; }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(logX, "SqlServerConnection.ClearConnection() Exception:", ex);
                }

                // Cleared even when Dispose threw, so later calls see no connection and fail the
                // null assertion instead of using a disposed object.
                m_conn = null; 
            }
        }

        #endregion Public

    }
}
