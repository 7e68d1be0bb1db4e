/*
 * Extends Instance with the names and IDs of its active and passive host servers. The reader
 * constructor first lets the base constructor load the instance row and its credentials, then
 * reads four extra columns from the same row.
 */
using System;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Core.Repository.Data
{
    [Serializable]
    class InstanceWithHostNames : Instance
    {
        public string ActiveServerName { get; set; }
        public int ActiveServerID { get; set; }
        public string PassiveServerName { get; set; }
        public int PassiveServerID { get; set; }

        /// <summary>
        /// Mirrors the base default so that new instances start enabled.
        /// </summary>
        public InstanceWithHostNames()
        {
            Enabled = true;
        }
        
        public InstanceWithHostNames(SqlDataReader r) : base(r)
        {
            ActiveServerName = r.ReadColumn<string>("active_server_name");
            ActiveServerID = r.ReadColumn<int>("active_server_id");
            PassiveServerName = r.ReadColumn<string>("passive_server_name");
            PassiveServerID = r.ReadColumn<int>("passive_server_id");
        }
    }

}
