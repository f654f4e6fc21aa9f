/*
 * Declares a start from settings, a stop, and copying diagnostics into a tar file that reports
 * success.
 */
using Docker.Core;
using Docker.Core.Di;

namespace Docker.Engines.ManagedProcesses
{
    [ImplementedBy(typeof(VpnKit))]
    public interface IVpnKit
    {
        void Start(Settings settings);
        bool DownloadLogs(string destinationTarFile);
        void Stop();
    }
}
