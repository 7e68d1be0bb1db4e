/*
 * Finds SQL Server instances advertised on the network through SQL Server Browser enumeration,
 * returns their normalized names to the base discovery job, and records each name's reported
 * version in a static dictionary. SubJobPerform then uses that dictionary to fill in the SQL
 * version of unregistered, undeleted instances that still have none. It saves each version under
 * the instances lock and marks the instance unavailable when that version does not support the
 * SqlServer feature. Until GetInstances has put something in the dictionary, SubJobPerform returns
 * without doing anything.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Linq;
using Melretro.SQLelements.Common;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;

#endregion

namespace Melretro.SQLelements.Core.Services.Jobs
{
    internal class DiscoverInstancesBrowserServiceJob : DiscoverInstancesBaseJob
    {
        private static TracerX.Logger logX =
            TracerX.Logger.GetLogger("DiscoverInstancesBrowserServiceJob");

        /// <summary>
        /// Static and case-insensitive, so it outlives each job object and versions collected in
        /// one run are still there in later runs.
        /// </summary>
        private static Dictionary<string, string> _discovered =
            new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        public DiscoverInstancesBrowserServiceJob(Scheduler scheduler, Instance instance)
            : base(scheduler, JobType.DiscoverInstancesBrowserService, instance) { }

        /// <summary>
        /// Default schedule: active, running once a day (86400 seconds) for this job's type and
        /// instance.
        /// </summary>
        public override JobSchedule GetDefaultJobSchedule()
        {
            var js = new JobSchedule
                {
                    JobType = JobType,
                    SQLInstanceID = SQLInstanceID,
                    Active = true,
                    RunEvery = JobSchedule.RunEveryDay
                };
            return js;
        }

        public override void SubJobPerform()
        {
            base.SubJobPerform();
            string version;
            var sqlVersion = SqlServerVersion.Unknown;
            try
            {
                // No discovered versions yet, so there is nothing to apply.
                if (_discovered.IsNullOrEmpty())
                {
                    return;
                }

                // Only instances that are unregistered, not deleted and still have no SqlVersion
                // are candidates.
                var instances = from i in RepositoryManager.p_GetAllInstances()
                                where !i.IsRegistered && !i.Deleted && String.IsNullOrEmpty(i.SqlVersion)
                                select i;
                foreach (var instance in instances)
                {
                    version = null;
                    // Matching is case-insensitive, so "DB01\SALES" finds an entry stored as
                    // "db01\sales"; a missing or blank version skips the instance.
                    if (_discovered.TryGetValue(instance.Name, out version) && !version.IsBlank())
                    {
                        sqlVersion = SqlServerVersion.FromVersion(version);
                        // A version string that maps to no known SqlServerVersion is skipped,
                        // leaving SqlVersion empty so a later run can try again.
                        if (SqlServerVersion.Unknown == sqlVersion)
                        {
                            continue;
                        }
                        lock (RepositoryManager.Locks.instances)
                        {
                            // must reload in case the instance has been deleted since iterating over the instances without a SQL version
                            var si = RepositoryManager.p_GetInstanceByID(instance.ID);
                            if (si == null)
                            {
                                continue;
                            }
                            // Another thread may have set the version after the snapshot above, so
                            // an existing value is never overwritten.
                            if (!String.IsNullOrEmpty(si.SqlVersion))
                            {
                                continue;
                            }
                            si.SqlVersion = version;
                            RepositoryManager.p_UpdateInstance(si);
                        }
                        // if the productfeature sqlserver is not supported we need to flag the instance that it's no good
                        if (!SqlServerVersion.IsFeatureSupported(ProductFeature.SqlServer, sqlVersion))
                        {
                            // Reached only for instances whose version was just saved, and it runs
                            // outside the lock.
                            RepositoryManager.p_UpdateInstanceAvailability(instance.ID, AvailabilityStatus.Unavailable);
                        }
                    }
                }
            }
                // because this is a subjob and it's running through a varying set of instances this exception will not break the base job
            catch (Exception ex)
            {
                // Any exception ends the loop, so instances after the failing one wait for the
                // next run.
                ExceptionLogger.Log(logX, "Update instance version failed", ex);
            }
        }

        protected override List<string> GetInstances()
        {
            var instances = new List<string>();

            // GetDataSources broadcasts for visible SQL Server instances and returns a table with
            // ServerName, InstanceName and Version columns.
            var sqlSources = SqlDataSourceEnumerator.Instance;
            using (var table = sqlSources.GetDataSources())
            {
                var serverName = String.Empty;
                var instanceName = String.Empty;
                foreach (DataRow rdr in table.Rows)
                {
                    serverName = rdr.ReadColumn<string>("ServerName");
                    instanceName = rdr.ReadColumn<string>("InstanceName");

                    // Rows with no server name cannot form a usable name and are dropped.
                    if (String.IsNullOrEmpty(serverName))
                    {
                        continue;
                    }

                    // A default instance has an empty InstanceName and is named by its server
                    // alone, e.g. "DB01"; a named one becomes "DB01\SALES".
                    instanceName = String.IsNullOrEmpty(instanceName) ? serverName : String.Format("{0}\\{1}", serverName, instanceName);
                    
                    // this will normalize the name. preventing (local) from being displayed
                    instanceName = SqlServerHelper.NormalizeSqlServerInstanceName(instanceName, false);

                    // Only the first version seen for a name is kept, so a duplicate row, or a
                    // changed version in a later run, does not update it.
                    if (!_discovered.ContainsKey(instanceName))
                    {
                        _discovered.Add(instanceName, rdr.ReadColumn<string>("Version"));
                    }

                    // Added even when the name was already in the dictionary, so a duplicate row
                    // yields a duplicate list entry.
                    instances.Add(instanceName);
                }
            }

            return instances;
        }
    }
}
