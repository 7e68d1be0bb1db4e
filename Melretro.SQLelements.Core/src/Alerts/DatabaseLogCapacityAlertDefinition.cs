using TracerX;

using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core.Interfaces;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Ctrl;
using Melretro.SQLelements.Core.Services.Jobs;
using Melretro.SQLelements.Core.Services.Collectors.SQL;
using Melretro.SQLelements.Core.Repository.Types;


namespace Melretro.SQLelements.Core.Alerts
{
    /// <summary>
    /// This alert is in the database category; the alert triggers for a database who reach
    /// the log file capacity setting.
    /// </summary>
    internal class DatabaseLogCapacityAlertDefinition : DatabaseDataCapacityAlertDefinition
    {
        /// <summary>
        /// DatabaseLogCapacityAlert constructor
        /// </summary>
        /// <remarks>
        /// This constructor makes the alert evaluate the database's log files.
        /// </remarks>
        public DatabaseLogCapacityAlertDefinition()
        {
            // Only the file type differs. Evaluation, thresholds, raise and clear are inherited,
            // so capacity is used log space against the size the log files can reach.
            sqlFileType = SqlFileType.Log;
        }
    }
}
