using System;
using System.Net;
using Melretro.SQLelements.Common.SqlServer;
using CoreSqlServerConnectionInfo = Melretro.CoreServices.Repository.SqlServer.SqlServerConnectionInfo;
using CoreSqlServerHelper = Melretro.CoreServices.Repository.Helpers.SqlServerHelper;

namespace Melretro.SQLelements.Common.Helpers
{
    /// <summary>
    /// The SQL Server helpers SQLelements calls, on its own connection types; the work is done by
    /// the CoreServices repository's SqlServerHelper.
    /// </summary>
    public static class SqlServerHelper
    {
        /// <summary>
        /// Builds the connection string for the info. An impersonated connection logs on with
        /// integrated security, as the Windows account being impersonated.
        /// </summary>
        public static string BuildConnectionString(SqlServerConnectionInfo info)
        {
            ArgumentHelper.AssertNotNull(info, "connectionInfo");

            var securityModel = info.SecurityModel == SqlServerSecurityModel.IntegratedWindowsImpersonation ? SqlServerSecurityModel.Integrated : info.SecurityModel;
            return CoreSqlServerHelper.BuildConnectionString(new CoreSqlServerConnectionInfo(info.InstanceName, info.DatabaseName, securityModel, info.SqlUsername, info.SqlPassword)
            {
                ApplicationName = info.ApplicationName,
                ConnectionTimeout = info.ConnectionTimeout,
                Pooled = info.Pooled,
                MaxPoolSize = info.MaxPoolSize,
                DisableNetworkResolution = info.DisableNetworkResolution
            });
        }

        /// <summary>
        /// True for this computer's own name, "(local)" or "."; a name with an instance part
        /// (machine\instance, .\instance) is not local.
        /// </summary>
        public static bool IsLocalInstance(string instanceName)
        {
            if (String.IsNullOrEmpty(instanceName) || instanceName.IndexOf('\\') >= 0)
            {
                return false;
            }

            string host = instanceName.Trim();
            return host == "." ||
                host.Equals("(local)", StringComparison.OrdinalIgnoreCase) ||
                host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                host.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
