using System;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services;
using Melretro.SQLelements.Core.Services.Jobs;

namespace Melretro.Tests.Infrastructure
{
    /// <summary>
    /// A SQL stand-in registered in the SQLelements repository as the service registers an instance
    /// (InstanceManager.RegisterInstance), monitored with the sa login and WMI through OLE Automation.
    /// </summary>
    internal sealed class MonitoredInstance : IDisposable
    {
        /// <param name="productVersion">Another version for the stand-in to report; such an instance is registered
        /// as auto-registration does, without the connection check that refuses unsupported versions.</param>
        public MonitoredInstance(string productVersion = null)
        {
            Sql = new StandInSqlServer(productVersion);
            Run("EXEC sp_configure 'show advanced options', 1; RECONFIGURE; EXEC sp_configure 'Ole Automation Procedures', 1; RECONFIGURE;");
            var instance = new Instance
            {
                Name = Sql.InstanceName,
                SqlAuthToken = new SqlServerAuthToken("sa", Sql.SaPassword, SqlServerSecurityModel.User),
                UseOleForWmi = true
            };
            ID = InstanceManager.RegisterInstance(instance, productVersion == null).ID;
        }

        public StandInSqlServer Sql { get; private set; }

        public int ID { get; private set; }

        /// <summary>The instance as the repository holds it now.</summary>
        public Instance Read()
        {
            return RepositoryManager.p_GetInstanceByID(ID);
        }

        /// <summary>Runs a collection job on the instance as the scheduler's worker does, on the instance read from the repository.</summary>
        public void Perform(Func<Scheduler, Instance, BaseJob> job)
        {
            job(Scheduler.Instance, Read()).SubJobPerform();
        }

        public void Run(string tsql)
        {
            using (var connection = SqlServerHelper.OpenConnection(new SqlServerConnectionInfo(Sql.InstanceName, "master", "sa", Sql.SaPassword)))
            {
                connection.ExecuteScalar(tsql);
            }
        }

        public void Dispose()
        {
            Sql.Dispose();
        }
    }
}
