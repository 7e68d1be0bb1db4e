namespace Melretro.SQLelements.Core.Enums
{
    using System;
    using System.ComponentModel;

    /// <summary>
    /// This equates to the *status*, not the availability, of the database. 
    /// The database may both be online and available, and be in the middle of a restore.
    /// </summary>
    [Flags]
    [Serializable]
    public enum DatabaseStatus
    {
        /// <summary>
        /// The database is online and normally accessible for user activity.
        /// </summary>
        [Description("Normal")]
        Normal                          = 0x00000000,

        /// <summary>
        /// SQL Server 2000 only
        /// </summary>
        [Description("Undetermined")]
        Undetermined                    = 0x00000004,

        /// <summary>
        /// SQL Server 2000 only
        /// </summary>
        [Description("Restoring Mirror")]
        RestoringMirror                 = 0x00000008,
        
        /// <summary>
        /// SQL Server 2000 only
        /// </summary>
        [Description("Standby")]
        Standby                         = 0x00000010,

        /// <summary>
        /// SQL Server 2000 only
        /// </summary>
        [Description("Restoring")]
        Loading                         = 0x00000020,

        /// <summary>
        /// SQL Server 2000 only
        /// </summary>
        [Description("Recovery Pending")]
        PreRecovery                     = 0x00000040,

        /// <summary>
        /// SQL Server 2000 only
        /// </summary>
        [Description("Recovering")]
        Recovering                      = 0x00000080,
        
        /// <summary>
        /// SQL Server 2000 only
        /// </summary>
        [Description("Suspect")]
        Suspect                         = 0x00000100,
        
        /// <summary>
        /// The database was closed cleanly when it was taken offline. If an unscheduled server restart is performed while a database is offline, databases that were taken offline cleanly are not recovered at server restart.
        /// </summary>
        [Description("Offline")]
        Offline                         = 0x00000200,
        
        /// <summary>
        /// The database is available for select operations (reports) so that while the content is available, it cannot be altered.
        /// </summary>
        [Description("Read Only")]
        ReadOnly                        = 0x00000400,

        /// <summary>
        /// The database is not available for normal use. Only members of the db_owner, dbcreator, or sysadmin roles can use the database.
        /// </summary>
        [Description("DBO Use Only")]
        DboUseOnly                      = 0x00000800,

        /// <summary>
        /// The database currently is being accessed by a restore operation or a database backup operation, for example.
        /// </summary>
        [Description("Single User")]
        SingleUser                      = 0x00001000,
        
        /// <summary>
        /// SQL Server 2000 only
        /// </summary>
        [Description("Inaccessible")]
        Inaccessible                    = 0x00002000,

        /// <summary>
        /// Emergency mode allows only members of the sysadmin role to access specified database. Access is limited to one user. 
        /// The database is in a state in which information might be missing or transactionally inconsistent and cannot be recovered. 
        /// This state is typically used to repair a suspect database
        /// </summary>
        [Description("Emergency Mode")]
        EmergencyMode                   = 0x00008000,
        
        /// <summary>
        /// SQL Server 2012 and newer.
        /// The database is online as read-only Always On secondary database
        /// Typically happens after Failover where DB is no longer primary.
        /// </summary>
        [Description("Read-Intent only availability replica")]
        ReadOnlyAvailabilityReplica     = 0x00010000,

        /// <summary>
        /// SQL Server 2012 and newer
        /// The database was previously a secondary Always On availability database and is in a RESOLVING state. 
        /// In a RESOLVING state, the database cannot be accessed. This state may persist when the database fails or if database replication failed.
        /// </summary>
        [Description("Unreadable availability replica")]
        UnreadableAvailabilityReplica   = 0x00020000,

        /// <summary>
        /// Windows Azure SQL Database only
        /// Database was closed cleanly when it was taken offline.
        /// May need to wait for resources to become available to shutdown cleanly.
        /// </summary>
        [Description("Cleanly Shutdown")]
        CleanlyShutdown                 = 0x40000000
    }
}
