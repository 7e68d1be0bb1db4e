/*
 * Carries one row of the single instance view to clients. The internal constructor copies a
 * repository SingleInstanceViewDatabase and turns its instance ID into the unified instance ID,
 * while the DataMember Order values fix the serialized member order.
 */
using System;
using System.Runtime.Serialization;
using Melretro.SQLelements.Core;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    /// <summary>
    /// One database as the single instance view lists it: sizes, availability, alerts and activity.
    /// </summary>
    [DataContract]
    public class WebSingleInstanceViewDatabase
    {
        public WebSingleInstanceViewDatabase()
        {
        }

        internal WebSingleInstanceViewDatabase(SingleInstanceViewDatabase d)
        {
            // A null row leaves every member at its default: ID 0, sizes 0.0, flags false and Name
            // null.
            if (d == null)
            {
                return;
            }

            ID = d.ID;
            Name = d.Name;
            // As in SQLDatabase, the repository's InstanceID is converted to the unified ID that
            // clients see.
            UnifiedInstanceID = InstanceManager.GetUnifiedInstanceID(d.InstanceID);
            // The three sizes are copied as the repository computes them and are not checked
            // against each other here.
            SizeMB = d.SizeMB;
            DataSizeMB = d.DataSizeMB;
            LogSizeMB = d.LogSizeMB;
            State = d.State;
            SystemDatabase = d.SystemDatabase;
            Enabled = d.Enabled;
            Availability = d.Availability;
            AvailabilityDate = d.AvailabilityDate;
            AlertCount = d.AlertCount;
            TransactionsPerSec = d.TransactionsPerSec;
            // InstanceEnabled comes from the owning instance and Enabled from the database, so the
            // two can differ.
            InstanceEnabled = d.InstanceEnabled;
            RecoveryModel = d.RecoveryModel;
        }

        [DataMember(Order = 1)]
        public int ID { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        /// <summary>
        /// The member is serialized under the name InstanceID but holds the unified ID, matching
        /// SQLDatabase.
        /// </summary>
        [DataMember(Order = 3, Name = "InstanceID")]
        public int UnifiedInstanceID { get; set; }

        [DataMember(Order = 4)]
        public double SizeMB { get; set; }

        [DataMember(Order = 5)]
        public double DataSizeMB { get; set; }

        [DataMember(Order = 6)]
        public double LogSizeMB { get; set; }

        [DataMember(Order = 7)]
        public int State { get; set; }

        [DataMember(Order = 8)]
        public bool SystemDatabase { get; set; }

        [DataMember(Order = 9)]
        public bool Enabled { get; set; }

        [DataMember(Order = 10)]
        public int Availability { get; set; }

        [DataMember(Order = 11)]
        public DateTime AvailabilityDate { get; set; }

        [DataMember(Order = 12)]
        public int AlertCount { get; set; }

        [DataMember(Order = 13)]
        public long TransactionsPerSec { get; set; }

        [DataMember(Order = 14)]
        public bool InstanceEnabled { get; set; }

        [DataMember(Order = 15)]
        public byte RecoveryModel { get; set; }
    }
}
