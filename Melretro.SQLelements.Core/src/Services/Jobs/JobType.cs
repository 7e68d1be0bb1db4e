/*
 * Kinds of job the service can run; the trailing comments mark the recurring ones.
 */
namespace Melretro.SQLelements.Core.Services.Jobs
{
    public enum JobType
    {
        /// <summary>
        /// None is zero, so an unset JobType value means no job.
        /// </summary>
        None,
        GatherInstanceConfiguration,                // recurring
        DiscoverInstancesBrowserService,
        DiscoverInstancesOdbc,
        InstanceAvailability,                       // recurring
        DatabaseAvailability,
        GatherInstanceCapacity,                     // recurring
        GatherInstancePerformance,                  // recurring
        GroomRepository,                            
        GatherInstanceVersion,
        DiscoverDomains,
        DiscoverInstancesActiveDirectory,
        DiscoverInstancesNetworkScan
    }
}
