/*
 * Declares the cancellable lifecycle calls (ping, Docker state query and VM resume), with
 * LifecycleClient named as the implementation through ImplementedBy.
 */
using Docker.Core.Di;
using Docker.Engines;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.ApiServices
{
    [ImplementedBy(typeof(LifecycleClient))]
    public interface ILifecycleClient
    {
        Task PingAsync(CancellationToken cancellationToken);
        Task<DockerState> GetDockerStateAsync(CancellationToken cancellationToken);
        Task VMResumeAsync(CancellationToken cancellationToken);
    }
}
