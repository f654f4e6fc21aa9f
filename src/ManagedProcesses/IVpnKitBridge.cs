/*
 * Declares a plain start, a start bound to one WSL distro, and a stop.
 */
using Docker.Core.Di;

namespace Docker.Engines.ManagedProcesses
{
    [ImplementedBy(typeof(VpnKitBridge))]
    public interface IVpnKitBridge
    {
        void Start();
        void StartWsl(string distro);
        void Stop();
    }
}
