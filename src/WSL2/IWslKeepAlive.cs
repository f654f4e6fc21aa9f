/*
 * Declares one blocking call that starts work in the named distro and waits, cancellably, for it
 * to exit.
 */
using Docker.Core.Di;
using System.Threading;

namespace Docker.Engines.WSL2
{
    [ImplementedBy(typeof(WslKeepAlive))]
    public interface IWslKeepAlive
    {
        void StartAndWaitForExit(string distroName, CancellationToken cancellationToken);
    }
}
