using System.ComponentModel;

namespace Melretro.SQLelements.Core.Services.ServiceProcess
{
    /// <summary>
    /// Why the service cannot run. The numbers go on the wire as ServiceStatus.State.
    /// </summary>
    public enum ServiceState
    {
        [Description("The repository is being upgraded.")]
        upgrading,

        [Description("The service is not authorized to use the repository.")]
        unauthorized,

        [Description("The repository is not initialized.")]
        failed,

        [Description("The repository is newer than the service.")]
        downgrade,

        [Description("The repository is not available.")]
        repoUnavailable
    }
}
