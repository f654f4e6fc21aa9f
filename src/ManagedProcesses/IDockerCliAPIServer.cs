/*
 * Declares start and stop, with DockerCliAPIServer named as the implementation.
 */
using Docker.Core.Di;

namespace Docker.Engines.ManagedProcesses
{
    [ImplementedBy(typeof(DockerCliAPIServer))]
    public interface IDockerCliAPIServer
    {
        void Start();
        void Stop();
    }
}
