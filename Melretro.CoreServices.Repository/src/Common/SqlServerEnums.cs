namespace Melretro.CoreServices.Common
{
    /// <summary>
    /// The recovery models ALTER DATABASE ... SET RECOVERY takes.
    /// </summary>
    public enum RecoveryModel
    {
        Simple,
        Full,
        BulkLogged
    }

    /// <summary>
    /// The state of the SQL Server Agent service as xp_servicecontrol reports it.
    /// </summary>
    public enum SqlAgentState
    {
        Unknown,
        Stopped,
        Running,
        Stopping,
        Starting,
        Failed
    }
}
