/*
 * Stores and reads the settings for network discovery in SQL Server through stored procedures:
 * Active Directory domains, probe ports, IP address ranges, and the schedules and probe options
 * for discovery jobs. Most operations come in two overloads. One opens its own connection through
 * OpenConnection and disposes it after the call. The other takes an existing ISqlConnection, so
 * several calls can share one connection and one transaction. p_SetDiscoverConfiguration is built
 * from the connection overloads: it saves the schedules, the probe options and the reconciled port
 * list inside a single new transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Transactions;
using Melretro.SQLelements.Common.Flags;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Services.Jobs;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Jobs.Discovery;

namespace Melretro.SQLelements.Core.Repository
{
    static partial class RepositoryManager
    {

        public static int p_InsertUpdateDiscoverDomain(ISqlConnection connection, DiscoverDomain domain)
        {
            if (string.IsNullOrEmpty(domain.Name))
                throw new ApplicationException("Domain name must be specified");

            // The limit is inclusive: a 256-character name passes and 257 fails.
            if (domain.Name.Length > 256)
                throw new ApplicationException("Domain name must be less than 256 characters");

            if (! string.IsNullOrEmpty(domain.DnsName) && domain.DnsName.Length > 256)
                throw new ApplicationException("Domain dns name must be less than 256 characters");

            // The DNS name is defaulted before the regex check. When DnsName is empty, Name itself
            // must pass the DNS pattern, so its real limit is 254 characters rather than 256.
            if (string.IsNullOrEmpty(domain.DnsName))
                domain.DnsName = domain.Name;
            
            Match match = Regex.Match(domain.DnsName, @"(?=^.{1,254}$)(^(?:(?!\d+\.|-)[a-zA-Z0-9_\-]{1,63}(?<!-)\.?)+(?:[a-zA-Z]{2,})$)");
            if (!match.Success)
                throw new ApplicationException("DNS name not following the Domain naming convention");

            if (! string.IsNullOrEmpty(domain.UserName) && domain.UserName.Length > 256)
                throw new ApplicationException("User name must be less than 256 characters");

            if (! string.IsNullOrEmpty(domain.Password) && domain.Password.Length > 256)
                throw new ApplicationException("Password must be less than 256 characters");

            if (! string.IsNullOrEmpty(domain.Parent) && domain.Parent.Length > 256)
                throw new ApplicationException("Parent domain must be less than 256 characters");

            if (! string.IsNullOrEmpty(domain.Forest) && domain.Forest.Length > 256)
                throw new ApplicationException("Forest must be less than 256 characters");
                      
            // An Id of 0 is sent as NULL rather than 0; any other Id is sent as it is.
            SqlParameter pId = SqlServerHelper.NewParameter("@id", SqlDbType.Int, domain.Id != 0 ? domain.Id : (object)DBNull.Value );
            SqlParameter pName = SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, domain.Name);
            // Trim runs after the regex check. Surrounding spaces would already have failed the
            // pattern, so the value stored is the one that was checked.
            SqlParameter pDns = SqlServerHelper.NewParameter("@dns", SqlDbType.NVarChar, domain.DnsName.Trim());
            SqlParameter pParent = SqlServerHelper.NewParameter("@parent", SqlDbType.NVarChar, domain.Parent ?? (object)DBNull.Value);
            SqlParameter pForest = SqlServerHelper.NewParameter("@forest", SqlDbType.NVarChar, domain.Forest ?? (object)DBNull.Value);
            SqlParameter pUser = SqlServerHelper.NewParameter("@user", SqlDbType.NVarChar, domain.UserName ?? (object)DBNull.Value);
            // Only the result of GetEncryptedPassword is sent, never domain.Password. A null
            // result becomes NULL.
            SqlParameter pPassword = SqlServerHelper.NewParameter("@password", SqlDbType.NVarChar, domain.GetEncryptedPassword() ?? (object)DBNull.Value);
            SqlParameter pAuth = SqlServerHelper.NewParameter("@authtype", SqlDbType.Int, domain.Authentication);
            SqlParameter pEnabled = SqlServerHelper.NewParameter("@enabled", SqlDbType.Bit, domain.Enabled);
            SqlParameter pLastRun= SqlServerHelper.NewParameter("@last_discovered", SqlDbType.DateTime, domain.LastDiscovered.HasValue ? domain.LastDiscovered : (object)DBNull.Value);
            SqlParameter pLastException = SqlServerHelper.NewParameter("@last_exception", SqlDbType.NVarChar, domain.LastErrorMessage ?? (object)DBNull.Value);
            // Output parameter. The procedure fills it with the id of the inserted or updated row.
            SqlParameter pNewId = SqlServerHelper.NewParameter("@return_id", SqlDbType.Int, 4, DBNull.Value, ParameterDirection.Output);
          
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_InsertUpdateDiscoverDomain", pId, pName, pDns, pParent, pForest, pUser, pPassword, pAuth, pEnabled, pLastRun, pLastException, pNewId);

            // The value is unboxed straight to int, so a NULL left in @return_id would raise
            // InvalidCastException here.
            return (int)pNewId.Value;
        }

        /// <summary>
        /// Opens a connection, records the last scan time and error for one domain, and disposes
        /// the connection.
        /// </summary>
        public static void p_UpdateDiscoverDomainLastScanned(int domainId, DateTime? lastRun, string lastException)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_UpdateDiscoverDomainLastScanned(connection, domainId, lastRun, lastException);
            }
        }

        /// <summary>
        /// Writes a domain's last scan time and last error through p_UpdateDiscoverDomainLastScan.
        /// </summary>
        public static void p_UpdateDiscoverDomainLastScanned(ISqlConnection connection, int domainId, DateTime? lastRun, string lastException)
        {
            SqlParameter pDomainId = SqlServerHelper.NewParameter("@domain_id", SqlDbType.Int, domainId);
            SqlParameter pLastRun = SqlServerHelper.NewParameter("@last_scanned", SqlDbType.DateTime, lastRun.HasValue ? lastRun.Value : (object)DBNull.Value);
            // An empty error string is stored as NULL, the same as a null one, so a successful
            // scan clears any earlier error.
            SqlParameter pLastException = SqlServerHelper.NewParameter("@last_exception", SqlDbType.NVarChar, string.IsNullOrEmpty(lastException) ? (object)DBNull.Value : lastException);
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_UpdateDiscoverDomainLastScan", pDomainId, pLastRun, pLastException);
        }

        public static List<DiscoverPort> p_GetDiscoverPorts()
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetDiscoverPorts(connection);
            }
        }

        /// <summary>
        /// Turns every row of p_GetDiscoverIpPorts into a DiscoverPort, built from the reader's
        /// current row. No rows gives an empty list, not null. The reader is disposed when the
        /// method returns.
        /// </summary>
        public static List<DiscoverPort> p_GetDiscoverPorts(ISqlConnection connection)
        {
            using (SqlDataReader scanner = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetDiscoverIpPorts"))
            {
                List<DiscoverPort> result = new List<DiscoverPort>();
                while (scanner.Read())
                    result.Add(new DiscoverPort(scanner));

                return result;
            }
        }

        /// <summary>
        /// Opens a connection, sets the enabled flag on each listed port, and disposes the
        /// connection.
        /// </summary>
        public static void p_SetDiscoverPortsEnabled(bool enabled, List<int> ports)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_SetDiscoverPortsEnabled(connection, enabled, ports);
            }
        }

        public static void p_SetDiscoverPortsEnabled(ISqlConnection connection, bool enabled, List<int> ports)
        {
            // Both parameters are created once and reused for every call in the loop; only @port's
            // value changes. The 0 given here is always replaced before the first call.
            SqlParameter pPort = SqlServerHelper.NewParameter("@port", SqlDbType.Int, 0);
            SqlParameter pEnabled = SqlServerHelper.NewParameter("@enabled", SqlDbType.Bit, enabled);

            // All port updates run in one new transaction. If any call throws, Complete is never
            // reached and the scope rolls back when it is disposed.
            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.RequiresNew))
            {
                foreach (int port in ports)
                {
                    pPort.Value = port;
                    // p_InsertUpdateDiscoverPort is used for each port, so a port that is not
                    // stored yet is passed in the same way as an existing one.
                    SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_InsertUpdateDiscoverPort", pPort, pEnabled);
                }

                ts.Complete();
            }
        }

        public static DiscoverPort p_AddDiscoverPort(int port, bool enabled)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_AddDiscoverPort(connection, port, enabled);
            }
        }

        /// <summary>
        /// Calls p_InsertUpdateDiscoverPort for one port and returns a DiscoverPort built from the
        /// arguments. The returned object is not read back from the database.
        /// </summary>
        public static DiscoverPort p_AddDiscoverPort(ISqlConnection connection, int port, bool enabled)
        {
            SqlParameter pPort = SqlServerHelper.NewParameter("@port", SqlDbType.Int, port);
            SqlParameter pEnabled = SqlServerHelper.NewParameter("@enabled", SqlDbType.Bit, enabled);
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_InsertUpdateDiscoverPort", pPort, pEnabled);

            return new DiscoverPort(port) { Enabled = enabled };
        }

        public static void p_DeleteDiscoverPorts(List<int> ports)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_DeleteDiscoverPorts(connection, ports);
            }
        }

        /// <summary>
        /// Deletes all listed ports in one procedure call by passing them as XML. For example,
        /// ports 80 and 1433 give
        /// "&lt;Ports&gt;&lt;Port&gt;80&lt;/Port&gt;&lt;Port&gt;1433&lt;/Port&gt;&lt;/Ports&gt;".
        /// An empty list sends "&lt;Ports&gt;&lt;/Ports&gt;".
        /// </summary>
        public static void p_DeleteDiscoverPorts(ISqlConnection connection, List<int> ports)
        {
            StringBuilder sxml = new StringBuilder("<Ports>");
            foreach (int port in ports)
                sxml.AppendFormat("<Port>{0}</Port>", port);
            sxml.Append("</Ports>");

            SqlParameter pXml = SqlServerHelper.NewParameter("@portxml", SqlDbType.NVarChar, sxml.ToString());
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_DeleteDiscoverPorts", pXml);
        }

        public static List<DiscoverIpRange> p_GetDiscoverIpRanges()
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_GetDiscoverIpRanges(connection);
            }
        }

        /// <summary>
        /// Reads every row of p_GetDiscoverIpRanges into a DiscoverIpRange. If there are no rows,
        /// the list is empty rather than null.
        /// </summary>
        public static List<DiscoverIpRange> p_GetDiscoverIpRanges(ISqlConnection connection)
        {
            using (SqlDataReader scanner = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetDiscoverIpRanges"))
            {
                List<DiscoverIpRange> result = new List<DiscoverIpRange>();
                while (scanner.Read())
                    result.Add(new DiscoverIpRange(scanner));

                return result;
            }
        }

        /// <summary>
        /// Opens a connection, loads the discovery schedules, IP ranges and enabled ports, and
        /// disposes the connection.
        /// </summary>
        public static void p_GetDiscoverConfiguration(out JobSchedule browserSchedule, out JobSchedule networkJobSchedule, out IEnumerable<DiscoverIpRange> ipranges, out IEnumerable<int> ports)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_GetDiscoverConfiguration(connection, out browserSchedule, out networkJobSchedule, out ipranges, out ports);
            }
        }

        /// <summary>
        /// Reads the four result sets of p_GetDiscoverConfiguration in a fixed order: browser
        /// schedule, network schedule, IP ranges, then ports. Each is read only if the one before
        /// it exists, so a missing set leaves null schedules or empty lists. The out parameters are
        /// assigned only after the reader is closed.
        /// </summary>
        public static void p_GetDiscoverConfiguration(ISqlConnection connection, out JobSchedule browserSchedule, out JobSchedule networkJobSchedule, out IEnumerable<DiscoverIpRange> ipranges, out IEnumerable<int> ports)
        {
            JobSchedule browser = null;
            JobSchedule network = null;
            List<DiscoverIpRange> rangeList = new List<DiscoverIpRange>();
            List<int> portList = new List<int>();

            using (SqlDataReader scanner = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "p_GetDiscoverConfiguration"))
            {
                // get the browser schedule
                if (scanner.Read())
                    browser = new JobSchedule(scanner);

                // skip to the network result
                if (scanner.NextResult())
                {
                    // get the network schedule
                    if (scanner.Read())
                        network = new JobSchedule(scanner);

                    // skip to the ip range results
                    if (scanner.NextResult())
                    {
                        // read the ip range list
                        while (scanner.Read())
                            rangeList.Add(new DiscoverIpRange(scanner));

                        // skip to the probe ports results
                        if (scanner.NextResult())
                        {
                            // read the just enabled ports into the port list
                            while (scanner.Read())
                            {
                                // All port rows are read, but only enabled ports are returned, and
                                // only as numbers.
                                DiscoverPort p = new DiscoverPort(scanner);
                                if (p.Enabled)
                                    portList.Add(p.Port);
                            }
                        }
                    }
                }
            }

            // return ranges and ports
            browserSchedule = browser;
            networkJobSchedule = network;
            ipranges = rangeList;
            ports = portList;
        }

        /// <summary>
        /// Saves both discovery schedules as fixed day-and-time runs, the five probe flags, and the
        /// probe port list, all in one new transaction. The ports list passed in is changed by this
        /// method: ports already stored are removed from it.
        /// </summary>
        public static void p_SetDiscoverConfiguration(DaysOfWeek browserDow, DateTime browserRunAt, DaysOfWeek networkDow, DateTime networkRunAt, bool udpProbeEnabled, bool tcpProbeEnabled, bool wmiProbeEnabled, bool registryProbeEnabled, bool scmProbeEnabled, List<int> ports)
        {
            // Both schedules are loaded before the transaction and connection are opened. Only
            // their days, run time and interval flag are changed; all other fields keep their
            // stored values.
            JobSchedule browser = p_GetJobSchedule(JobType.DiscoverInstancesBrowserService, 0);
            JobSchedule network = p_GetJobSchedule(JobType.DiscoverInstancesNetworkScan, 0);
            // Setting UseInterval to false makes each schedule run on the given days at RunAtTime.
            browser.UseInterval = false;
            browser.Days = browserDow;
            browser.RunAtTime = browserRunAt;
            network.UseInterval = false;
            network.Days = networkDow;
            network.RunAtTime = networkRunAt;

            // Everything inside this block commits together. If any step throws, Complete is
            // skipped and nothing is kept.
            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.RequiresNew))
            {
                using (ISqlConnection connection = OpenConnection())
                {
                    p_UpdateJobSchedule(connection, browser);
                    p_UpdateJobSchedule(connection, network);

                    // the active directory schedule follows the network scan schedule
                    network.JobType = JobType.DiscoverInstancesActiveDirectory;
                    // This reuses the network schedule object with only its JobType changed, so it
                    // has to come after the network update above. Moving this line earlier would
                    // save the network schedule as Active Directory.
                    p_UpdateJobSchedule(connection, network);

                    // Each position holds Y or N for one probe, in the order udp, tcp, wmi,
                    // registry, scm. All five are overwritten, so the starting "YYYNN" never
                    // survives. For example, udp, tcp and scm on with wmi and registry off gives
                    // "YYNNY".
                    StringBuilder opt = new StringBuilder("YYYNN");
                    opt[0] = udpProbeEnabled ? 'Y' : 'N';
                    opt[1] = tcpProbeEnabled ? 'Y' : 'N';
                    opt[2] = wmiProbeEnabled ? 'Y' : 'N';
                    opt[3] = registryProbeEnabled ? 'Y' : 'N';
                    opt[4] = scmProbeEnabled ? 'Y' : 'N';
                    p_AddProductConfig(connection, new ProductConfig("DEFAULT_DISCOVERY_OPTIONS", opt.ToString()));

                    SqlParameter pUdp = SqlServerHelper.NewParameter("@scan_browser", SqlDbType.Bit, udpProbeEnabled);
                    SqlParameter pTcp = SqlServerHelper.NewParameter("@scan_tcp", SqlDbType.Bit, tcpProbeEnabled);
                    SqlParameter pWmi = SqlServerHelper.NewParameter("@scan_wmi", SqlDbType.Bit, wmiProbeEnabled);
                    SqlParameter pReg = SqlServerHelper.NewParameter("@scan_registry", SqlDbType.Bit, registryProbeEnabled);
                    SqlParameter pScm = SqlServerHelper.NewParameter("@scan_scm", SqlDbType.Bit, scmProbeEnabled);

                    // The same five flags are also sent to p_UpdateDiscoverIpRangeOptions.
                    SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_UpdateDiscoverIpRangeOptions", pUdp, pTcp, pReg, pWmi, pScm);

                    // update the probe ports. delete the old ones and keep what is not already
                    // saved. add the new ones we didn't otherwise have before.

                    // delete the missing ports
                    List<int> removePorts = new List<int>();
                    // The stored ports are compared with the requested ones. For example, stored
                    // {80, 445, 1433} and requested {1433, 5022}: 1433 is dropped from ports and
                    // kept, 80 and 445 go to removePorts, and 5022 is added below.
                    List<DiscoverPort> oldPorts = p_GetDiscoverPorts(connection);
                    foreach (DiscoverPort oldPort in oldPorts)
                    {
                        // A stored port that is also requested is left as it is, so it keeps its
                        // current enabled flag even if that is off. If a port is listed twice,
                        // List.Remove drops only one copy, and the other is passed to
                        // p_AddDiscoverPort below.
                        if (ports.Contains(oldPort.Port))
                            ports.Remove(oldPort.Port);
                        else
                            removePorts.Add(oldPort.Port);
                    }
                    // Deletion is skipped when nothing is to be removed, so no empty XML list is
                    // sent.
                    if (removePorts.Count > 0)
                        p_DeleteDiscoverPorts(connection, removePorts);

                    // add new port one at a time
                    if (ports.Count > 0)
                    {
                        foreach (int port in ports)
                        {
                            // New ports are always added as enabled.
                            p_AddDiscoverPort(connection, port, true);
                        }
                    }


                }

                // Complete is called after the connection is disposed, and only if every step
                // above returned.
                ts.Complete();
            }
        }

        public static int p_InsertDiscoverIpRange(DiscoverIpRange iprange)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                return p_InsertDiscoverIpRange(connection, iprange);
            }
        }

        public static int p_InsertDiscoverIpRange(ISqlConnection connection, DiscoverIpRange iprange)
        {
            long sLong = iprange.ToLong(iprange.StartAddress);
            long eLong = iprange.ToLong(iprange.EndAddress);
            // Equal start and end addresses are allowed, giving a range of one address.
            if (eLong < sLong)
                throw new ArgumentOutOfRangeException(@"End address must be equal to or higher than the start address");

            SqlParameter pStart = SqlServerHelper.NewParameter("@iprange_start", SqlDbType.BigInt, sLong);
            SqlParameter pEnd = SqlServerHelper.NewParameter("@iprange_end", SqlDbType.BigInt, eLong);
            SqlParameter pEnabled = SqlServerHelper.NewParameter("@enabled", SqlDbType.Bit, iprange.Enabled);
            SqlParameter pUser = SqlServerHelper.NewParameter("@user", SqlDbType.NVarChar, iprange.UserName ?? (object)DBNull.Value);
            SqlParameter pPassword = SqlServerHelper.NewParameter("@password", SqlDbType.NVarChar, iprange.GetEncryptedPassword() ?? (object) DBNull.Value);

            SqlParameter pScanBrowser = SqlServerHelper.NewParameter("@scan_browser", SqlDbType.Bit, iprange.ScanBrowser);
            SqlParameter pScanTcp = SqlServerHelper.NewParameter("@scan_tcp", SqlDbType.Bit, iprange.ScanTcp);
            SqlParameter pScanWmi = SqlServerHelper.NewParameter("@scan_wmi", SqlDbType.Bit, iprange.ScanWmi);
            SqlParameter pScanReg = SqlServerHelper.NewParameter("@scan_registry", SqlDbType.Bit, iprange.ScanRegistry);
            SqlParameter pScanScm = SqlServerHelper.NewParameter("@scan_scm", SqlDbType.Bit, iprange.ScanScm);
            
            // Output parameter that the procedure fills with a result code, read after the call.
            SqlParameter pError = SqlServerHelper.NewParameter("@error_code", SqlDbType.Int, 4, DBNull.Value, ParameterDirection.Output);
            SqlParameter pNewId = SqlServerHelper.NewParameter("@iprange_id", SqlDbType.Int, 4, DBNull.Value, ParameterDirection.Output);

            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_InsertDiscoverIpRange", pStart, pEnd, pEnabled, pUser, pPassword, 
                pScanBrowser, pScanTcp, pScanReg, pScanWmi, pScanScm, pError, pNewId);

            // Codes 1 to 3 mean the new range overlaps an existing one: the start, the end, or the
            // range as a whole. Any other code, including 0, falls through and the new id is
            // returned. A NULL code would make the int cast throw.
            switch ((int)pError.Value)
            {
                case 1: throw new ApplicationException(@"The start address of the range overlaps with another range");
                case 2: throw new ApplicationException(@"The end address of the new range overlaps with another range");
                case 3: throw new ApplicationException(@"The address range is conflicts with another address range");
            }

            return (int) pNewId.Value;
        }

        public static void p_UpdateDiscoverIpRange(DiscoverIpRange iprange)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_UpdateDiscoverIpRange(connection, iprange);
            }
        }

        public static void p_UpdateDiscoverIpRange(ISqlConnection connection, DiscoverIpRange iprange)
        {
            long sLong = iprange.ToLong(iprange.StartAddress);
            long eLong = iprange.ToLong(iprange.EndAddress);
            if (eLong < sLong)
                throw new ArgumentOutOfRangeException(@"End address must be equal to or higher than the start address");

            // The Id is sent as it is, with no zero-to-NULL conversion as in the domain save, so
            // it must name an existing range.
            SqlParameter pId = SqlServerHelper.NewParameter("@iprange_id", SqlDbType.Int, iprange.Id);
            SqlParameter pStart = SqlServerHelper.NewParameter("@iprange_start", SqlDbType.BigInt, sLong);
            SqlParameter pEnd = SqlServerHelper.NewParameter("@iprange_end", SqlDbType.BigInt, eLong);
            SqlParameter pEnabled = SqlServerHelper.NewParameter("@enabled", SqlDbType.Bit, iprange.Enabled);
            SqlParameter pUser = SqlServerHelper.NewParameter("@user", SqlDbType.NVarChar, iprange.UserName ?? (object)DBNull.Value);
            SqlParameter pPassword = SqlServerHelper.NewParameter("@password", SqlDbType.NVarChar, iprange.GetEncryptedPassword() ?? (object)DBNull.Value);
            
            SqlParameter pScanBrowser = SqlServerHelper.NewParameter("@scan_browser", SqlDbType.Bit, iprange.ScanBrowser);
            SqlParameter pScanTcp = SqlServerHelper.NewParameter("@scan_tcp", SqlDbType.Bit, iprange.ScanTcp);
            SqlParameter pScanWmi = SqlServerHelper.NewParameter("@scan_wmi", SqlDbType.Bit, iprange.ScanWmi);
            SqlParameter pScanReg = SqlServerHelper.NewParameter("@scan_registry", SqlDbType.Bit, iprange.ScanRegistry);
            SqlParameter pScanScm = SqlServerHelper.NewParameter("@scan_scm", SqlDbType.Bit, iprange.ScanScm);

            SqlParameter pError = SqlServerHelper.NewParameter("@error_code", SqlDbType.Int, 4, DBNull.Value, ParameterDirection.Output);

            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_UpdateDiscoverIpRange", pId, pStart, pEnd, pEnabled, pUser, pPassword,
                pScanBrowser, pScanTcp, pScanReg, pScanWmi, pScanScm, pError);

            // Codes 1 to 3 throw ApplicationException after the call has already run. Other codes
            // return normally.
            switch ((int)pError.Value)
            {
                case 1: throw new ApplicationException(@"The start address of the range overlaps with another range");
                case 2: throw new ApplicationException(@"The end address of the new range overlaps with another range");
                case 3: throw new ApplicationException(@"The address range conflicts with another address range");
            }
        }

        public static void p_UpdateDiscoverIpRangeLastScanned(int rangeId, DateTime? lastRun)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_UpdateDiscoverIpRangeLastScanned(connection, rangeId, lastRun);
            }
        }

        /// <summary>
        /// Writes a range's last scan time. A null lastRun is stored as NULL.
        /// </summary>
        public static void p_UpdateDiscoverIpRangeLastScanned(ISqlConnection connection, int rangeId, DateTime? lastRun)
        {
            SqlParameter pRangeId = SqlServerHelper.NewParameter("@iprange_id", SqlDbType.Int, rangeId);
            SqlParameter pLastRun = SqlServerHelper.NewParameter("@last_scanned", SqlDbType.DateTime, lastRun.HasValue ? lastRun.Value : (object)DBNull.Value);
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_UpdateDiscoverIpRangeLastScan", pRangeId, pLastRun);
        }

        public static void p_DeleteDiscoverIpRanges(int[] rangeIds)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_DeleteDiscoverIpRanges(connection, rangeIds);
            }
        }

        /// <summary>
        /// Deletes all listed range ids in one call by passing them as XML. For example, ids 3 and
        /// 7 give "&lt;Ids&gt;&lt;Id&gt;3&lt;/Id&gt;&lt;Id&gt;7&lt;/Id&gt;&lt;/Ids&gt;".
        /// </summary>
        public static void p_DeleteDiscoverIpRanges(ISqlConnection connection, int[] rangeIds)
        {
            StringBuilder sxml = new StringBuilder("<Ids>");
            foreach (int id in rangeIds)
                sxml.AppendFormat(@"<Id>{0}</Id>", id);
            sxml.Append("</Ids>");

            SqlParameter pXml = SqlServerHelper.NewParameter("@ids", SqlDbType.NVarChar, sxml.ToString());
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, "p_DeleteDiscoverIpRanges", pXml);
        }

        /// <summary>
        /// Opens a connection, deletes the given domains through the connection overload, and
        /// disposes the connection.
        /// </summary>
        public static void p_DeleteDiscoverDomains(int[] domainIds)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                p_DeleteDiscoverDomains(connection, domainIds);
            }
        }

    }
}
