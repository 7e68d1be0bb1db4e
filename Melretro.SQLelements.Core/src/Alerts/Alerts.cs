namespace Melretro.SQLelements.Core.Alerts
{
    #region AlertMetrics

    /// <summary>
    /// Metric types that alerts can be triggered for
    /// </summary>
    public enum AlertMetrics
    {
        /// <summary>
        /// Values are fixed numbers, and 17 is unassigned. Keep existing numbers when adding
        /// metrics.
        /// </summary>
        DatabaseNeverBackupUp = 1,
        DatabaseStaleBackup = 2,
        DatabaseCheckDBNever = 3,
        DatabaseCheckDBLongTime = 4,
        DatabaseState = 5,
        DatabaseAutoShrinkEnabled = 6,
        TempdbFileSizeInconsistent = 7,
        InstanceDown = 8,
        InstanceSlow = 9,
        InstanceXpCmdShellEnabled = 10,
        InstanceOptimizeAdhocEnabled = 11,
        VolumeGettingFull = 12,
        DatabaseDataGettingFull = 13,
        DatabaseLogGettingFull = 14,
        InstanceUnableToMonitor = 15,
        InstanceUnableToMonitorHost = 16,
        InstancePartiallyMonitored = 18,
    }
    #endregion

    #region Severity

    /// <summary>
    /// Alert Severity value for alert that has been triggered
    /// </summary>
    public enum Severity
    {
        /// <summary>
        /// Ordered from least to most severe, so a higher number means a more severe alert.
        /// </summary>
        OK = 0,
        Informational = 1,
        Warning = 2,
        Critical = 3
    }
    #endregion
}
