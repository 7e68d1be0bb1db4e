using TracerX;

using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.Types;
using Melretro.SQLelements.Core.Interfaces;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Services;
using Melretro.SQLelements.Core.Services.Jobs;

namespace Melretro.SQLelements.Core.Alerts
{
    /// <summary>
    /// This alert is not a real alert and is used only for uncategorized actionitems.
    /// </summary>
    internal class BasicActionItemDefinition : AlertDefinition
    {
        /// <summary>
        /// Left empty so these action items are never written to the repository as alerts.
        /// </summary>
        protected override void UpdateRepository(Alert alert)
        {
            // Not an actual alert.
        }
    }
}
