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

        // RawPerformanceCounter groups the disk, network and instance metrics between these
        // bounds; no collector reads them.
        [Description("CurrentDiskQueueLength")]
        DiskReadCurrentQueueLength,

        [Description("CurrentDiskQueueLength")]
        DiskIoCurrentDiskQueueLength,

        [Description("BytesSentPerSec")]
        NetworkBytesSentPerSec,

        [Description("OutputQueueLength")]
        NetworkOutputQueueLength,

        [Description("PageFaultsPerSec")]
        InstancePageFaultsPerSec,

        #endregion Group bounds
    }
}
