/*
 * Serializable list of WebDashboardInstance items for the web dashboard. The conversion
 * constructor wraps each DashboardInstance of a repository collection, keeping its order.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Enums;
using Melretro.SQLelements.Core.Alerts;


namespace Melretro.SQLelements.Service.DataContracts.v1
{
    /// <summary>
    /// Collection of Servers to be returned by REST
    /// </summary>
    [CollectionDataContract]
    public class WebDashboardInstanceCollection : List<WebDashboardInstance>
    {
        public WebDashboardInstanceCollection()
        {
        }

        internal WebDashboardInstanceCollection(DashboardInstanceCollection c)
        {
            // A null source collection leaves the list empty rather than throwing.
            if (c == null)
                return;
            foreach (DashboardInstance d in c)
            {
                // Exactly one entry is added per source item, so counts match the repository
                // collection.
                this.Add(new WebDashboardInstance(d));
            }
        }

    }
}
