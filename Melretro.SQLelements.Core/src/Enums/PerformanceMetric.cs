namespace Melretro.SQLelements.Core.Enums
{
    using System.ComponentModel;

    /// <summary>
    /// Every value after DiskReadsPerSec is implicit, so inserting a member in the middle shifts
    /// the number of each later member. Add new metrics at the end.
    /// </summary>
    public enum PerformanceMetric
    {
        [Description("Unknown")]
        Unknown = 0,

        #region LogicalDisk

        [Description("DiskReadsPerSec")]
        DiskReadsPerSec = 1,

        [Description("DiskWritesPerSec")]
        DiskWritesPerSec,

        [Description("AvgDiskQueueLength")]
        AvgDiskQueueLength, 

        [Description("PercentDiskTime")]
        PercentDiskTime,
        
        #endregion LogicalDisk

        #region Network

        [Description("BytesSentPerSec")]
        BytesSentPerSec,
        
        [Description("BytesReceivedPerSec")]
        BytesReceivedPerSec,
        
        [Description("PacketsSentPerSec")]
        PacketsSentPerSec,
        
        [Description("PacketsReceivedPerSec")]
        PacketsReceivedPerSec, 
        
        #endregion Network

        #region Process

        [Description("IDProcess")]
        IDProcess,

        [Description("PercentProcessorTime")]
        PercentProcessorTime,
        
        [Description("WorkingSet")]
        WorkingSet,
        
        #endregion Process

        #region SQLServerGeneralStatistics

        /// <summary>
        /// These four descriptions drop the Instance prefix, so the description text and the member
        /// name differ.
        /// </summary>
        [Description("LoginsPerSec")]
        InstanceLoginsPerSec,

        [Description("LogoutsPerSec")]
        InstanceLogoutsPerSec,

        [Description("Transactions")]
        InstanceTransactions,

        [Description("UserConnections")]
        InstanceUserConnections,

        #endregion SQLServerGeneralStatistics

        #region SQLServerDatabases

        [Description("TransactionsPerSec")]
        DatabaseTransactionsPerSec,

        #endregion SQLServerDatabases

        #region Processor

        [Description("PercentIdleTime")]
        PercentIdleTime,

        #endregion Processor

        #region Group bounds

        // The first and last metric of the disk, network and instance groups by which
        // RawPerformanceCounter counts stored samples; each bears the description of the metric
        // it names, which GetWMICounter reads. The network group is BytesSentPerSec to
        // PacketsReceivedPerSec, the instance group the four general statistics. The disk group
        // stops at PercentDiskTime: reaching PercentIdleTime would take in the network, process
        // and database metrics between, stored under adapter and database IDs that volume IDs
        // share. A volume thus never counts as fully sampled and is cooked against a second
        // sample of the same run, as a new volume is.
        [Description("DiskReadsPerSec")]
        DiskReadCurrentQueueLength = DiskReadsPerSec,

        [Description("PercentDiskTime")]
        DiskIoCurrentDiskQueueLength = PercentDiskTime,

        [Description("BytesSentPerSec")]
        NetworkBytesSentPerSec = BytesSentPerSec,

        [Description("PacketsReceivedPerSec")]
        NetworkOutputQueueLength = PacketsReceivedPerSec,

        [Description("UserConnections")]
        InstancePageFaultsPerSec = InstanceUserConnections,

        #endregion Group bounds
    }
}
