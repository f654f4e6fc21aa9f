/*
 * Declares provisioning into a data directory, unprovisioning with an option to keep data,
 * checking whether the main distro is deployed, and terminating the distros.
 */
using Docker.Core.Di;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.Engines.WSL2
{
    [ImplementedBy(typeof(WSL2Provisioning))]
    public interface IWSL2Provisioning
    {
        Task ProvisionAsync(string dataDir, CancellationToken cancelToken);
        Task UnprovisionAsync(bool keepData);
        Task<bool> IsMainDistroDeployedAsync();
        Task TerminateDistrosAsync();
    }
}
