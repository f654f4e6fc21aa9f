using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Features;

namespace Docker.Core.BackendAPI
{
    /// <summary>
    /// The privileged Windows service that drives Hyper-V and the Windows containers service.
    /// </summary>
    public interface IServiceAPIClient
    {
        Task UpdateHostsAsync(CancellationToken cancellationToken);
        Task CreateHyperVVMAsync(Settings settings, CancellationToken cancellationToken);
        Task StartHyperVVMAsync(Settings settings, CancellationToken cancellationToken);
        Task StopHyperVVMAsync(CancellationToken cancellationToken);
        Task DestroyHyperVVMAsync(Settings settings, bool keepData, CancellationToken cancellationToken);
        Task<FeatureCheckResult> CheckFeaturesAsync(CancellationToken cancellationToken, params WindowsFeature[] features);
        Task<HypervisorCheckResult> CheckHypervisorEnabled(CancellationToken cancellationToken);
        Task StartWindowsContainersAsync(Settings settings, string daemonOptions, string certsDirectory, CancellationToken cancellationToken);
        Task<bool> IsWindowsContainersServiceRunningAsync(CancellationToken cancellationToken);
        Task StopWindowsContainersAsync(CancellationToken cancellationToken);
        Task DestroyWindowsContainersAsync(Settings settings, CancellationToken cancellationToken);
        Task MoveHyperVDataFolderAsync(string from, string to);
    }
}
