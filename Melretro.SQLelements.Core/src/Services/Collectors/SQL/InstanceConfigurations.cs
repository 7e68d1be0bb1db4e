namespace Melretro.SQLelements.Core.Services.Collectors.SQL
{
    /// <summary>
    /// The configuration options (sys.configurations.configuration_id) that raise alerts.
    /// </summary>
    internal enum InstanceConfigurations
    {
        OptimizeAdHocWorkloads = 1581,
        xp_cmdshell = 16390
    }
}
