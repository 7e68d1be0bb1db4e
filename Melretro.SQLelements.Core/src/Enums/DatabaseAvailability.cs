namespace Melretro.SQLelements.Core.Enums
{
    using System.ComponentModel;
    
    /// <summary>
    /// This equates to the *availability* of the instance (we may be able to connect to the instance 
    /// even though a specific database is unavailable).
    /// </summary>
    public enum DatabaseAvailability
    {
        /// <summary>
        /// The database is online and available
        /// </summary>
        [Description("Online")]
        Online = 0,

        /// <summary>
        /// During a restore sequence, the database is unavailable. Use RESTORE with either the DATABASE or LOG option to restore a database or its transaction logs. 
        /// When the restore sequence is completed, the database is brought online by specifying WITH RECOVERY in the RESTORE statement.
        /// </summary>
        [Description("Restoring")]
        Restoring = 1,

        /// <summary>
        /// SQL Server 2000 only
        /// </summary>
        [Description("Recovering")]
        Recovering = 2,

        /// <summary>
        /// SQL Server 2000 only
        /// </summary>
        [Description("Recovery Pending")]
        RecoveryPending = 3,

        /// <summary>
        /// SQL Server 2000 only
        /// </summary>
        [Description("Suspect")]
        Suspect = 4,

        /// <summary>
        /// SQL Server 2000 only
        /// </summary>
        [Description("Emergency")]
        Emergency = 5,

        /// <summary>
        /// SQL Server 2000 only
        /// </summary>
        [Description("Offline")]
        Offline = 6,

        /// <summary>
        /// The database is upgrading
        /// </summary>
        [Description("Copying")]
        Copying = 7,

        #region Workaround
        /// <summary>
        /// This is a workaround. SQL Server doesn't have this value, but all the other values are also used internally.
        /// </summary>
        [Description("Deleted")]
        Deleted = 99,

        /// <summary>
        /// Deleted and InstanceDown lie outside the 0 to 7 range of the values above, so they
        /// cannot collide with a state collected from SQL Server. Keep any further values of this
        /// kind outside that range.
        /// </summary>
        [Description("Instance Down")]
        InstanceDown = 100,
        #endregion

    }
}
