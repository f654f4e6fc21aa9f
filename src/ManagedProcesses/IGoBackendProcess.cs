/*
 * Declares start and stop, with GoBackendProcess named as the implementation.
 */
using Docker.Core.Di;

namespace Docker.Engines.ManagedProcesses
{
    [ImplementedBy(typeof(GoBackendProcess))]
    public interface IGoBackendProcess
    {
        void Start();
        void Stop();
    }
}
