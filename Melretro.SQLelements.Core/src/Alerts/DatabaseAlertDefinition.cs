using System;

using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Services.Jobs;

using JetBrains.Annotations;

using TracerX;

namespace Melretro.SQLelements.Core.Alerts
{
    /// <summary>
    ///   Represents a database alert
    /// </summary>
    internal abstract class DatabaseAlertDefinition : BulkAlertDefinition
    {
        /// <summary>
        /// Sentinel date treated as "never run" for CHECKDB alongside DateTime.MinValue.
        /// </summary>
        protected static readonly DateTime CHECKDB_DEFAULT_DATE = new DateTime(1900, 1, 1);

        protected static Logger _logX = Logger.GetLogger("DatabaseAlertDefinition");

        /// <summary>
        ///   evaluate this metric value against our threshold and return appropriate severity
        /// </summary>
        /// <param name = "instance">instance being evaluated</param>
        /// <param name = "database_id">database id</param>
        /// <param name = "database">database</param>
        /// <param name = "value">value of the thing</param>
        /// <returns>the severity</returns>
        internal abstract Severity Evaluate([NotNull] Repository.Data.Instance instance, int database_id,
                                            [NotNull] Interfaces.IDatabase database, out double? value);

        /// <summary>
        ///   Process the alert definition
        /// </summary>
        /// <param name = "instance">instance we are checking</param>
        /// <param name = "database_id">database id being processed</param>
        /// <param name = "database">database being processed</param>
        /// <param name="jobType">job type</param>
        internal void Process([NotNull] Repository.Data.Instance instance, int database_id, [NotNull] Interfaces.IDatabase database, JobType jobType)
        {
            // Exceptions are swallowed so one bad database does not stop processing of the rest;
            // this includes the ArgumentException from a wrong database type.
            try
            {
                double? value;
                Severity severity = Evaluate(instance, database_id, database, out value);
                if (!IsEnabled || severity == Severity.OK)
                {
                    Clear(instance, database_id, database);
                    return;
                }

                Raise(instance, database_id, database, severity, value, jobType);
            }
            catch
            {
                // parsing or something like that, fail silently for now
            }
        }

        /// <summary>
        ///   clear and repository stuff for this alert
        /// </summary>
        /// <param name = "instance">instance being evaluated</param>
        /// <param name="database_id">database id being processed</param>
        /// <param name = "database">database</param>
        protected virtual void Clear([NotNull] Repository.Data.Instance instance, int database_id, [NotNull] Interfaces.IDatabase database)
        {
            // Keyed by instance and database ID, so each database holds its own alert per metric.
            var key = new AlertKey(instance.ID, database_id);
            bool cleared = AlertManager.Default.RemoveAlert(key, _metric);
            if (cleared)
            {
                UpdateRepository(new Alert(key, _metric, Severity.OK));
            }
        }

        /// <summary>
        ///   raise and obviously repository stuff for this alert
        /// </summary>
        /// <param name = "instance">instance</param>
        /// <param name="database_id">database id being processed</param>
        /// <param name = "database">database</param>
        /// <param name = "severity">severity</param>
        /// <param name = "value">value</param>
        /// <param name="jobType">job type</param>
        protected virtual void Raise([NotNull] Repository.Data.Instance instance, int database_id, [NotNull] Interfaces.IDatabase database, Severity severity, double? value, JobType jobType)
        {
            var key = new AlertKey(instance.ID, database_id);
            var alert = new Alert(key, _metric, severity) {Value = value,InstanceName = instance.Name,DatabaseName = database.Name, JobType=jobType};
            Raise(alert);
        }


        protected override void UpdateRepository([NotNull] Alert alert)
        {
            try
            {
                // Database alerts are written through the database alert store.
                alert.AlertId = RepositoryManager.p_InsertUpdateDatabaseAlert(alert);
            }
            catch (Exception ex)
            {
                _logX.Error("Error inserting/updating alert: ", ex.GetFullException());
            }
        }
    }
}
