/*
 * Lists SQL Server instances by asking the ODBC driver manager to browse a connection to the SQL
 * Server driver, then parsing the server list out of the driver's reply. GetSQLServers allocates
 * an environment handle, sets ODBC 3 behaviour on it, and allocates a connection handle under it.
 * It then browses with only the driver named. Its finally block disconnects and frees the
 * connection before the environment it came from. A failed step, an unexpected reply or an absent
 * driver manager library yields null rather than an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Melretro.SQLelements.Common.Win32
{
    /// <summary>
    /// The ODBC driver manager (odbc32.dll; unixODBC's libodbc under Mono).
    /// </summary>
    public static class odbc32
    {
        private const short SQL_HANDLE_ENV = 1;
        private const short SQL_HANDLE_DBC = 2;
        private const int SQL_ATTR_ODBC_VERSION = 200;
        private const int SQL_OV_ODBC3 = 3;
        /// <summary>
        /// SQLBrowseConnect returns this when the driver still needs attributes, and its reply then
        /// lists them with their choices; that list is the only source of the server names.
        /// </summary>
        private const short SQL_NEED_DATA = 99;
        /// <summary>
        /// The key that opens the server attribute's list of choices in the reply; it is matched
        /// ignoring case.
        /// </summary>
        private const string ServerListKey = "Server={";

        [DllImport("odbc32.dll")]
        private static extern short SQLAllocHandle(short handleType, IntPtr inputHandle, out IntPtr outputHandle);

        [DllImport("odbc32.dll")]
        private static extern short SQLSetEnvAttr(IntPtr environmentHandle, int attribute, IntPtr value, int stringLength);

        [DllImport("odbc32.dll", CharSet = CharSet.Ansi)]
        private static extern short SQLBrowseConnect(IntPtr connectionHandle, string inConnectionString, short stringLength1, StringBuilder outConnectionString, short bufferLength, out short stringLength2);

        [DllImport("odbc32.dll")]
        private static extern short SQLDisconnect(IntPtr connectionHandle);

        [DllImport("odbc32.dll")]
        private static extern short SQLFreeHandle(short handleType, IntPtr handle);

        /// <summary>
        /// The SQL Server instances the "SQL Server" driver lists on the network (by browsing a
        /// connection to it); null when the driver manager or driver lists none.
        /// </summary>
        public static string[] GetSQLServers()
        {
            IntPtr environment = IntPtr.Zero;
            IntPtr connection = IntPtr.Zero;
            try
            {
                // The steps run in order and stop at the first failure, since the ODBC version
                // must be set on the environment before a connection handle can be allocated from
                // it.
                if (!Succeeded(SQLAllocHandle(SQL_HANDLE_ENV, IntPtr.Zero, out environment)) ||
                    !Succeeded(SQLSetEnvAttr(environment, SQL_ATTR_ODBC_VERSION, (IntPtr)SQL_OV_ODBC3, 0)) ||
                    !Succeeded(SQLAllocHandle(SQL_HANDLE_DBC, environment, out connection)))
                {
                    return null;
                }

                const string request = "DRIVER={SQL Server}";
                var response = new StringBuilder(8192);
                short length;
                // Any other result, success included, means the driver offered no list of servers
                // to choose from.
                if (SQLBrowseConnect(connection, request, (short)request.Length, response, (short)response.Capacity, out length) != SQL_NEED_DATA)
                {
                    return null;
                }

                // The driver answers e.g. "SERVER:Server={HOST1,HOST2\INST};UID:Login ID=?;...".
                string text = response.ToString();
                int start = text.IndexOf(ServerListKey, StringComparison.OrdinalIgnoreCase);
                int end = start < 0 ? -1 : text.IndexOf('}', start);
                // For the example reply, start finds "Server={", end the first "}" after it, and
                // the text between, "HOST1,HOST2\INST", splits into two names; empty entries from
                // stray commas are dropped, and a missing key or brace gives null.
                return end < 0 ? null : text.Substring(start + ServerListKey.Length, end - start - ServerListKey.Length).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (DllNotFoundException)
            {
                // Raised when odbc32.dll (or the library it maps to) cannot be loaded, so a host
                // without ODBC simply lists no servers.
                return null;
            }
            finally
            {
                // Each handle is freed only if it was allocated, the connection before the
                // environment it belongs to.
                if (connection != IntPtr.Zero)
                {
                    SQLDisconnect(connection);
                    SQLFreeHandle(SQL_HANDLE_DBC, connection);
                }
                if (environment != IntPtr.Zero)
                {
                    SQLFreeHandle(SQL_HANDLE_ENV, environment);
                }
            }
        }

        private static bool Succeeded(short result)
        {
            // SQL_SUCCESS (0) and SQL_SUCCESS_WITH_INFO (1); every other code, errors included,
            // counts as failure.
            return result == 0 || result == 1;
        }
    }
}
