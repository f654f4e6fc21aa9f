/*
 * Declares three ways to start the proxy (with the VM, with a WSL distro, or on a Windows named
 * pipe) and one stop.
 */
using Docker.Core;
using Docker.Core.Di;

namespace Docker.Engines.ManagedProcesses
{
    [ImplementedBy(typeof(ApiProxy))]
    public interface IProxyProcess
    {
        void StartWithVm(Settings settings);
        void StartWithWsl(Settings settings, string distro);
        void StartWinNamedPipe(Settings settings);
        void Stop();
    }
}
