/*
 * Models raw performance counter samples and the lists of them read from a SqlDataReader, plus a
 * list of single-instance database view rows. Each sample records an instance, metric, object,
 * value and timestamp. The Is...Counter properties sort a sample into the disk, network, instance
 * or database group according to where its metric falls in the declared PerformanceMetric order.
 * Each collection constructor drains the reader, building one element per row.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Core.Enums;

namespace Melretro.SQLelements.Core.Repository.Data
{
    [Serializable]
    class RawPerformanceCounter : ICloneable
    {
        // [raw_performance_data_id]
        public int ID { get; set; }
        public int InstanceID { get; set; }
        public PerformanceMetric Metric { get; set; }
        public int ObjectID { get; set; }
        public ulong Value { get; set; }
        public ulong Timestamp { get; set; }

        /// <summary>
        /// These range checks rely on the declared order of PerformanceMetric. Each group must stay
        /// contiguous between its first and last member, or samples are sorted into the wrong
        /// group.
        /// </summary>
        public bool IsDiskIoCounter { get { return Metric >= PerformanceMetric.DiskReadCurrentQueueLength && Metric <= PerformanceMetric.DiskIoCurrentDiskQueueLength; } }
        public bool IsNetworkIoCounter { get { return Metric >= PerformanceMetric.NetworkBytesSentPerSec && Metric <= PerformanceMetric.NetworkOutputQueueLength; } }
        public bool IsInstancePerfCounter { get { return Metric >= PerformanceMetric.InstanceLoginsPerSec && Metric <= PerformanceMetric.InstancePageFaultsPerSec; } }
        /// <summary>
        /// The database group is the single metric DatabaseTransactionsPerSec rather than a range.
        /// </summary>
        public bool IsDatabasePerfCounter { get { return Metric == PerformanceMetric.DatabaseTransactionsPerSec; } }

        public RawPerformanceCounter() 
        {

        }

        public RawPerformanceCounter(SqlDataReader r)
        {
            ID = r.ReadColumn<int>("raw_performance_data_id");
            InstanceID = r.ReadColumn<int>("instance_id");
            Metric = r.ReadColumn<PerformanceMetric>("metric_id");
            ObjectID = r.ReadColumn<int>("object_id");
            // Read as a signed long and cast to ulong. In an unchecked context a negative stored
            // value becomes a very large unsigned one; for example, -1 becomes
            // 18446744073709551615.
            Value = (ulong)r.ReadColumn<long>("value");
            Timestamp = (ulong)r.ReadColumn<long>("timestamp");
        }

        #region ICloneable Members
        public object Clone()
        {
            return this.MemberwiseClone() as RawPerformanceCounter;
        }
        #endregion

        public override int GetHashCode()
        {
            return this.ID.GetHashCode();
        }

        /// <summary>
        /// Identity is the ID alone, so samples with equal IDs are equal whatever their metric or
        /// value.
        /// </summary>
        public override bool Equals(object obj)
        {
            RawPerformanceCounter objecToCompare = obj as RawPerformanceCounter;
            if (objecToCompare == null)
                return base.Equals(obj);

            return this.ID == objecToCompare.ID;
        }
   }

    class RawPerformanceCounterCollection : List<RawPerformanceCounter>
    {
        public RawPerformanceCounterCollection()
        {
        }

        /// <summary>
        /// Consumes every remaining row, and an empty result gives an empty list.
        /// </summary>
        public RawPerformanceCounterCollection(SqlDataReader r)
            : this()
        {
            while (r.Read())
            {
                Add(new RawPerformanceCounter(r));
            }
        }
    }

    /// <summary>
    /// Uses the same pattern as the other collections, building one SingleInstanceViewDatabase per
    /// remaining reader row.
    /// </summary>
    class SingleInstanceViewDatabaseCollection : List<SingleInstanceViewDatabase>
    {
        public SingleInstanceViewDatabaseCollection()
        {
        }

        public SingleInstanceViewDatabaseCollection(SqlDataReader r)
            : this()
        {
            while (r.Read())
            {
                Add(new SingleInstanceViewDatabase(r));
            }
        }
    }

}
