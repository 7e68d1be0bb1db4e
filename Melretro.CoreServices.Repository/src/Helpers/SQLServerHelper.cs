using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Melretro.CoreServices.Common;
using Melretro.CoreServices.Common.Utility;
using Melretro.CoreServices.Repository.SqlServer;
using Microsoft.Win32;
using TracerX;

namespace Melretro.CoreServices.Repository.Helpers
{
    /// <summary>
    /// This class is used to execute a query or stored procedure against a SQL Server.
    /// </summary>
    public static class SqlServerHelper
    {
        #region Fields
        private static readonly Logger logX = Logger.GetLogger("SqlServerHelper");

        /// <summary>
        /// Volatile, so a new default written by one thread is seen by commands created on other
        /// threads. Commands take the value when they are built, so a change does not affect
        /// commands that are already running.
        /// </summary>
        private volatile static Int32 defaultCommandTimout = 30; // default SQL command time out in seconds.
        /// <summary>
        /// Read by BuildConnectionString and ResolveNetworkName. A null value means names are used
        /// as given.
        /// </summary>
        private volatile static Converter<String, String> networkNameResolver;
        #endregion

        #region Properties

        /// <summary>
        /// Get or set the default SQL command meeout in seconds for T-SQL commands executed on SQL server
        /// </summary>
        /// <returns>An integer value representing SQL command timeout in seconds</returns>
        public static Int32 DefaultCommandTimout
        {
            get
            {
                return defaultCommandTimout;
            }
            set
            {
                // ensure that the value is positive and non-zero and less than 300 seconds
                defaultCommandTimout = ArgumentHelper.GetWithinRange(value, 1, 300);
                logX.DebugFormat("Default SQL command timeout is {0:#,0} seconds.", defaultCommandTimout);
            }
        }

        /// <summary>
        /// Callback Function to get the hostname/IPAddress associated with NetBIOS Name
        /// </summary>
        /// <returns>A reference to an instance of <see cref="Converter{String,String}"/></returns>
        public static Converter<String, String> NetworkNameResolver
        {
            get
            {
                return networkNameResolver;
            }
            set
            {
                networkNameResolver = value;
            }
        }
        #endregion

        #region OpenConnection

        /// <summary>
        /// Connect to SQL Server database.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information</param>
        /// <returns>Established open connection</returns>
        public static SqlConnection OpenConnection(SqlServerConnectionInfo connectionInfo)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");

            string connectionString = BuildConnectionString(connectionInfo);
            SqlConnection connection = null;
            try
            {
                connection = new SqlConnection(connectionString);
                connection.Open();
                return connection;
            }
            catch (Exception)
            {
                // If Open fails, the connection object is closed and disposed here. The caller
                // never receives it and so cannot release it.
                if (connection != null)
                {
                    connection.Close();
                    connection.Dispose();
                }
                // A bare throw keeps the original stack trace of the open failure.
                throw;
            }
        }
        #endregion

        #region ExecuteScalar

        /// <summary>
        /// Execute an adhoc SQL query against a SQL Server which returns a single value. The connection to the SQL Server
        /// is closed upon return from this function.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information</param>
        /// <param name="tsql">Transact-SQL statement, SQL Server database</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>Query scalar value result as an object type.</returns>
        public static object ExecuteScalar(SqlServerConnectionInfo connectionInfo, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");

            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return ExecuteScalar(connection, tsql, parameters);
            }
        }

        /// <summary>
        /// Execute an adhoc SQL query against a SQL Server that returns a single value. This function does not close
        /// the supplied connection.
        /// </summary>
        /// <param name="connection">An established SqlConnection object</param>
        /// <param name="tsql">Transact SQL statement</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>Query scalar value result as an object type.</returns>
        public static object ExecuteScalar(SqlConnection connection, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");

            using (SqlCommand command = new SqlCommand(tsql, connection))
            {
                command.CommandTimeout = DefaultCommandTimout;
                // AddRange is given the params array directly. With no extra arguments this is an
                // empty array.
                command.Parameters.AddRange(parameters);
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Execute an adhoc SQL query against a SQL Server that returns a single value. This function does not close
        /// the supplied connection.
        /// </summary>
        /// <typeparam name="T">The type to which the database value will be converted</typeparam>
        /// <param name="connection">An established SqlConnection object</param>
        /// <param name="tsql">Transact SQL statement</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>Query scalar value result as object type <typeparamref name="T"/>.</returns>
        public static T ExecuteScalar<T>(SqlConnection connection, string tsql, params SqlParameter[] parameters)
            where T : IConvertible
        {
            try
            {
                object result = ExecuteScalar(connection, tsql, parameters);
                // Convert.ChangeType handles conversion between IConvertible types. When the value
                // cannot be cast, for example a DBNull result converted to int, default(T) is
                // returned instead of throwing. A null result converted to a value type throws
                // InvalidCastException and so also gives default(T).
                return (T)Convert.ChangeType(result, typeof(T));
            }
            catch (InvalidCastException)
            {
                // Only InvalidCastException is absorbed. FormatException, OverflowException and
                // SQL errors still reach the caller.
                return default(T);
            }
        }

        /// <summary>
        /// Execute stored procedure on a SQL Server database that returns a single results set.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information</param>
        /// <param name="procName">SQL Server stored procedure name</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>Scalar value result as an object type.</returns>
        public static object ExecuteScalarStoredProc(SqlServerConnectionInfo connectionInfo, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return ExecuteScalarStoredProc(connection, procName, parameters);
            }
        }

        /// <summary>
        /// Execute stored procedure on an established SqlConnection connection that returns a single results set.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param> 
        /// <param name="transaction">Transaction as appropriate</param>
        /// <param name="commandTimeout">Command timeout in seconds</param>
        /// <param name="procName">SQL Server stored procedure name</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>Scalar value result as an object type.</returns>
        public static object ExecuteScalarStoredProc(SqlServerConnectionInfo connectionInfo, SqlTransaction transaction, int commandTimeout, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");
            ArgumentHelper.AssertNotOutOfRange(commandTimeout, 0, Int32.MaxValue, "commandTimeout");

            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return ExecuteScalarStoredProc(connection, transaction, commandTimeout, procName, parameters);
            }
        }

        /// <summary>
        /// Execute stored procedure on an established SqlConnection connection that returns a single results set.
        /// </summary>
        /// <param name="connection">Established connection</param>
        /// <param name="procName">SQL Server stored procedure name</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>Scalar value result as an object type.</returns>
        public static object ExecuteScalarStoredProc(SqlConnection connection, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            using (SqlCommand command = new SqlCommand())
            {
                command.Connection = connection;
                command.CommandTimeout = DefaultCommandTimout;
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = procName;

                // Parameters may be null here, for example from the explicit null cast in the
                // overloads without parameters, so AddRange is guarded.
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters);
                }

                return command.ExecuteScalar();

            }
        }

        /// <summary>
        /// Execute stored procedure on an established SqlConnection connection that returns a single results set.
        /// </summary>
        /// <param name="connection">Established connection</param>
        /// <param name="transaction">Transaction to use - may be null</param>
        /// <param name="commandTimeout">Command timeout in seconds</param>
        /// <param name="procName">SQL Server stored procedure name</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>Scalar value result as an object type.</returns>
        public static object ExecuteScalarStoredProc(SqlConnection connection, SqlTransaction transaction, int commandTimeout, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");
            ArgumentHelper.AssertNotOutOfRange(commandTimeout, 0, Int32.MaxValue, "commandTimeout");

            using (SqlCommand command = new SqlCommand())
            {
                command.Connection = connection;
                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = commandTimeout;
                command.Transaction = transaction;
                command.CommandText = procName;
                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters);
                }

                return command.ExecuteScalar();
            }
        }
        #endregion

        #region ExecuteNonQuery
        /// <summary>
        /// Adhoc SQL query against a SQL Server database. Returns the number of rows changed.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information</param>
        /// <param name="tsql">Sql statement</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>The number of rows changed.</returns>
        public static int ExecuteNonQuery(SqlServerConnectionInfo connectionInfo, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");

            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return ExecuteNonQuery(connection, tsql, parameters);
            }
        }

        /// <summary>
        /// Adhoc SQL query against a SQL Server database. Returns the number of rows changed.
        /// </summary>
        /// <param name="connection">Open SQL connection</param>
        /// <param name="tsql">Sql statement</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>The number of rows changed.</returns>
        public static int ExecuteNonQuery(SqlConnection connection, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");

            using (SqlCommand command = new SqlCommand(tsql, connection))
            {
                command.CommandTimeout = DefaultCommandTimout;
                command.Parameters.AddRange(parameters);
                return command.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Adhoc SQL query without a return value against a SQL Server database. Returns the number of rows changed.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information</param>
        /// <param name="transaction">Transaction to use - may be null</param>
        /// <param name="commandTimeout">Command timeout in seconds</param>
        /// <param name="tsql">Sql statement</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>The number of rows changed.</returns>
        public static int ExecuteNonQuery(SqlServerConnectionInfo connectionInfo, SqlTransaction transaction, int commandTimeout, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");
            ArgumentHelper.AssertNotOutOfRange(commandTimeout, 0, Int32.MaxValue, "commandTimeout");

            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return ExecuteNonQuery(connection, transaction, commandTimeout, tsql, parameters);
            }
        }

        /// <summary>
        /// Adhoc SQL query without a return value against a SQL Server database. Returns the number of rows changed.
        /// </summary>
        /// <param name="connection">Open SQL connection</param>
        /// <param name="transaction">Transaction to use - may be null</param>
        /// <param name="commandTimeout">Command timeout in seconds</param>
        /// <param name="tsql">Sql statement</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>The number of rows changed.</returns>
        public static int ExecuteNonQuery(SqlConnection connection, SqlTransaction transaction, int commandTimeout, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");
            ArgumentHelper.AssertNotOutOfRange(commandTimeout, 0, Int32.MaxValue, "commandTimeout");

            using (SqlCommand command = new SqlCommand(tsql, connection))
            {
                command.CommandTimeout = commandTimeout;
                command.Transaction = transaction;
                command.Parameters.AddRange(parameters);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Execute stored procedure that returns no results
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <param name="procName">Stored procedure name</param>
        /// <returns>The number of rows changed.</returns>
        public static int ExecuteNonQueryStoredProc(SqlServerConnectionInfo connectionInfo, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return ExecuteNonQueryStoredProc(connection, procName, parameters);
            }
        }

        /// <summary>
        /// Execute stored procedure that returns no results using an open SQL connection.
        /// </summary>
        /// <param name="connection">Open SQL connection</param>
        /// <param name="commandTimeout">Command timeout in seconds</param>
        /// <param name="procName">Stored procedure name</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>The number of rows changed.</returns>
        public static int ExecuteNonQueryStoredProc(SqlConnection connection, int commandTimeout, string procName, params SqlParameter[] parameters)
        {
            return ExecuteNonQueryStoredProc(connection, null, commandTimeout, procName, parameters);
        }

        /// <summary>
        /// Execute stored procedure that returns no results using an open SQL connection.
        /// </summary>
        /// <param name="connection">Open SQL connection</param>
        /// <param name="transaction">Transaction to use - may be null</param>
        /// <param name="commandTimeout">Command timeout in seconds</param>
        /// <param name="procName">Stored procedure name</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>The number of rows changed.</returns>
        public static int ExecuteNonQueryStoredProc(SqlConnection connection, SqlTransaction transaction, int commandTimeout, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");
            ArgumentHelper.AssertNotOutOfRange(commandTimeout, 0, Int32.MaxValue, "commandTimeout");

            using (SqlCommand command = new SqlCommand(procName, connection))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = commandTimeout;
                command.Transaction = transaction;

                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters);
                }

                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Execute stored procedure that returns no results using an open SQL connection.
        /// </summary>
        /// <param name="connection">Open SQL connection</param>
        /// <param name="procName">Stored procedure name</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>The number of rows changed.</returns>
        public static int ExecuteNonQueryStoredProc(SqlConnection connection, string procName, params SqlParameter[] parameters)
        {
            return ExecuteNonQueryStoredProc(connection, DefaultCommandTimout, procName, parameters);
        }
        #endregion

        #region ExecuteQuery

        /// <summary>
        /// This function can be used to execute any SQL query against a SQL Server. The results will be returned in a DataTable object
        /// if there are records read. If no records are found this function will return a null. This function will throw an exception
        /// on all other errors. The connection opened in this function will be closed upon method exit.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <param name="tsql">Transact SQL (T-SQL) statement to execute. The T-SQL statement can be a multi-statement batch.</param>
        /// <param name="parameters">Zero or more SQL input parameters. Can be null.</param>
        /// <returns>The returned SQL rows as <see cref="DataTable"/> object is successful. If no records are found a null is returned.</returns>
        public static DataTable ExecuteQuery(SqlServerConnectionInfo connectionInfo, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");

            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return ExecuteQuery(connection, tsql, parameters);
            }
        }

        /// <summary>
        /// This function can be used to execute any SQL query against a SQL Server. The results will be returned in a DataTable object
        /// if there are records read. If no records are found this function will return a null. This function will throw an exception
        /// on all other errors.
        /// </summary>
        /// <param name="connection">Established SqlConnection connection to SQL Server.</param>
        /// <param name="tsql">Transact SQL (T-SQL) statement to execute. The T-SQL statement can be a multi-statement batch.</param>
        /// <param name="parameters">Zero or more SQL input parameters. Can be null.</param>
        /// <returns>The returned SQL rows as <see cref="DataTable"/> object is successful. If no records are found a null is returned.</returns>
        public static DataTable ExecuteQuery(SqlConnection connection, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");

            using (SqlCommand command = new SqlCommand(tsql, connection))
            {
                command.CommandTimeout = DefaultCommandTimout;
                command.Parameters.AddRange(parameters);

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // An empty result set is returned as null rather than as an empty table.
                    // Callers such as TableExists and the Exists checks rely on null to mean "not
                    // found".
                    if (!reader.HasRows)
                    {
                        return null;
                    }

                    DataTable table = new DataTable();
                    int columnCount;
                    List<int> ordinals = new List<int>();

                    // Account for multiple columns with the same name.

                    for (columnCount = 0; columnCount < reader.FieldCount; columnCount++)
                    {
                        // Column names and types come from the first result set only. The rows of
                        // any later result sets in a batch are not read.
                        DataColumn column = new DataColumn(reader.GetName(columnCount), reader.GetFieldType(columnCount));

                        // A repeated column name is skipped. Only the first column with that name
                        // gets a DataColumn, and only its field is copied into each row.
                        if (!table.Columns.Contains(column.ColumnName))
                        {
                            table.Columns.Add(column);
                            ordinals.Add(columnCount);
                        }
                    }

                    // Enumerating the reader yields one DbDataRecord for each row of the current
                    // result set.
                    foreach (DbDataRecord record in reader)
                    {
                        // The array is sized to the table's column count and holds the fields
                        // that got a column. Rows.Add matches the values to columns by position.
                        object[] values = new object[ordinals.Count];
                        for (int i = 0; i < ordinals.Count; i++)
                        {
                            values[i] = record.GetValue(ordinals[i]);
                        }
                        table.Rows.Add(values);
                    }

                    return table;
                }
            }
        }

        /// <summary>
        /// This function can be used to execute any SQL query against a SQL Server. The results will be returned in a DataTable object
        /// if there are records read. If no records are found this function will return a null. This function will throw an exception
        /// on all other errors.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <param name="commandTimeout">Command timeout in seconds</param>
        /// <param name="tsql">Transact SQL (T-SQL) statement to execute. The T-SQL statement can be a multi-statement batch.</param>
        /// <param name="parameters">Zero or more SQL input parameters. Can be null.</param>
        /// <returns>The returned SQL rows as <see cref="DataTable"/> object is successful. If no records are found a null is returned.</returns>
        public static DataTable ExecuteQuery(SqlServerConnectionInfo connectionInfo, int commandTimeout, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");
            ArgumentHelper.AssertNotOutOfRange(commandTimeout, 0, Int32.MaxValue, "commandTimeout");

            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return ExecuteQuery(connection, commandTimeout, tsql, parameters);
            }
        }

        /// <summary>
        /// This function can be used to execute any SQL query against a SQL Server. The results will be returned in a DataTable object
        /// if there are records read. If no records are found this function will return a null. This function will throw an exception
        /// on all other errors.
        /// </summary>
        /// <param name="connection">Established SqlConnection connection to SQL Server.</param>
        /// <param name="commandTimeout">Command timeout in seconds</param>
        /// <param name="tsql">Transact SQL (T-SQL) statement to execute. The T-SQL statement can be a multi-statement batch.</param>
        /// <param name="parameters">Zero or more SQL input parameters. Can be null.</param>
        /// <returns>The returned SQL rows as <see cref="DataTable"/> object is successful. If no records are found a null is returned.</returns>
        public static DataTable ExecuteQuery(SqlConnection connection, int commandTimeout, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");
            ArgumentHelper.AssertNotOutOfRange(commandTimeout, 0, Int32.MaxValue, "commandTimeout");

            using (SqlCommand command = new SqlCommand(tsql, connection))
            {
                command.CommandTimeout = commandTimeout;
                command.Parameters.AddRange(parameters);

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // An empty result set is returned as null here as well.
                    if (!reader.HasRows)
                    {
                        return null;
                    }

                    DataTable table = new DataTable();
                    int columnCount;
                    List<int> ordinals = new List<int>();

                    // Account for multiple columns with the same name.

                    for (columnCount = 0; columnCount < reader.FieldCount; columnCount++)
                    {
                        DataColumn column = new DataColumn(reader.GetName(columnCount), reader.GetFieldType(columnCount));

                        // A repeated column name keeps only the first column, as in the overload
                        // above.
                        if (!table.Columns.Contains(column.ColumnName))
                        {
                            table.Columns.Add(column);
                            ordinals.Add(columnCount);
                        }
                    }

                    foreach (DbDataRecord record in reader)
                    {
                        object[] values = new object[ordinals.Count];
                        for (int i = 0; i < ordinals.Count; i++)
                        {
                            values[i] = record.GetValue(ordinals[i]);
                        }
                        table.Rows.Add(values);
                    }

                    return table;
                }
            }
        }

        /// <summary>
        /// This function can be used to execute any SQL query against a SQL Server. The results will be returned in a SqlDataReader object
        /// if there are records read. This function will throw an exception on all other errors. It is up to the caller to close the
        /// SqlConnection once the reader is closed.
        /// </summary>
        /// <param name="connection">Established SqlConnection connection to SQL Server.</param>
        /// <param name="tsql">Transact SQL (T-SQL) statement to execute. The T-SQL statement can be a multi-statement batch.</param>
        /// <param name="parameters">Zero or more SQL input parameters. Can be null.</param>
        /// <returns>The returned SQL rows as <see cref="SqlDataReader"/> object.</returns>
        public static SqlDataReader ExecuteQueryR(SqlConnection connection, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");

            using (SqlCommand command = new SqlCommand(tsql, connection))
            {
                command.CommandTimeout = DefaultCommandTimout;
                command.Parameters.AddRange(parameters);
                SqlDataReader reader = command.ExecuteReader();
                // The parameters are cleared so the caller can reuse the same SqlParameter objects
                // on another command while this reader is still open. The reader keeps the
                // connection, which the caller must close after the reader.
                command.Parameters.Clear(); // reader is already using the connection.
                return reader;
            }
        }

        /// <summary>
        /// This function can be used to execute any SQL query against a SQL Server. The results will be returned in a SqlDataReader object
        /// if there are records read. This function will throw an exception on all other errors. It is up to the caller to close the
        /// SqlConnection once the reader is closed.
        /// </summary>
        /// <param name="connection">Established SqlConnection connection to SQL Server.</param>
        /// <param name="commandTimeout">Command timeout in seconds</param>
        /// <param name="tsql">Transact SQL (T-SQL) statement to execute. The T-SQL statement can be a multi-statement batch.</param>
        /// <param name="parameters">Zero or more SQL input parameters. Can be null.</param>
        /// <returns>The returned SQL rows as <see cref="SqlDataReader"/> object.</returns>
        public static SqlDataReader ExecuteQueryR(SqlConnection connection, int commandTimeout, string tsql, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(tsql, "tsql");
            ArgumentHelper.AssertNotOutOfRange(commandTimeout, 0, Int32.MaxValue, "commandTimeout");

            using (SqlCommand command = new SqlCommand(tsql, connection))
            {
                command.CommandTimeout = commandTimeout;
                command.Parameters.AddRange(parameters);
                SqlDataReader reader = command.ExecuteReader();
                command.Parameters.Clear(); // reader is already using the connection.
                return reader;
            }
        }
        #endregion

        #region ExecuteStoredProcedureQuery
        /// <summary>
        /// Execute single query stored procedure on a SQL Server database. Can be used on SQL server versions 2000 and later.
        /// On SQL Server 7.0 you must access the connection objects directly.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information</param>
        /// <param name="procName">SQL Server stored procedure name</param>
        /// <returns>The returned SQL  rows as <see cref="DataTable"/> object if the stored procedure returns rows. If no
        /// rows are returned a null will be returned.</returns>
        public static DataTable ExecuteStoredProcedureQuery(SqlServerConnectionInfo connectionInfo, string procName)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return ExecuteStoredProcedureQuery(connection, procName);
            }
        }

        /// <summary>
        /// Execute single query stored procedure on a SQL Server database. Can be used on SQL server versions 2000 and later.
        /// On SQL Server 7.0 you must access the connection objects directly.
        /// </summary>
        /// <param name="connection">Established SQL Connection</param>
        /// <param name="procName">SQL Server stored procedure name</param>
        /// <returns>The returned SQL  rows as <see cref="DataTable"/> object if the stored procedure returns rows. If no
        /// rows are returned a null will be returned.</returns>
        public static DataTable ExecuteStoredProcedureQuery(SqlConnection connection, string procName)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            return ExecuteStoredProcedureQuery(connection, procName, (SqlParameter[])null);
        }

        /// <summary>
        /// Execute stored procedure on a SQL Server database that returns a single results set.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information</param>
        /// <param name="procName">SQL Server stored procedure name</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>The returned SQL  rows as single <see cref="DataTable"/> object</returns>
        public static DataTable ExecuteStoredProcedureQuery(SqlServerConnectionInfo connectionInfo, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return ExecuteStoredProcedureQuery(connection, procName, parameters);
            }
        }

        /// <summary>
        /// Execute stored procedure on an established SQL connection.
        /// </summary>
        /// <param name="connection">Established connection to SQL Server.</param>
        /// <param name="procName">SQL Server stored procedure name</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>The returned SQL rows as a single <see cref="DataTable"/> object.</returns>
        public static DataTable ExecuteStoredProcedureQuery(SqlConnection connection, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            return ExecuteStoredProcedureQuery(connection, null, procName, parameters);
        }

        /// <summary>
        /// Execute stored procedure on an established SQL connection in the context of an active transaction.
        /// </summary>
        /// <param name="connection">Established connection to SQL Server.</param>
        /// <param name="transaction">Transaction to use - may be null</param>
        /// <param name="procName">SQL Server stored procedure name</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>The returned SQL rows as a single <see cref="DataTable"/> object.</returns>
        public static DataTable ExecuteStoredProcedureQuery(SqlConnection connection, SqlTransaction transaction, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            using (SqlCommand command = new SqlCommand())
            {
                command.Connection = connection;
                command.CommandTimeout = DefaultCommandTimout;
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = procName;
                command.Transaction = transaction;
                // The timeout is assigned twice, once through the property and once from the
                // field. Both hold the same value, so a command always uses the current default
                // timeout.
                command.CommandTimeout = defaultCommandTimout;

                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters);
                }

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.HasRows)
                    {
                        // Clearing detaches the caller's SqlParameter objects from this command.
                        // Without this, a SqlParameter cannot be added to another command, because
                        // a parameter may belong to only one collection.
                        command.Parameters.Clear();
                        return null;
                    }

                    DataTable table = new DataTable();
                    int columnCount;
                    List<int> ordinals = new List<int>();

                    // Account for multiple columns with the same name.

                    for (columnCount = 0; columnCount < reader.FieldCount; columnCount++)
                    {
                        DataColumn column = new DataColumn(reader.GetName(columnCount), reader.GetFieldType(columnCount));

                        if (!table.Columns.Contains(column.ColumnName))
                        {
                            table.Columns.Add(column);
                            ordinals.Add(columnCount);
                        }
                    }

                    foreach (DbDataRecord record in reader)
                    {
                        object[] values = new object[ordinals.Count];
                        for (int i = 0; i < ordinals.Count; i++)
                        {
                            values[i] = record.GetValue(ordinals[i]);
                        }
                        table.Rows.Add(values);
                    }

                    // As above, the parameters are released before the table is returned, so the
                    // caller can reuse them.
                    command.Parameters.Clear();
                    return table;
                }
            }
        }

        /// <summary>
        /// Execute single query stored procedure on a SQL Server database. Can be used on SQL server versions 2000 and later.
        /// On SQL Server 7.0 you must access the connection objects directly.
        /// </summary>
        /// <param name="connection">Established SQL Connection</param>
        /// <param name="procName">SQL Server stored procedure name</param>
        /// <returns>The returned SQL  rows as <see cref="SqlDataReader"/> object if the stored procedure returns rows. If no
        /// rows are returned a null will be returned.</returns>
        public static SqlDataReader ExecuteStoredProcedureQueryR(SqlConnection connection, string procName)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            return ExecuteStoredProcedureQueryR(connection, procName, (SqlParameter[])null);
        }

        /// <summary>
        /// Execute stored procedure on a SQL Server database that returns a single results set.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information</param>
        /// <param name="procName">SQL Server stored procedure name</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>The returned SQL  rows as single <see cref="SqlDataReader"/> object</returns>
        public static SqlDataReader ExecuteStoredProcedureQueryR(SqlServerConnectionInfo connectionInfo, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            // The connection stays open for the returned reader and is closed when the reader is
            // closed.
            SqlConnection connection = OpenConnection(connectionInfo);
            try
            {
                using (SqlCommand command = new SqlCommand(procName, connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandTimeout = DefaultCommandTimout;
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters);
                    }

                    SqlDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
                    command.Parameters.Clear();
                    return reader;
                }
            }
            catch (Exception)
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Execute stored procedure on an established SQL connection.
        /// </summary>
        /// <param name="connection">Established connection to SQL Server.</param>
        /// <param name="procName">SQL Server stored procedure name</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>The returned SQL rows as a single <see cref="SqlDataReader"/> object.</returns>
        public static SqlDataReader ExecuteStoredProcedureQueryR(SqlConnection connection, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            return ExecuteStoredProcedureQueryR(connection, null, procName, parameters);
        }

        /// <summary>
        /// Execute stored procedure on an established SQL connection in the context of an active transaction.
        /// </summary>
        /// <param name="connection">Established connection to SQL Server.</param>
        /// <param name="transaction">Transaction to use - may be null</param>
        /// <param name="procName">SQL Server stored procedure name</param>
        /// <param name="parameters">Optional series of SQL parameters</param>
        /// <returns>The returned SQL rows as a single <see cref="SqlDataReader"/> object.</returns>
        public static SqlDataReader ExecuteStoredProcedureQueryR(SqlConnection connection, SqlTransaction transaction, string procName, params SqlParameter[] parameters)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(procName, "procName");

            using (SqlCommand command = new SqlCommand())
            {
                command.Connection = connection;
                command.CommandTimeout = DefaultCommandTimout;
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = procName;
                command.Transaction = transaction;
                command.CommandTimeout = defaultCommandTimout;

                if (parameters != null)
                {
                    command.Parameters.AddRange(parameters);
                }

                // The reader stays open after the command is disposed. The connection must stay
                // open until the reader has been read and closed.
                SqlDataReader reader = command.ExecuteReader();
                command.Parameters.Clear();
                return reader;
            }
        }
        #endregion

        #region SQL Parameter Helpers

        /// <summary>
        /// Create a new SQL parameter
        /// </summary>
        /// <param name="name">Parameter variable name</param>
        /// <param name="dbType">Database type for the parameter variable</param>
        /// <param name="value">Value to be assigned to the parameter variable</param>
        public static SqlParameter NewParameter(string name, SqlDbType dbType, object value)
        {
            return new SqlParameter(name, dbType) { Value = value };
        }

        /// <summary>
        /// Create a new SQL parameter
        /// </summary>
        /// <param name="name">Parameter variable name</param>
        /// <param name="dbType">Database type for the parameter variable</param>
        /// <param name="value">Value to be assigned to the parameter variable</param>
        /// <param name="direction">Parameter direction</param>
        public static SqlParameter NewParameter(string name, SqlDbType dbType, object value, ParameterDirection direction)
        {
            return new SqlParameter(name, dbType)
            {
                Direction = direction,
                Value = value
            };
        }

        /// <summary>
        /// Create a new SQL parameter
        /// </summary>
        /// <param name="name">Parameter variable name</param>
        /// <param name="dbType">Database type for the parameter variable</param>
        /// <param name="size">Size of the variable</param>
        /// <param name="value">Value to be assigned to the parameter variable</param>
        public static SqlParameter NewParameter(string name, SqlDbType dbType, int size, object value)
        {
            return new SqlParameter(name, dbType, size) { Value = value };
        }

        /// <summary>
        /// Create a new SQL parameter
        /// </summary>
        /// <param name="name">Parameter variable name</param>
        /// <param name="dbType">Database type for the parameter variable</param>
        /// <param name="size">Size of the variable</param>
        /// <param name="value">Value to be assigned to the parameter variable</param>
        /// <param name="direction">Parameter direction</param>
        public static SqlParameter NewParameter(string name, SqlDbType dbType, int size, object value, ParameterDirection direction)
        {
            return new SqlParameter(name, dbType, size)
            {
                Direction = direction,
                Value = value
            };
        }
        #endregion
        #region SQLDataTable Helpers

        /// <summary>
        /// Retrieves typed value of a column at the specified ordinal in the DataRow.
        /// </summary>
        /// <param name="ordinal">Column ordinal</param>
        /// <param name="row">DataRow instance</param>
        /// <returns>The column value is returned as type T.</returns>
        public static T GetColumnValue<T>(int ordinal, DataRow row)
        {
            ArgumentHelper.AssertNotNull(row, "row");
            // An ordinal outside 0 to Count-1 gives default(T) instead of throwing.
            if ((row.Table.Columns.Count > ordinal) && (ordinal >= 0))
            {
                if (!row.IsNull(ordinal))
                {
                    // This is a direct unbox cast, with no conversion. T must match the stored
                    // type exactly. For example, asking for a long when the column holds an int
                    // throws InvalidCastException.
                    return (T)row[ordinal];
                }
            }

            return default(T);
        }

        /// <summary>
        /// Retrieves typed value of a column at the specified ordinal in the data record.
        /// </summary>
        /// <param name="ordinal">Column ordinal</param>
        /// <param name="row">IdataRecord instance</param>
        /// <returns>The column value is returned as type T.</returns>
        public static T GetColumnValue<T>(int ordinal, IDataRecord row)
        {
            ArgumentHelper.AssertNotNull(row, "row");

            try
            {
                // An ordinal outside the range gives default(T) through the catch below, and
                // DBNull also gives default(T). A type mismatch still throws.
                return row.IsDBNull(ordinal) ? default(T) : (T)row.GetValue(ordinal);
            }
            catch (IndexOutOfRangeException)
            {
                return default(T);
            }
        }

        /// <summary>
        /// Retrieves typed value of a column at the specified ordinal in the SqlDataReader.
        /// </summary>
        /// <param name="ordinal">Column ordinal</param>
        /// <param name="reader">SqlDataReader instance</param>
        /// <returns>The column value is returned as type T.</returns>
        public static T GetColumnValue<T>(int ordinal, SqlDataReader reader)
        {
            ArgumentHelper.AssertNotNull(reader, "reader");

            try
            {
                return reader.IsDBNull(ordinal) ? default(T) : (T)reader.GetValue(ordinal);
            }
            catch (IndexOutOfRangeException)
            {
                return default(T);
            }
        }


        /// <summary>
        /// Retrieves typed value of a column with the specified name in the DataRow.
        /// </summary>
        /// <param name="columnName">Name of column</param>
        /// <param name="row">DataRow instance</param>
        /// <returns>The column value is returned as type T.</returns>
        public static T GetColumnValue<T>(string columnName, DataRow row)
        {
            ArgumentHelper.AssertNotNullOrEmpty(columnName, "columnName");
            ArgumentHelper.AssertNotNull(row, "row");

            // A missing column and a null value both give default(T).
            if (row.Table.Columns.Contains(columnName))
            {
                if (!row.IsNull(columnName))
                {
                    return (T)row[columnName];
                }
            }
            return default(T);
        }


        /// <summary>
        /// Retrieves typed value of a column with the specified name in the data record.
        /// </summary>
        /// <param name="columnName">Name of the column</param>
        /// <param name="reader">IDataRecord instance</param>
        /// <returns>The column value is returned as type T or default(T) if the column isn't found.</returns>
        public static T GetColumnValue<T>(string columnName, IDataRecord reader)
        {
            return GetColumnValue(columnName, reader, default(T));
        }

        /// <summary>
        /// Retrieves typed value of a column with the specified name in the data record.
        /// </summary>
        /// <param name="columnName">Name of the column</param>
        /// <param name="reader">IDataRecord instance</param>
        /// <param name="defaultValue">Value to return if the column value is null</param>
        /// <returns>The column value is returned as type T, defaultValue if the value is null, or default(T) if the column isn't found.</returns>
        public static T GetColumnValue<T>(string columnName, IDataRecord reader, T defaultValue)
        {
            ArgumentHelper.AssertNotNullOrEmpty(columnName, "columnName");
            ArgumentHelper.AssertNotNull(reader, "reader");

            try
            {
                int ordinal = reader.GetOrdinal(columnName);
                // DBNull gives the caller's defaultValue. A missing column throws
                // IndexOutOfRangeException from GetOrdinal, which is caught and gives default(T)
                // instead. So the two cases can return different values.
                return reader.IsDBNull(ordinal) ? defaultValue : (T)reader.GetValue(ordinal);
            }
            catch (IndexOutOfRangeException)
            {
                return default(T);
            }
        }

        /// <summary>
        /// Retrieves the column index by column name
        /// </summary>
        /// <param name="reader">IDataRecord instance</param>
        /// <param name="name">Name of the column</param>
        /// <returns>The column index or -1 if the column isn't found.</returns>
        public static int GetColumnIndex(IDataRecord reader, string name)
        {
            ArgumentHelper.AssertNotNull(reader, "reader");
            ArgumentHelper.AssertNotNullOrEmpty(name, "name");

            for (int i = 0; i < reader.FieldCount; i++)
            {
                // This is an exact, case-sensitive ordinal comparison. Unlike GetOrdinal, it does
                // not fall back to a case-insensitive match.
                if (name == reader.GetName(i))
                {
                    return i;
                }
            }

            // -1 means no field has exactly this name.
            return -1;
        }
        #endregion

        #region ConnectivityCheck and Compatibility

        /// <summary>  
        /// Attempt to determine if a SQL Server instance is available.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information</param>
        /// <returns>True or false depending on the success or failure of the query.</returns>
        public static bool Ping(SqlServerConnectionInfo connectionInfo)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");

            Exception exception;
            return Ping(connectionInfo, out exception);
        }

        /// <summary>  
        /// Attempt to determine if a SQL Server instance is available.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information</param>
        /// <param name="e">Ping exception</param>
        /// <returns>True or false depending on the success or failure of the query.</returns>
        public static bool Ping(SqlServerConnectionInfo connectionInfo, out Exception e)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");

            try
            {
                // Opening and then disposing the connection is the whole test. No query is sent to
                // the server.
                using (OpenConnection(connectionInfo))
                {
                    e = null;
                    return true;
                }
            }
            catch (Exception x)
            {
                e = x;
                return false;
            }
        }

        /// <summary>
        /// Determines if a version of SQL Server is supported by Melretro.
        /// </summary>
        /// <param name="version">The SQL Server version.</param>
        /// <param name="message">The cause when SQL Server is not supported, or an empty string when it is supported.</param>
        /// <returns>True if this version of SQL Server is supported. False if it is not supported.</returns>
        public static bool IsSqlServerSupported(SqlServerVersion version, out string message)
        {
            ArgumentHelper.AssertNotNull(version, "version");

            // anything older than SQL 7 is not supported.
            if (version < SqlServerVersion.SQL7)
            {
                message = string.Format("{0} is not supported.", version);
                return false;
            }

            const string NTPersconality = @"Windows NT (\d+)\.(\d+) \(Build (\d+)";

            // When the platform text is empty, the OS check is skipped and the version counts as
            // supported.
            if (version.Platform != string.Empty)
            {
                // Walks every "Windows NT x.y (Build n" occurrence in the platform text. Any
                // single match that meets the rule below is enough to reject the server.
                for (Match reMatch = Regex.Match(version.Platform, NTPersconality); reMatch.Success; reMatch = reMatch.NextMatch())
                {
                    GroupCollection groups = reMatch.Groups;
                    // Builds major.minor.build from the three captured groups. For example,
                    // "Windows NT 5.2 (Build 3790" gives 5.2.3790, which is greater than 5.1.2600,
                    // so the SQL 2000 service pack rule applies.
                    Version osVersion = new Version(string.Format("{0}.{1}.{2}", groups[1].Value, groups[2].Value, groups[3].Value));

                    // refuse to support SQL 2000 versions < Service Pack 3 on win 2003 or higher
                    // due to a incompatibility with snapshot isolation mode and using XML functions.  For the
                    // backup history report to work on these servers, the user must have SP3 or higher installed.

                    if (osVersion > new Version(5, 1, 2600) && version >= SqlServerVersion.SQL2000 &&
                        version < SqlServerVersion.SQL2000SP3)
                    {
                        message = string.Format("For Windows Server 2003 and later, {0} must be upgraded to at least {1} or greater.", version, SqlServerVersion.SQL2000SP3.ServiceLevel);
                        return false;
                    }
                }
            }

            // On success message is set to empty rather than null, because callers are documented
            // to receive an empty string in that case.
            message = string.Empty;
            return true;
        }

        /// <summary>
        /// Determines if a version of SQL Server is supported by Melretro by querying the version of SQL server
        /// associated with the given connection.
        /// </summary>
        /// <param name="connection">A valid connection to SQL Server.</param>
        /// <param name="message">The cause when SQL Server is not supported.</param>
        /// <returns>True if this version of SQL Server is supported. False if it is not supported or the version could not
        /// be determined for some reason. The message will contain the cause among other things.</returns>
        public static bool IsSqlServerSupported(SqlConnection connection, out string message)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");

            SqlServerVersion version;
            // A version that cannot be read is reported as unsupported, with a message, rather
            // than thrown.
            if (SqlServerVersion.TryRead(connection, out version))
            {
                return IsSqlServerSupported(version, out message);
            }
            message = "Cannot determine SQL Server version.";
            return false;
        }
        #endregion

        #region Server instance management

        /// <summary>
        /// Returns an array of <see cref="SqlServerInstanceInfo">SqlServerInstanceInfo</see> structures, containing
        /// information about all local instances of SQL Server.
        /// </summary>
        /// <remarks>
        /// This method reads the installed instances from the local registry.
        /// </remarks>
        public static SqlServerInstanceInfo[] GetLocalServerInstances()
        {
            // The keys are compared without regard to case. An instance found under both the
            // native and the Wow6432Node keys is added only once, and the result comes back sorted
            // by name.
            SortedList<String, SqlServerInstanceInfo> list = new SortedList<String, SqlServerInstanceInfo>(StringComparer.CurrentCultureIgnoreCase);
            // The default instance is stored in the registry as MSSQLSERVER. It is mapped to an
            // empty instance name, so the host name alone addresses it.
            Converter<String, String> fixDefault = delegate(String input)
            {
                if (input.Equals("MSSQLSERVER", StringComparison.CurrentCultureIgnoreCase))
                {
                    return String.Empty;
                }
                else
                {
                    return input;
                }
            };

            // look in HKLM\SOFTWARE\Microsoft\Microsoft SQL Server
            try
            {
                using (RegistryKey key1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
                {
                    if (key1 != null)
                    {
                        // InstalledInstances is a multi-string value, read as string[].
                        String[] items1 = (String[])key1.GetValue("InstalledInstances");

                        if (items1 != null)
                        {

                            foreach (String instance in ListHelper.Map<String, String>(items1, fixDefault))
                            {
                                if (!list.ContainsKey(instance))
                                {
                                    list.Add(instance, new SqlServerInstanceInfo(Environment.MachineName, instance, false, SqlServerVersion.Unknown));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // look in HKLM\SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server
            try
            {
                using (RegistryKey key1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server"))
                {
                    if (key1 != null)
                    {
                        String[] items1 = (String[])key1.GetValue("InstalledInstances");
                        if (items1 != null)
                        {

                            foreach (String instance in ListHelper.Map<String, String>(items1, fixDefault))
                            {
                                if (!list.ContainsKey(instance))
                                {
                                    list.Add(instance, new SqlServerInstanceInfo(Environment.MachineName, instance, false, SqlServerVersion.Unknown));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }           

            // look in HKLM\SOFTWARE\Microsoft\MSSQLServer (SQL7 only)
            try
            {
                // if we did not locate any instance, possible cause is SQL 7.0
                if (list.Count == 0)
                {
                    using (RegistryKey key1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\MSSQLServer\Setup"))
                    {
                        // When the Setup key is missing, key1 is null. The call then throws, and
                        // the exception is absorbed by the surrounding catch.
                        String items1 = key1.GetValue("SQLPath") as String;
                        if ((items1 != null) && (items1.Length > 0))
                        {
                            if (!list.ContainsKey("MSSQLSERVER"))
                            {
                                // The list key is MSSQLSERVER, but the instance name stored is
                                // empty, which denotes the default instance.
                                list.Add("MSSQLSERVER", new SqlServerInstanceInfo(Environment.MachineName, String.Empty, false, SqlServerVersion.Unknown));
                            }
                        }
                    }
                }
            }
            catch (Exception) { }            

            //look in "HKLM\SOFTWARE\Wow6432Node\Microsoft\MSSQLServer"(for 64-bit envs)
            try
            {
                // if we did not locate any instance, possible cause is SQL 7.0
                if (list.Count == 0)
                {
                    using (RegistryKey key1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\MSSQLServer\Setup"))
                    {
                        String items1 = key1.GetValue("SQLPath") as String;
                        if ((items1 != null) && (items1.Length > 0))
                        {
                            if (!list.ContainsKey("MSSQLSERVER"))
                            {
                                list.Add("MSSQLSERVER", new SqlServerInstanceInfo(Environment.MachineName, String.Empty, false, SqlServerVersion.Unknown));
                            }
                        }
                    }
                }
            }
            catch (Exception) { }                       

            // copy from list to array
            SqlServerInstanceInfo[] result = new SqlServerInstanceInfo[list.Count];
            // SortedList.Values keeps the key order, so the array comes out sorted by instance
            // name.
            for (int i = 0; i < list.Count; i++)
            {
                result[i] = list.Values[i];
            }
            return result;

        }

        /// <summary>
        /// Returns an array of SqlServerInstanceInfo structures, containing information about all SQL Server 
        /// instances. Uses the SqlDataSourceEnumerator.Instance interface.
        /// </summary>
        public static SqlServerInstanceInfo[] GetServerInstances()
        {
            List<SqlServerInstanceInfo> list = new List<SqlServerInstanceInfo>();

            // GetDataSources broadcasts on the network. Its columns are, in order, ServerName,
            // InstanceName, IsClustered and Version.
            DataTable csTable = SqlDataSourceEnumerator.Instance.GetDataSources();
            foreach (DataRow row in csTable.Rows)
            {
                SqlServerVersion version;
                // A DBNull version gives Unknown. A non-null value must parse as System.Version,
                // or the Version constructor throws.
                if (row[3] is DBNull)
                {
                    version = SqlServerVersion.Unknown;
                }
                else
                {
                    version = SqlServerVersion.FromVersion(new Version((String)row[3]));
                }

                // The clustered flag comes from the text "Yes", compared without regard to case.
                // Any other text means not clustered.
                Boolean clustered = row[2].ToString().Equals("Yes", StringComparison.CurrentCultureIgnoreCase);

                list.Add(new SqlServerInstanceInfo(row[0].ToString(), row[1].ToString(), clustered, version));
            }

            return list.ToArray();
        }

        /// <summary>
        /// Returns an array of SqlServerInstanceInfo structures, containing information about all SQL Server 
        /// instances for a given host or machine. Uses the SqlDataSourceEnumerator.Instance interface.
        /// </summary>
        /// <param name="hostname">Name of the machine running SQL Server.</param>
        public static SqlServerInstanceInfo[] GetServerInstances(String hostname)
        {
            ArgumentHelper.AssertNotNull(hostname, "hostname");

            List<SqlServerInstanceInfo> list = new List<SqlServerInstanceInfo>();

            DataTable csTable = SqlDataSourceEnumerator.Instance.GetDataSources();
            // The host name is upper-cased before filtering. A quote in hostname is not escaped,
            // so it ends the filter literal.
            foreach (DataRow row in csTable.Select(String.Format("ServerName = '{0}'", hostname.ToUpper())))
            {
                SqlServerVersion version;
                if (row[3] is DBNull)
                {
                    version = SqlServerVersion.Unknown;
                }
                else
                {
                    version = SqlServerVersion.FromVersion(new Version((String)row[3]));
                }

                Boolean clustered = row[2].ToString().Equals("Yes", StringComparison.CurrentCultureIgnoreCase);

                list.Add(new SqlServerInstanceInfo(row[0].ToString(), row[1].ToString(), clustered, version));
            }

            return list.ToArray();
        }

        /// <summary>
        /// Returns an array of <see cref="SqlServerInstanceInfo">SqlServerInstanceInfo</see> structures, containing
        /// information about all instances of SQL Server running on the specified host.
        /// </summary>
        /// <param name="hostname">Either the NetBios name, FQN or dotted quad of the host.</param>
        /// <remarks>
        /// This method reads the remote registry through WMI.
        /// </remarks>
        public static SqlServerInstanceInfo[] GetServerInstancesWmi(string hostname)
        {
            WmiHelper wmiHelper = new WmiHelper();
            // Asks for the 64-bit registry view. Both the native key and the Wow6432Node key are
            // still read explicitly below.
            wmiHelper.Use64BitRegistry = true;

            // Unlike the local scan, duplicates here are detected with a case-sensitive Contains,
            // and the order in which entries were found is kept.
            List<String> list = new List<String>();

            // look in HKLM\SOFTWARE\Microsoft\Microsoft SQL Server
            try
            {
                string[] items1 = wmiHelper.GetRegistryMultiStringValue(hostname, RegistryHive.LocalMachine,
                    @"SOFTWARE\Microsoft\Microsoft SQL Server", "InstalledInstances");
                if (items1 != null)
                {
                    foreach (string inst in items1)
                    {
                        if (!list.Contains(inst))
                        {
                            list.Add(inst);
                        }
                    }
                }                
            }
            catch (Exception e) { Console.WriteLine(e); }
            

            //look in HKLM\SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server (for 64bit envs)
            try
            {
                string[] items1 = wmiHelper.GetRegistryMultiStringValue(hostname, RegistryHive.LocalMachine,
                        @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server", "InstalledInstances");
                if (items1 != null)
                {
                    foreach (string inst in items1)
                    {
                        if (!list.Contains(inst))
                        {
                            list.Add(inst);
                        }
                    }
                }
            }
            catch (Exception) { }      

            // look in HKLM\SOFTWARE\Microsoft\MSSQLServer (SQL7 only)
            try
            {
                // if we did not locate any instance, possible cause is SQL 7.0
                if (list.Count == 0)
                {
                    string items1 = wmiHelper.GetRegistryStringValue(hostname, RegistryHive.LocalMachine,
                        @"SOFTWARE\Microsoft\MSSQLServer\Setup", "SQLPath");
                    if ((items1 != null) && (items1.Length > 0))
                    {
                        if (!list.Contains("MSSQLSERVER"))
                        {
                            list.Add("MSSQLSERVER");
                        }
                    }
                }                
            }
            catch (Exception) { }

            //look in "HKLM\SOFTWARE\Wow6432Node\Microsoft\MSSQLServer"(for 64-bit envs)

            try
            {
                if (list.Count == 0)
                {
                    string items1 = wmiHelper.GetRegistryStringValue(hostname, RegistryHive.LocalMachine,
                                @"SOFTWARE\Wow6432Node\Microsoft\MSSQLServer\Setup", "SQLPath");
                    if ((items1 != null) && (items1.Length > 0))
                    {
                        if (!list.Contains("MSSQLSERVER"))
                        {
                            list.Add("MSSQLSERVER");
                        }
                    }
                }
            }
            catch (Exception) { }


            List<SqlServerInstanceInfo> result = new List<SqlServerInstanceInfo>();
            result.AddRange(ListHelper.Map<string, SqlServerInstanceInfo>(list, delegate(string instance)
            {
                // MSSQLSERVER is matched without regard to case and mapped to an empty instance
                // name.
                if (String.Compare(instance, "MSSQLSERVER", true) != 0)
                {
                    return new SqlServerInstanceInfo(hostname, instance, false, SqlServerVersion.Unknown);
                }
                else
                {
                    return new SqlServerInstanceInfo(hostname, String.Empty, false, SqlServerVersion.Unknown);
                }
            }));
            return result.ToArray();
        }
        #endregion

        #region Server Names and T-SQL related

        /// <summary>
        /// Retrieves the host name portion from a sql server instance name in the form {HostName}\{InstanceName} or HostName.
        /// </summary>
        /// <param name="sqlServerName">The sql server name.</param>
        /// <returns>A string with the host name.</returns>
        public static string GetHostName(string sqlServerName)
        {
            ArgumentHelper.AssertNotNullOrEmpty(sqlServerName, "sqlServerName");

            // Only the first backslash splits the name. "h\a\b" gives host "h" and instance "a\b".
            int index = sqlServerName.IndexOf('\\');
            // The host part is trimmed only when a backslash is present. A name with no backslash
            // is returned unchanged.
            string hostName = (index > -1) ? sqlServerName.Substring(0, index).Trim() : sqlServerName;
            return hostName;
        }

        /// <summary>
        /// Retrieves the instance name portion from a sql server instance name in the form {HostName}\{InstanceName} or HostName.
        /// </summary>
        /// <param name="sqlServerName">The sql server name.</param>
        /// <returns>A string with the instance name or no instance name (in this case string.Empty).</returns>
        public static string GetInstanceName(string sqlServerName)
        {
            ArgumentHelper.AssertNotNullOrEmpty(sqlServerName, "sqlServerName");

            string instanceName = (sqlServerName.IndexOf('\\') > -1) ? sqlServerName.Substring(sqlServerName.IndexOf('\\') + 1).Trim() : string.Empty;

            // "h\" and "h\  " both give an empty instance name.
            return instanceName.Length > 0 ? instanceName : string.Empty;
        }

        /// <summary>
        /// Returns sql server name from open connection
        /// </summary>
        /// <param name="connection">The connection object.</param>
        /// <returns>A string with the host name and server name in the form hostname\instancename.</returns>
        public static string GetSqlServerName(SqlConnection connection)
        {
            if (!String.IsNullOrEmpty(connection.ServerVersion))
            {
                Version serverVersion = new Version(connection.ServerVersion);
                // For versions below 8 the DataSource text is returned as written in the
                // connection string, so it may be an IP address or an alias.
                if (serverVersion.Major < 8)
                {
                    return connection.DataSource; // Data Source prop returns SQL Server name on SQL Server 7.0
                }
                else
                {
                    // For SQL Server 2000 and later we retrieve the host and instance name so that if the connection was originally 
                    // made using an IP address it will be returned as a NetBIOS name.
                    return ExecuteScalar(connection, "SELECT SERVERPROPERTY('servername')", new SqlParameter[] { }) as string;
                }
            }
            // This is reached when ServerVersion is empty, and asks the server for its name.
            return ExecuteScalar(connection, "SELECT SERVERPROPERTY('servername')", new SqlParameter[] { }) as string;
        }

        /// <summary>
        /// Combines a host name and an instance name (optional) as a valid fully-qualified sql server instance name.
        /// </summary>
        /// <param name="hostName">The host name.</param>
        /// <param name="instanceName">The instance name (optional)</param>
        /// <returns>The sql server name in the form hostname\instancename or hostname.</returns>
        public static string GetSqlServerName(string hostName, string instanceName)
        {
            ArgumentHelper.AssertNotNullOrEmpty(hostName, "hostName");
            // A null or blank instance gives just the trimmed host, for example ("h ", " ") gives
            // "h".
            if (instanceName != null && instanceName.Trim().Length != 0)
            {
                return String.Format("{0}\\{1}", hostName.Trim(), instanceName.Trim());
            }

            return hostName.Trim();
        }

        /// <summary>
        /// Escape single quotes by substituting single quote with 2 consecutive single quotes.
        /// </summary>
        /// <param name="value">The value to be escaped.</param>
        /// <returns>A string with single quotes escaped.</returns>
        public static string EscapeQuotes(string value)
        {
            // Null maps to an empty string, so callers embedding the value in a quoted literal get
            // '' instead of an error.
            if (value == null)
            {
                return String.Empty;
            }

            StringBuilder builder = new StringBuilder(value);
            builder.Replace("'", "''");
            return builder.ToString();
        }

        /// <summary>
        /// Converts one string to a bracketed identifier and appends it to a StringBuilder.
        /// </summary>
        /// <param name="builder">Output for string.</param>
        /// <param name="s1">First string.</param>
        public static void AppendBracketed(StringBuilder builder, string s1)
        {
            builder.Append("[");
            // The closing bracket is doubled so it cannot end the identifier early. For example,
            // a]b becomes [a]]b]. A null s1 throws.
            builder.Append(s1.Replace("]", "]]"));
            builder.Append("]");
        }

        /// <summary>
        /// Converts two strings into a type.object bracketed identifier and appends it to a StringBuilder.
        /// </summary>
        /// <param name="builder">Output for string.</param>
        /// <param name="s1">First string.</param>
        /// <param name="s2">Second string.</param>
        public static void AppendBracketed(StringBuilder builder, string s1, string s2)
        {
            // The dot is always written, even when a part is empty. ("", "t") gives ".[t]".
            if (!string.IsNullOrEmpty(s1))
            {
                builder.Append("[");
                builder.Append(s1.Replace("]", "]]"));
                builder.Append("]");
            }
            builder.Append(".");
            if (!string.IsNullOrEmpty(s2))
            {
                builder.Append("[");
                builder.Append(s2.Replace("]", "]]"));
                builder.Append("]");
            }
        }

        /// <summary>
        /// Returns a new string that represents <paramref name="s"/> bracketed for use in a Transact-SQL query.
        /// </summary>
        /// <param name="s">The string to be bracketed.</param>
        /// <returns>A new bracketed string if <paramref name="s"/> is not null or empty, otherwise string.Empty.</returns>
        public static string Bracket(string s)
        {
            // A null or empty part becomes an empty string, so Bracket(null, "dbo", "t") gives
            // ".[dbo].[t]".
            if (String.IsNullOrEmpty(s))
            {
                return String.Empty;
            }
            return CreateBracketedString(s);
        }

        /// <summary>
        /// Builds a bracketed database.schema.table name.
        /// </summary>
        /// <param name="database">The database name.</param>
        /// <param name="schema">The schema name.</param>
        /// <param name="table">The table name.</param>
        /// <returns>MS SQL Server bracketed database.schema.table full qualified name.</returns>
        public static string Bracket(string database, string schema, string table)
        {
            // Empty parts are left blank between the dots rather than dropped, so "db..t" style
            // names still come out with three parts.
            return String.Format(@"{0}.{1}.{2}", Bracket(database), Bracket(schema), Bracket(table));
        }

        /// <summary>
        /// Builds a bracketed schema.table name.
        /// </summary>
        /// <param name="schema">The schema name.</param>
        /// <param name="table">The table name.</param>
        /// <returns>MS SQL Server bracketed schema.table full qualified name.</returns>
        public static string Bracket(string schema, string table)
        {
            StringBuilder builder = new StringBuilder();
            if (!string.IsNullOrEmpty(schema))
            {
                builder.Append("[");
                builder.Append(schema.Replace("]", "]]"));
                builder.Append("]");
            }
            // As with AppendBracketed, the separating dot is always present.
            builder.Append(".");
            if (!string.IsNullOrEmpty(table))
            {
                builder.Append("[");
                builder.Append(table.Replace("]", "]]"));
                builder.Append("]");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Constructs a bracketed string for a Transact SQL statement.
        /// </summary>
        public static string CreateBracketedString(string dbName)
        {
            StringBuilder builder = new StringBuilder("[");
            builder.Append(dbName.Replace("]", "]]"));
            builder.Append("]");
            return builder.ToString();
        }

        /// <summary>
        /// Prepend's a USE command on a T-SQL statement.
        /// </summary>
        /// <param name="databaseName">Database name.</param>
        /// <param name="sql">T-SQL statement.</param>
        /// <returns>T-SQL statement with a USE directive at the beginning.</returns>
        public static string PrependUse(string databaseName, string sql)
        {
            // With no database name, the statement is returned unchanged and runs in the
            // connection's current database.
            if (string.IsNullOrEmpty(databaseName))
            {
                return sql;
            }

            StringBuilder builder = new StringBuilder();
            // The name is bracketed and closing brackets are doubled. For example, a]b gives "USE
            // [a]]b]; ".
            builder.AppendFormat("USE [{0}]; ", databaseName.Replace("]", "]]"));
            builder.Append(sql);
            return builder.ToString();
        }

        /// <summary>
        /// Quick and dirty adhoc converter to normalize local instance names.
        /// </summary>
        /// <param name="name">SQL Server internet name.</param>
        /// <param name="resolveIPAddress">Resolves an IP address to NetBIOS name when true.</param>
        /// <returns>A string representing a normalized SQL Server instance name.</returns>
        public static string NormalizeSqlServerInstanceName(string name, bool resolveIPAddress)
        {
            if (name != null)
            {
                string hostName = GetHostName(name);
                string instanceName = GetInstanceName(name);

                // If the caller wants to resolve an IP address (i.e. resolveIPAddress == true) then,
                // and only then, will this method attempt to resolve an IP address to a NetBIOS name.

                IPAddress ipOutAddr;
                // A reverse DNS lookup is done only for an IP address, and only when the caller
                // asks for it.
                if (resolveIPAddress && IPAddress.TryParse(hostName, out ipOutAddr))
                {
                    try
                    {
                        IPHostEntry hostEntry = Dns.GetHostEntry(ipOutAddr);
                        hostName = hostEntry.HostName;

                        // strip off domain name if present
                        int index = hostName.IndexOf('.');
                        if (index > -1)
                        {
                            hostName = hostName.Remove(index);
                        }
                    }
                    catch (Exception)
                    {
                        // Best effort to resolve IP Address to NetBIOS name
                        // Swallow exceptions in this context.
                    }
                }

                // ".", "(local)" and "localhost" all mean this machine. The comparisons are made
                // on trimmed text, but the replacement happens only when the text matches exactly
                // after trimming.
                if (hostName.Trim().Equals("."))
                {
                    hostName = Environment.MachineName;
                }

                if (hostName.Trim().ToLower().Equals("(local)"))
                {
                    hostName = Environment.MachineName;
                }

                if (hostName.Trim().ToLower().Equals("localhost"))
                {
                    hostName = Environment.MachineName;
                }

                // The instance part is added back unchanged, after the host has been replaced.
                return instanceName.Length > 0 ? String.Format(@"{0}\{1}", hostName, instanceName) : hostName;
            }
            // A null name is returned as null.
            return name;
        }

        /// <summary>
        /// Quick and dirty adhoc converter to normalize local instance names.
        /// </summary>
        /// <param name="name">SQL Server internet name.</param>
        /// <param name="machineName">NetBios name of the machine to be used instead of the special value ( or localhost.</param>
        /// <returns>A string representing a normalized SQL Server instance name.</returns>
        public static string NormalizeSqlServerInstanceName(string name, string machineName)
        {
            // machineName replaces the local aliases, so it must be given. Null or empty fails the
            // check here.
            ArgumentHelper.AssertNotNullOrEmpty(machineName, "machineName");

            if (name != null)
            {
                string hostName = SqlServerHelper.GetHostName(name);
                string instanceName = SqlServerHelper.GetInstanceName(name);

                // An IP address is always resolved to a NetBIOS name.

                IPAddress ipOutAddr;
                // In this overload an IP host is always looked up, with no flag to turn it off.
                if (IPAddress.TryParse(hostName, out ipOutAddr))
                {
                    try
                    {
                        IPHostEntry hostEntry = Dns.GetHostEntry(ipOutAddr);
                        hostName = hostEntry.HostName;

                        // strip off domain name if present
                        int index = hostName.IndexOf('.');
                        if (index > -1)
                        {
                            hostName = hostName.Remove(index);
                        }
                    }
                    catch (Exception)
                    {
                        // Best effort to resolve IP Address to NetBIOS name
                        // Swallow exceptions in this context.
                    }
                }

                if (hostName.Trim().Equals("."))
                {
                    hostName = machineName;
                }

                if (hostName.Trim().ToLower().Equals("(local)"))
                {
                    hostName = machineName;
                }

                if (hostName.Trim().ToLower().Equals("localhost"))
                {
                    hostName = machineName;
                }

                return instanceName.Length > 0 ? String.Format(@"{0}\{1}", hostName, instanceName) : hostName;
            }
            return name;
        }
        #endregion

        #region SqlExceptions

        /// <summary>
        /// Determines if the sql exception is caused by invalid login credentials.
        /// </summary>
        /// <param name="number">The error number of the sql exception</param>
        /// <returns>True if the sql exception is caused by invalid login credentials</returns>
        public static bool IsAuthError(int number)
        {
            int[] authExceptions =
			{
				229, // SELECT permission denied.
				233, // No process is on the other from of the pipe
				3265, // Timeout error
				4019, // Not associated with a trusted SQL Server connection.
				4060, // Cannot open user database requested by the login.
				4064, // Cannot open XXX requested by the login.
				7413, // Could not open requested database
				7416, // Cannot connect to SQL Server instance {0}. The target principal name is incorrect. Cannot generate SSPI context.
				14076, // Login failed.
				15067, // You do not have permission to perform this operation. (alter table)
				15198, // Do not have permissions for user store XXX
				15201, // CREATE FUNCTION permission denied
				15202, // database principal
				15203, // CREATE DEFAULT permission denied
				15204, // CREATE PROCEDURE permission denied
				17832, // password is too short
				18450, // Login failed
				18451, // valid login but no access to database
				18452, // trusted login with no remote access
				18456, // Login failed for user 'XXX'.
				18457, // Login failed for user 'XXX'.
				18458, // Login failed for user 'XXX'.
				18459, // user isn't permitted to access the database
				18460, // user isn't permitted to access the database
				18461, // user isn't permitted to login
				21142 // xp_sqlmaint_alert fails if no access to the master database
			};

            // A linear search is fine here, because the list is short and fixed.
            return (Array.IndexOf(authExceptions, number) > -1);
        }

        /// <summary>
        /// Determines if the SqlException is caused by invalid login credentials
        /// </summary>
        /// <param name="sql">A SqlException</param>
        /// <returns>True if the sql exception is caused by invalid login credentials</returns>
        public static bool IsAuthException(SqlException sql)
        {
            ArgumentHelper.AssertNotNull(sql, "sql");
            return IsAuthError(sql.Number);
        }

        /// <summary>
        /// Determines if the SqlException is caused by query timeouts
        /// </summary>
        /// <param name="errorNumber">The error number of the sql exception</param>
        /// <returns>True if the sql exception is caused by login timeouts</returns>
        public static bool IsTimeoutError(int errorNumber)
        {
            int[] timeoutExceptions =
			{
				-1,
				2,
				53,
				10061
			};

            // Membership in this fixed list of numbers is the whole test.
            return (Array.IndexOf(timeoutExceptions, errorNumber) > -1);
        }

        /// <summary>
        /// Determines if the SqlException is caused by login timeouts
        /// </summary>
        /// <param name="sqlException">A SqlException</param>
        /// <returns>True if the sql exception is caused by login timeouts</returns>
        public static bool IsTimeoutException(SqlException sqlException)
        {
            ArgumentHelper.AssertNotNull(sqlException, "sqlException");
            return (IsTimeoutError(sqlException.Number));
        }

        /// <summary>
        /// Determins if a SqlException occurred due to a suspect database (926 or 963).
        /// </summary>
        /// <param name="sqlException">The exception.</param>
        /// <returns>True if the sql exception indicates that the database is suspect.</returns>
        public static bool IsSuspectDatabaseException(SqlException sqlException)
        {
            ArgumentHelper.AssertNotNull(sqlException, "sqlException");
            // Only the two numbers named in the summary count.
            return (sqlException.Number == 926 || sqlException.Number == 963);
        }
        #endregion

        #region V2 stuff

        /// <summary>
        /// Constructs a SQL Server connection string based on the given <see cref="SqlServerConnectionInfo"/> data.
        /// </summary>
        /// <param name="connectionInfo">The connection info.</param>
        /// <returns>An connection string which can be used to connect to SQL Server.</returns>
        public static string BuildConnectionString(SqlServerConnectionInfo connectionInfo)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");

            StringBuilder builder = new StringBuilder();

            // When a resolver is set, the Data Source holds the resolver's output, not the
            // instance name itself. DisableNetworkResolution on the connection info bypasses this
            // per connection.
            if (networkNameResolver != null && !connectionInfo.DisableNetworkResolution)
            {
                // Every value is wrapped in single quotes, and embedded quotes are doubled by
                // EscapeQuotes. This stops a quote in a name or password from ending the value
                // early. For example, O'Brien is written as 'O''Brien'.
                builder.AppendFormat("Data Source = '{0}';", SqlServerHelper.EscapeQuotes(networkNameResolver(connectionInfo.InstanceName)));
            }
            else
            {
                builder.AppendFormat("Data Source = '{0}';", SqlServerHelper.EscapeQuotes(connectionInfo.InstanceName));
            }

            // AttachDBFileName is added only for a database other than master, and only when a
            // file name is present. DatabaseName and AttachFileName must not be null, because
            // Equals and Trim are called on them directly.
            if (!connectionInfo.DatabaseName.Equals("master", StringComparison.CurrentCultureIgnoreCase) && connectionInfo.AttachFileName.Trim().Length > 0)
            {
                builder.AppendFormat("AttachDBFileName = '{0}';", SqlServerHelper.EscapeQuotes(connectionInfo.AttachFileName));
            }

            // A blank DatabaseName leaves out the Database keyword, so the login's default
            // database is used.
            if (connectionInfo.DatabaseName.Trim().Length > 0)
            {
                builder.AppendFormat("Database = '{0}';", SqlServerHelper.EscapeQuotes(connectionInfo.DatabaseName));
            }

            // Only the Windows and User security models add credentials. Any other value adds
            // neither keyword.
            if (connectionInfo.SecurityModel == SqlServerSecurityModel.Windows)
            {
                builder.Append("Integrated Security = 'SSPI';");
            }
            else if (connectionInfo.SecurityModel == SqlServerSecurityModel.User)
            {
                builder.AppendFormat("User ID = '{0}';", SqlServerHelper.EscapeQuotes(connectionInfo.SqlUsername));
                builder.AppendFormat("Password = '{0}';", SqlServerHelper.EscapeQuotes(connectionInfo.SqlPassword));
            }

            builder.AppendFormat("Application Name = '{0}';", SqlServerHelper.EscapeQuotes(connectionInfo.ApplicationName));
            // Pooled is formatted as True or False. Max Pool Size is written only when pooling is
            // on, so with pooling off the limit never appears.
            builder.AppendFormat("Pooling = '{0}';", connectionInfo.Pooled);

            if (connectionInfo.Pooled)
            {
                builder.AppendFormat("Max Pool Size = {0};", connectionInfo.MaxPoolSize);
            }

            // Written last, after all other keywords. The value is taken as given from the
            // connection info.
            builder.AppendFormat("Connection Timeout = '{0}';", connectionInfo.ConnectionTimeout);

            return builder.ToString();
        }

        /// <summary>
        /// Determine if the extended stored procedure exists.
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        /// <param name="procName">The name of the procedure to check.</param>
        /// <returns>True or false depending if the extended stored procedure exists.</returns>
        public static bool ExtendedStoredProcedureExists(SqlConnection connection, string procName)
        {
            // The name is embedded as a quoted N'' literal, with embedded quotes doubled. The
            // lookup is in sysobjects of the connection's current database.
            return ExecuteQuery(connection, String.Format(@"select name from dbo.sysobjects with (nolock) where type ='X' and name = N'{0}'", EscapeQuotes(procName))) != null;
        }

        /// <summary>
        /// Determine if the extended stored procedure exists.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <param name="procName">The name of the procedure to check.</param>
        /// <returns>True or false depending if the extended stored procedure exists.</returns>
        public static bool ExtendedStoredProcedureExists(SqlServerConnectionInfo connectionInfo, string procName)
        {
            return ExecuteQuery(connectionInfo, String.Format(@"select name from dbo.sysobjects with (nolock) where type ='X' and name = N'{0}'", EscapeQuotes(procName))) != null;
        }


        /// <summary>
        /// Determine if the stored procedure exists.
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        /// <param name="procName">The name of the procedure to check.</param>
        /// <returns>True or false depending if the stored procedure exists.</returns>
        public static bool StoredProcedureExists(SqlConnection connection, string procName)
        {
            return ExecuteQuery(connection, String.Format(@"select name from dbo.sysobjects with (nolock) where type ='P' and name = N'{0}'", EscapeQuotes(procName))) != null;
        }

        /// <summary>
        /// Determine if the stored procedure exists.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <param name="procName">The name of the procedure to check.</param>
        /// <returns>True or false depending if the stored procedure exists.</returns>
        public static bool StoredProcedureExists(SqlServerConnectionInfo connectionInfo, string procName)
        {
            return ExecuteQuery(connectionInfo, String.Format(@"select name from dbo.sysobjects with (nolock) where type ='P' and name = N'{0}'", EscapeQuotes(procName))) != null;
        }

        /// <summary>
        /// Determine if the table exists.
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        /// <param name="tableName">The name of the table to check.</param>
        /// <returns>True or false depending if the table exists.</returns>
        public static bool TableExists(SqlConnection connection, string tableName)
        {
            // A table check matches xtype U by name in the current database, whatever its owner.
            return ExecuteQuery(connection, @"select 1 from dbo.sysobjects with (nolock) where xtype = 'U' AND name = N'" + EscapeQuotes(tableName) + "'") != null;
        }

        /// <summary>
        /// Determine if the table exists.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <param name="tableName">The name of the table to check.</param>
        /// <returns>True or false depending if the table exists.</returns>
        public static bool TableExists(SqlServerConnectionInfo connectionInfo, string tableName)
        {
            return ExecuteQuery(connectionInfo, @"select 1 from dbo.sysobjects with (nolock) where xtype = 'U' AND name = N'" + EscapeQuotes(tableName) + "'") != null;
        }

        /// <summary>
        /// Determine if the table exists.
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        /// <param name="tableName">The name of the table to check.</param>
        /// <param name="schemaName">The name of the schema whith which to qualify the table.</param>
        public static bool TableExists(SqlConnection connection, string tableName, string schemaName)
        {
            Version serverVersion = new Version(connection.ServerVersion);
            // Major version 9 and later match the owner against sys.schemas. Earlier servers match
            // the uid against sysusers.
            if (serverVersion.Major >= 9)
            {
                // 2005 or later
                return ExecuteQuery(connection, String.Format(@"SELECT * FROM [dbo].[sysobjects] WITH (NOLOCK) WHERE [dbo].[sysobjects].[xtype] = 'U' AND [dbo].[sysobjects].[name] = N'{1}' AND [dbo].[sysobjects].[uid] IN (SELECT [schema_id] FROM [sys].[schemas] WITH (NOLOCK) WHERE [name] = N'{0}')", EscapeQuotes(schemaName), EscapeQuotes(tableName))) != null;
            }
            // 2000
            return ExecuteQuery(connection, String.Format(@"SELECT * FROM [dbo].[sysobjects] WITH (NOLOCK) WHERE [dbo].[sysobjects].[xtype] = 'U' AND [dbo].[sysobjects].[name] = N'{1}' AND [dbo].[sysobjects].[uid] IN (SELECT [uid] FROM [dbo].[sysusers] WITH (NOLOCK) WHERE [name] = N'{0}')", EscapeQuotes(schemaName), EscapeQuotes(tableName))) != null;
        }

        /// <summary>
        /// Determine if the table exists.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <param name="tableName">The name of the table to check.</param>
        /// <param name="schemaName">The name of the schema whith which to qualify the table.</param>
        public static bool TableExists(SqlServerConnectionInfo connectionInfo, string tableName, string schemaName)
        {
            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return TableExists(connection, tableName, schemaName);
            }
        }

        /// <summary>
        /// Retrieves the database state for the specified database.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <param name="databaseName">The name of the database to query.</param>
        public static DatabaseState GetDatabaseState(SqlServerConnectionInfo connectionInfo, string databaseName)
        {
            return GetDatabaseState(connectionInfo, databaseName, DefaultCommandTimout);
        }

        /// <summary>
        /// Retrieves the database state for the specified database.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <param name="databaseName">The name of the database to query.</param>
        /// <param name="commandTimeout">The timeout in seconds for the query to complete</param>
        public static DatabaseState GetDatabaseState(SqlServerConnectionInfo connectionInfo, string databaseName, int commandTimeout)
        {
            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return GetDatabaseState(connection, databaseName, commandTimeout);
            }
        }


        /// <summary>
        /// Retrieves the database state for the specified database.
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        /// <param name="databaseName">The name of the database to query.</param>
        public static DatabaseState GetDatabaseState(SqlConnection connection, string databaseName)
        {
            return GetDatabaseState(connection, databaseName, DefaultCommandTimout);
        }

        /// <summary>
        /// Retrieves the database state for the specified database.
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        /// <param name="databaseName">The name of the database to query.</param>
        /// <param name="commandTimeout">The timeout in seconds for the query to complete</param>
        public static DatabaseState GetDatabaseState(SqlConnection connection, string databaseName, int commandTimeout)
        {
            // A missing database gives null, not an exception.
            string tsql = String.Format(@"SELECT db.name, db.state, db.state_desc FROM [master].[sys].[databases] db WITH (NOLOCK) WHERE db.name = '{0}' ORDER BY db.name", SqlServerHelper.EscapeQuotes(databaseName));

            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = tsql;
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = commandTimeout;

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // Only the first row is used. A name matches at most one row in sys.databases.
                    while (reader.Read())
                    {
                        return new DatabaseState(reader);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true if the specified database exists.
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        /// <param name="databaseName">The name of the database to test.</param>
        public static bool DatabaseExists(SqlConnection connection, string databaseName)
        {
            string tsql = String.Format(@"SELECT db.name FROM [master].[dbo].[sysdatabases] db WITH (NOLOCK) WHERE db.name = '{0}' ORDER BY db.name", SqlServerHelper.EscapeQuotes(databaseName));
            using (SqlCommand cmd = new SqlCommand(tsql, connection))
            {
                cmd.CommandTimeout = DefaultCommandTimout;
                // A missing database gives a null scalar, so the result is false.
                return cmd.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Returns true if the specified database exists.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <param name="databaseName">The name of the database to test.</param>
        public static bool DatabaseExists(SqlServerConnectionInfo connectionInfo, string databaseName)
        {
            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return DatabaseExists(connection, databaseName);
            }
        }


        /// <summary>
        /// Determines if the specified database is a snapshot.
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        /// <param name="databaseName">The name of the database to check.</param>
        public static bool IsSnapshotDatabase(SqlConnection connection, string databaseName)
        {
            // source_database_id is null or -1 for regular database, and contains the parent db id if a snapshot.
            // Snapshots are only available in SQL 2005 or later.

            Version serverVersion = new Version(connection.ServerVersion);
            // Before major version 9 the answer is always false, because sys.databases is queried
            // only from 9 on.
            if (serverVersion.Major >= 9)
            {
                object result = ExecuteScalar(connection, "SELECT [source_database_id] FROM sys.databases db WHERE db.name = @DATABASE_NAME",
                    NewParameter("@DATABASE_NAME", SqlDbType.NVarChar, databaseName));

                // A non-null source_database_id counts as a snapshot. The comment above describes
                // regular databases as null or -1.
                if (result != null && result != DBNull.Value)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Tests if the database is in simple recovery mode.
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        /// <param name="databaseName">Tthe name of the database to check.</param>
        public static bool IsDatabaseInSimpleRecoveryMode(SqlConnection connection, string databaseName)
        {
            Version serverVersion = new Version(connection.ServerVersion);
            string result;
            // Major version 8 and later read the Recovery property as text. Earlier versions read
            // the IsTruncLog flag, where 1 means the log is truncated.
            if (serverVersion.Major >= 8)
            {
                // The ", " argument is placed through {1}, so the query reads
                // DATABASEPROPERTYEX('name', 'Recovery').
                string tsql = string.Format("SELECT DATABASEPROPERTYEX('{0}'{1}'Recovery')", EscapeQuotes(databaseName), ", ");
                result = ExecuteScalar(connection, tsql) as string;
                return (!string.IsNullOrEmpty(result) && result.Trim().ToLower().Equals("simple"));
            }
            else
            {
                string tsql = string.Format("SELECT DATABASEPROPERTY('{0}'{1}'IsTruncLog')", EscapeQuotes(databaseName), ", ");
                // An unknown database gives NULL here. The int cast then throws.
                int intResult = (int)ExecuteScalar(connection, tsql);
                return (intResult == 1);
            }
        }

        /// <summary>
        /// Tests if the database is in simple recovery mode.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection.</param>
        /// <param name="databaseName">Tthe name of the database to check.</param>
        public static bool IsDatabaseInSimpleRecoveryMode(SqlServerConnectionInfo connectionInfo, string databaseName)
        {
            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return IsDatabaseInSimpleRecoveryMode(connection, databaseName);
            }
        }

        /// <summary>
        /// Determines if a user is attached to the specified database.
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        /// <param name="databaseName">The name of the database to check.</param>
        public static bool IsDatabaseAccessible(SqlConnection connection, string databaseName)
        {
            ArgumentHelper.AssertNotNullOrEmpty(databaseName, "databaseName");
            string tsql = String.Format("SELECT CAST(HAS_DBACCESS('{0}') AS BIT)", EscapeQuotes(databaseName));
            using (SqlCommand cmd = new SqlCommand(tsql, connection))
            {
                cmd.CommandTimeout = DefaultCommandTimout;
                // HAS_DBACCESS is cast to BIT, so the scalar unboxes as Boolean. An unknown
                // database gives NULL, and the cast then throws.
                return (Boolean)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Determine is a database is online and accepting user connections.
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        /// <param name="databaseName">The name of the database to check.</param>
        /// <returns>True if the database status is ONLINE.</returns>
        public static bool IsDatabaseOnline(SqlConnection connection, string databaseName)
        {
            ArgumentHelper.AssertNotNullOrEmpty(databaseName, "databaseName");
            // ServerVersion for SQL 7 starts with "07.00". That version is rejected before the
            // query is sent.
            if (!String.IsNullOrEmpty(connection.ServerVersion) && connection.ServerVersion.StartsWith("07.00"))
            {
                throw new InvalidOperationException("This function does not support SQL Server 7.0");
            }

            string tsql = String.Format("SELECT DATABASEPROPERTYEX(N'{0}', 'Status')", SqlServerHelper.EscapeQuotes(databaseName));
            using (SqlCommand cmd = new SqlCommand(tsql, connection))
            {
                cmd.CommandTimeout = DefaultCommandTimout;
                string status = cmd.ExecuteScalar() as string;
                // Only the exact status text ONLINE counts. NULL for an unknown database gives
                // false.
                return status != null && status.Equals("ONLINE");
            }
        }


        /// <summary>
        /// Determines if a database is accessible.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <param name="databaseName">The name of the database to check.</param>
        public static bool IsDatabaseAccessible(SqlServerConnectionInfo connectionInfo, string databaseName)
        {
            ArgumentHelper.AssertNotNullOrEmpty(databaseName, "databaseName");
            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return IsDatabaseAccessible(connection, databaseName);
            }
        }


        /// <summary>
        /// Determine if SQL Server is case sensitive.
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        public static bool IsSqlServerCaseSensitive(SqlConnection connection)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");

            // The literals 'x' and 'X' are compared under master's collation, which gives the
            // server default when checked from master.
            const string tsql = @"USE [master]; SELECT CAST(CASE WHEN 'x' <> 'X' THEN 1 ELSE 0 END AS BIT)";
            using (SqlCommand cmd = new SqlCommand(tsql, connection))
            {
                cmd.CommandTimeout = DefaultCommandTimout;
                return (Boolean)cmd.ExecuteScalar();
            }
        }


        /// <summary>
        /// Determine if SQL Server is case sensitive.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        public static bool IsSqlServerCaseSensitive(SqlServerConnectionInfo connectionInfo)
        {
            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return IsSqlServerCaseSensitive(connection);
            }
        }


        /// <summary>
        /// Retrieves a databases status
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        /// <param name="databaseName">The name of the database that should be queried.</param>
        public static DatabaseStatus GetDatabaseStatus(SqlConnection connection, string databaseName)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(databaseName, "databaseName");

            const string tsql = @"SELECT db.status FROM [master].[dbo].[sysdatabases] db WHERE db.name = @DATABASE_NAME";
            using (SqlCommand cmd = new SqlCommand(tsql, connection))
            {
                cmd.CommandTimeout = DefaultCommandTimout;
                cmd.Parameters.AddWithValue("@DATABASE_NAME", databaseName);
                // The status column is cast straight to the enum. A missing database gives a null
                // scalar, and the cast throws.
                return (DatabaseStatus)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Determines a databases status
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <param name="databaseName">The name of the database that should be queried.</param>
        public static DatabaseStatus GetDatabaseStatus(SqlServerConnectionInfo connectionInfo, string databaseName)
        {
            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return GetDatabaseStatus(connection, databaseName);
            }
        }


        /// <summary>
        /// Sets the recovery model for the specified database.
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        /// <param name="databaseName">The name of the database that should be changed.</param>
        /// <param name="recoveryModel">The recovery model for the specified database</param>
        public static void SetDatabaseRecoveryModel(SqlConnection connection, string databaseName, RecoveryModel recoveryModel)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(databaseName, "databaseName");
            // Closing brackets in the name are doubled inside the identifier.
            string tsql = String.Format(@"ALTER DATABASE [{0}] SET RECOVERY ", databaseName.Replace("]", "]]"));
            switch (recoveryModel)
            {
                case RecoveryModel.Simple:
                    tsql += @"SIMPLE";
                    break;
                case RecoveryModel.Full:
                    tsql += @"FULL";
                    break;
                case RecoveryModel.BulkLogged:
                    tsql += @"BULK_LOGGED";
                    break;
                // An enum value not listed above throws before any SQL is sent.
                default:
                    throw new ArgumentOutOfRangeException("recoveryModel");
            }

            using (SqlCommand cmd = new SqlCommand(tsql, connection))
            {
                cmd.CommandTimeout = DefaultCommandTimout;
                cmd.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Drops the specified database.
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        /// <param name="databaseName">The name of the database to drop.</param>
        public static void DropDatabase(SqlConnection connection, string databaseName)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(databaseName, "databaseName");
            // The statement switches to master first, because a database cannot be dropped while
            // it is in use by this connection.
            string tsql = String.Format("USE [master]; DROP DATABASE [{0}]", databaseName.Replace("]", "]]"));
            SqlServerHelper.ExecuteNonQuery(connection, tsql);
        }

        /// <summary>
        /// Queries a server to determine if it is clustered or not.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <remarks>See MSDN topic ms-help://MS.VSCC/common/redir.htm?keywords=serverproperty&namespace=MS.MSDNQTR.v80.en&locale=EN-US&product=SQL for more information.</remarks>
        public static bool IsSqlServerClustered(SqlServerConnectionInfo connectionInfo)
        {
            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return IsSqlServerClustered(connection);
            }
        }


        /// <summary>
        /// Queries a server to determine if it is clustered or not.
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        /// <remarks>See MSDN topic ms-help://MS.VSCC/common/redir.htm?keywords=serverproperty&namespace=MS.MSDNQTR.v80.en&locale=EN-US&product=SQL for more information.</remarks>
        public static bool IsSqlServerClustered(SqlConnection connection)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");

            if (!String.IsNullOrEmpty(connection.ServerVersion) && connection.ServerVersion.StartsWith("07.00"))
            {
                throw new InvalidOperationException("This function does not support SQL Server 7.0");
            }

            const string tsql = @"SELECT SERVERPROPERTY('IsClustered')";
            using (SqlCommand cmd = new SqlCommand(tsql, connection))
            {
                cmd.CommandTimeout = DefaultCommandTimout;
                // SERVERPROPERTY returns a sql_variant holding an int, so it is unboxed as int. A
                // NULL result throws.
                int result = (int)cmd.ExecuteScalar();
                return (result == 1);
            }
        }

        /// <summary>
        /// Kills all spid's for a database. May throw an exception if the spids can't be killed.
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        /// <param name="databaseName">The name of the database to work on</param>
        public static void KillDatabaseSpids(SqlConnection connection, string databaseName)
        {
            // Lists the distinct session ids holding database locks (resource type 2) on the named
            // database. Only ids above 50 are killed.
            using (DataTable spidDt = SqlServerHelper.ExecuteQuery(connection,
                                                                   @"USE [master]; SELECT DISTINCT req_spid FROM master.dbo.syslockinfo WITH (NOLOCK) WHERE rsc_type = 2 AND rsc_dbid = db_id(@database) AND req_spid > 50",
                                                                   SqlServerHelper.NewParameter("@database", SqlDbType.NVarChar, 250, databaseName)))
            {
                if (spidDt != null)
                {
                    foreach (DataRow row in spidDt.Rows)
                    {
                        // The id comes from the query as a number, so it is formatted straight
                        // into KILL.
                        SqlServerHelper.ExecuteNonQuery(connection, String.Format("KILL {0}", row[0]));
                    }
                }
            }
        }


        /// <summary>
        /// Makes a database single user and executes an action. The action should not close the connection.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <param name="databaseName">Name of the database to work on.</param>
        /// <param name="disconnectOthers">True will make the database single user before executing action.</param>
        /// <param name="action">An action to perform after the database has gone single user. The connection will be open during this period.</param>
        public static void ExecuteAsSingleUser(SqlServerConnectionInfo connectionInfo, string databaseName, bool disconnectOthers, Action<SqlConnection> action)
        {
            bool switchedToMulti = false;
            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                if (disconnectOthers)
                {
                    Version serverVersion = new Version(connection.ServerVersion);
                    // After major version 7 the database is switched to single user. On SQL 7 the
                    // other sessions are killed instead.
                    if (serverVersion.Major > 7)
                    {
                        // The database is checked for existence and access first, so an unknown
                        // name is skipped rather than raising an error. ROLLBACK IMMEDIATE ends
                        // other sessions right away.
                        ExecuteNonQuery(connection, string.Format("USE [master]; IF (EXISTS (SELECT * FROM master.dbo.sysdatabases WHERE name = @dbname) AND HAS_DBACCESS(@dbname) = 1) ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", databaseName.Replace("]", "]]")), NewParameter("@dbname", SqlDbType.NVarChar, 128, databaseName));
                        switchedToMulti = true;
                    }
                    else
                    {
                        KillDatabaseSpids(connection, databaseName);
                    }

                }

                try
                {
                    action(connection);
                }
                catch (Exception exception)
                {
                    // opportunistic attempt to switch back to multi user. Won't work of the previous sql connection
                    // is in a broken state or there was a communication error.
                    if (switchedToMulti)
                    {
                        try
                        {
                            // On a failure the database is switched back to multi user. The same
                            // connection is used if it is still open, or a new one otherwise.
                            if (connection.State == ConnectionState.Open)
                            {
                                ExecuteNonQuery(connection, string.Format("USE [master]; IF (EXISTS (SELECT * FROM master.dbo.sysdatabases WHERE name = @dbname) AND HAS_DBACCESS(@dbname) = 1) ALTER DATABASE [{0}] SET MULTI_USER WITH ROLLBACK IMMEDIATE", databaseName.Replace("]", "]]")), NewParameter("@dbname", SqlDbType.NVarChar, 128, databaseName));
                            }
                            else
                            {
                                ExecuteNonQuery(connectionInfo, string.Format("USE [master]; IF (EXISTS (SELECT * FROM master.dbo.sysdatabases WHERE name = @dbname) AND HAS_DBACCESS(@dbname) = 1) ALTER DATABASE [{0}] SET MULTI_USER WITH ROLLBACK IMMEDIATE", databaseName.Replace("]", "]]")), NewParameter("@dbname", SqlDbType.NVarChar, 128, databaseName));
                            }
                        }
                        catch (Exception) { }
                    }
                    // Rethrowing the caught object starts a new stack trace at this line.
                    throw exception;
                }
            }
        }


        /// <summary>
        /// Sets the recovery model for the specified database.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <param name="databaseName">The name of the database that should be changed.</param>
        /// <param name="recoveryModel">The recovery model for the specified database</param>
        public static void SetDatabaseRecoveryModel(SqlServerConnectionInfo connectionInfo, string databaseName, RecoveryModel recoveryModel)
        {
            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                SetDatabaseRecoveryModel(connection, databaseName, recoveryModel);
            }
        }

        /// <summary>
        /// Retrieves the UTC offset for the given connection as a timespan.  If the SQL Server is running in the UTC timezone,
        /// the value returned will be TimeSpan.Zero.  If the SQL Server is running in the EST (-5:00) timezone, the value returned
        /// will be -5:00.
        /// </summary>
        /// <param name="connection">An opened connection to SQL Server</param>
        /// <returns>The UTC offset for the SQL Server to which the connection refers to.</returns>
        public static TimeSpan GetUtcOffset(SqlConnection connection)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");

            // The difference is in minutes between the server's local clock and UTC. At UTC-5 this
            // gives -300, which becomes -5:00.
            const string tsql = @"SELECT DATEDIFF(minute, GETUTCDATE(), GETDATE())";

            using (SqlCommand cmd = new SqlCommand(tsql, connection))
            {
                cmd.CommandTimeout = DefaultCommandTimout;
                int minutes = (int)cmd.ExecuteScalar();
                return TimeSpan.FromMinutes(minutes);
            }
        }

        /// <summary>
        /// Retrieves the UTC offset for the given connection as a timespan.  If the SQL Server is running in the UTC timezone,
        /// the value returned will be TimeSpan.Zero.  If the SQL Server is running in the EST (-5:00) timezone, the value returned
        /// will be -5:00.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <returns>The UTC offset for the SQL Server.</returns>
        public static TimeSpan GetUtcOffset(SqlServerConnectionInfo connectionInfo)
        {
            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return GetUtcOffset(connection);
            }
        }

        /// <summary>
        /// Tests if the given identifier starts with a character accepted as the start of an identifier: a letter,
        /// @, _, $, ! or a space.
        /// </summary>
        /// <param name="identifier">The identifier to test.</param>
        /// <returns>True if the first character is accepted.</returns>
        public static bool IsValidIdentifier(string identifier)
        {
            if (!String.IsNullOrEmpty(identifier))
            {
                // A letter at position 0 is enough. Only the first character is tested.
                if (char.IsLetter(identifier, 0))
                {
                    return true;
                }
                switch (identifier[0])
                {
                    case '@':
                    case ' ':
                    case '!':
                    case '$':
                    case '_':
                        {
                            return true;
                        }
                    default:
                        {
                            return false;
                        }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the state of the SQL Server Agent Windows Service, local to SQL Server being queried.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <returns>The state of the SQL Server Agent service.</returns>
        public static SqlAgentState GetSqlAgentState(SqlServerConnectionInfo connectionInfo)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");

            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                try
                {
                    string state = ExecuteScalar(connection, @"EXEC master.dbo.xp_servicecontrol N'QUERYSTATE', N'SQLSERVERAGENT'")
                        as string;

                    // Trailing dots are trimmed before matching, so "Running." matches Running.
                    state = state.TrimEnd(new char[] { '.' });

                    if (String.Compare(state, "Stopped", true) == 0)
                    {
                        return SqlAgentState.Stopped;
                    }

                    if (String.Compare(state, "Running", true) == 0)
                    {
                        return SqlAgentState.Running;
                    }

                    if (String.Compare(state, "Stopping", true) == 0)
                    {
                        return SqlAgentState.Stopping;
                    }

                    if (String.Compare(state, "Starting", true) == 0)
                    {
                        return SqlAgentState.Starting;
                    }

                    // Any other text gives Unknown. A failed query, or a null state, gives Failed
                    // through the catch.
                    return SqlAgentState.Unknown;
                }
                catch (Exception e)
                {
                    ExceptionLogger.Log(logX,
                        "Error: Could not determine SQL Agent state on " + connectionInfo.InstanceName,
                        e);

                    return SqlAgentState.Failed;
                }
            }
        }

        /// <summary>
        /// Starts the SQL Server Agent service local to the SQL Server being queried.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <param name="exception">The error when the agent could not be started, otherwise null.</param>
        /// <returns>True if the start command succeeded.</returns>
        public static bool StartSqlAgent(SqlServerConnectionInfo connectionInfo, out Exception exception)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");

            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                try
                {
                    ExecuteNonQuery(connection,
                        @"EXEC master.dbo.xp_servicecontrol N'START', N'SQLSERVERAGENT'");

                    exception = null;
                    return true;
                }
                catch (Exception e)
                {
                    ExceptionLogger.Log(logX,
                        "Error: Could not start Sql Agent on " + connectionInfo.InstanceName,
                        e);

                    exception = e;
                    return false;
                }
            }
        }

        /// <summary>
        /// Retrieves a list of database that exists on the connected server.
        /// </summary>
        /// <param name="connection">SQL Server connection.</param>
        /// <param name="isDistributionList">A list of database that are possible Distribution databases.</param>
        public static List<String> EnumerateDatabases(SqlConnection connection, Dictionary<String, Boolean> isDistributionList)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");

            List<String> dbs = new List<String>();

            // Category bit 16 marks a distribution database. It is cast to bit so it reads as a
            // Boolean.
            string tsql = String.Format(@"SELECT db.name, cast(db.category & 16 as bit) as IsDistribution FROM [master].[dbo].[sysdatabases] db WITH (NOLOCK) ORDER BY db.name");
            using (SqlCommand cmd = new SqlCommand(tsql, connection))
            {
                cmd.CommandTimeout = DefaultCommandTimout;

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        String dbName = reader.GetString(0);
                        // tempdb is left out of both the list and the dictionary, and the match
                        // ignores case.
                        if (String.Compare(dbName, "tempdb", true) != 0)
                        {
                            dbs.Add(dbName);
                            // Dictionary.Add throws on a duplicate key. A name that appears twice
                            // only differs in case when the caller's comparer is case-sensitive.
                            isDistributionList.Add(dbName, reader.GetBoolean(1));
                        }
                    }
                }
            }

            return dbs;
        }

        /// <summary>
        /// Retrieves a list of database that exists on the connected server.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        public static List<String> EnumerateDatabases(SqlServerConnectionInfo connectionInfo)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");

            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                Dictionary<String, Boolean> discard = new Dictionary<String, Boolean>();
                return EnumerateDatabases(connection, discard);
            }
        }

        /// <summary>
        /// Retrieves a list of database that exists on the connected server.
        /// </summary>
        /// <param name="connectionInfo">SQL Server connection information.</param>
        /// <param name="isDistributionList">A list of database that are possible Distribution databases.</param>
        public static List<String> EnumerateDatabases(SqlServerConnectionInfo connectionInfo, Dictionary<String, Boolean> isDistributionList)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");

            using (SqlConnection connection = OpenConnection(connectionInfo))
            {
                return EnumerateDatabases(connection, isDistributionList);
            }
        }

        /// <summary>
        /// Retrieves a list of instances that the Melretro collection server is monitoring
        /// </summary>
        /// <param name="connection">The connection</param>
        public static List<String> EnumerateInstances(SqlConnection connection)
        {
            ArgumentHelper.AssertNotNull(connection, "connection");

            List<String> instances = new List<String>();

            string tsql = null;

            tsql = string.Format(@"SELECT CASE WHEN LEN(b.name) > 0 THEN a.name + '\' + b.name ELSE a.name END AS [Instance Name] FROM servers a INNER JOIN instances b ON a.server_id = b.server_id where b.deleted <> 1");

            using (SqlCommand cmd = new SqlCommand(tsql, connection))
            {
                cmd.CommandTimeout = DefaultCommandTimout;

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Names are upper-cased so callers can compare them without regard to
                        // case.
                        String instanceName = reader.GetString(0).ToUpper();
                        instances.Add(instanceName);
                    }
                }
            }

            return instances;
        }

        /// <summary>
        /// Returns the object id for the given sql server object.
        /// </summary>
        /// <param name="conn">SQL Server connection.</param>
        /// <param name="database">The database containing the object.</param>
        /// <param name="objName">The name of the object.</param>
        /// <returns>The object id.</returns>
        public static int GetObjectId(SqlConnection conn, string database, string objName)
        {
            ArgumentHelper.AssertNotNull(conn, "connection");
            ArgumentHelper.AssertNotNullOrEmpty(database, "database");
            ArgumentHelper.AssertNotNullOrEmpty(objName, "objName");

            // The object is looked up in the named database. A missing object gives NULL, and
            // Convert.ToInt32 turns that into 0.
            string tsql = PrependUse(database, String.Format(@"SELECT OBJECT_ID(N'{0}')", EscapeQuotes(objName)));
            using (SqlCommand command = new SqlCommand(tsql, conn))
            {
                command.CommandType = CommandType.Text;
                command.CommandTimeout = DefaultCommandTimout;
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Returns the network machine name for the sql server instance, as used by network name resolution functions.
        /// </summary>
        /// <param name="sqlServerName">The internet name of the sql server.</param>
        /// <returns>The resolved name, or sqlServerName when no resolver is set.</returns>
        public static string ResolveNetworkName(string sqlServerName)
        {
            // With no resolver set, the name is returned unchanged.
            return (networkNameResolver != null) ? networkNameResolver(sqlServerName) : sqlServerName;
        }

        /// <summary>
        ///  Returns the version of the sqlvdi.dll on the system. Returns null if the version text was not found or another
        ///  error occurs (registry read error, etc).
        /// </summary>
        public static Version GetSqlVDIVersion()
        {
            try
            {
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"CLSID\{40700425-0080-11d2-851f-00c04fc21759}\InprocServer32", false))
                {
                    string path = key.GetValue(null) as string;

                    FileVersionInfo vi = FileVersionInfo.GetVersionInfo(path);

                    // Only the first space-separated part of the file version text is parsed. Any
                    // failure, including a missing key, gives null.
                    return new Version(vi.FileVersion.Split(' ')[0]);
                }
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// Returns true if the given SQL Server name is not an TCP server name. These would start with
        /// the special prefixes np:, ipc: or via:
        /// </summary>
        /// <param name="server">A SQL Server internet name.</param>
        /// <returns>True if server starts with one of the special prefixs for non-TCP protocols.</returns>
        public static bool IsNonTcpProtocol(string server)
        {
            // tcp: and lpc: are not counted here, although RemoveProtocolPrefix strips them.
            return (!String.IsNullOrEmpty(server) &&
                (server.StartsWith("np:", StringComparison.CurrentCultureIgnoreCase) ||
                server.StartsWith("ipc:", StringComparison.CurrentCultureIgnoreCase) ||
                server.StartsWith("via:", StringComparison.CurrentCultureIgnoreCase)));
        }

        /// <summary>
        /// Removes network protocol prefixes.
        /// </summary>
        /// <param name="server">An internal server name.</param>
        /// <returns>The server name without the protocol prefix.</returns>
        public static string RemoveProtocolPrefix(string server)
        {
            if (!String.IsNullOrEmpty(server))
            {
                int index = -1;

                index = server.IndexOf(@"np:", 0, StringComparison.CurrentCultureIgnoreCase);
                // A prefix is removed only at position 0, and the match ignores case. For example,
                // "TCP:srv" gives "srv".
                if (index == 0)
                {
                    return server.Remove(0, 3);
                }

                index = server.IndexOf(@"tcp:", 0, StringComparison.CurrentCultureIgnoreCase);
                if (index == 0)
                {
                    return server.Remove(0, 4);
                }

                index = server.IndexOf(@"lpc:", 0, StringComparison.CurrentCultureIgnoreCase);
                if (index == 0)
                {
                    return server.Remove(0, 4);
                }

                index = server.IndexOf(@"via:", 0, StringComparison.CurrentCultureIgnoreCase);
                if (index == 0)
                {
                    return server.Remove(0, 4);
                }
            }

            return server;
        }

        /// <summary>
        /// This function returns a tokenized string array of database object names. SQL Server
        /// object names may include database, owner and object name seperated by dots like
        /// database.owner.object. These names can be square bracketed embedded names too.
        /// </summary>
        /// <param name="objectName">SQL Server data base object name.</param>
        /// <returns>A tokenized string array.</returns>
        public static List<String> ParseSqlObjectName(string objectName)
        {
            // Replace ]] with \0 so double ]'s do not affect bracket count.
            objectName = objectName.Replace("]]", "\0");
            StringBuilder token = new StringBuilder(objectName.Length);
            List<String> results = new List<String>();
            bool insideBrackets = false;
            for (int i = 0; i < objectName.Length; ++i)
            {
                char c = objectName[i];
                // An opening bracket that is already inside brackets is kept as a literal
                // character. So "[a[b]" yields "a[b".
                if (c == '[')
                {
                    if (insideBrackets)
                    {
                        token.Append(c);
                    }
                    else
                    {
                        insideBrackets = true;
                    }
                }
                else if (c == ']')
                {
                    // A closing bracket outside brackets is kept as a literal character. Escaped
                    // "]]" pairs have already been replaced, so this only sees a lone ']'.
                    if (insideBrackets)
                    {
                        insideBrackets = false;
                    }
                    else
                    {
                        token.Append(c);
                    }
                }
                else if (c == '.')
                {
                    if (insideBrackets)
                    {
                        token.Append(c);
                    }
                    else
                    {
                        // The placeholder '\0' is restored to ']' only when a token is complete,
                        // so an escaped bracket comes out as one ']' in the result.
                        token.Replace('\0', ']');
                        results.Add(token.ToString());
                        // Setting Length to 0 reuses the buffer for the next token. The capacity
                        // is kept, because no token can be longer than the input.
                        token.Length = 0;
                    }
                }
                else
                {
                    token.Append(c);
                }
            }
            // The last token is never followed by a dot, so it is emitted here. For input with no
            // dots, such as "[dbo]", this is the only token. An empty input gives a list with one
            // empty string.
            token.Replace('\0', ']');
            results.Add(token.ToString());
            token.Length = 0;
            return results;
        }
        #endregion

    }
}
