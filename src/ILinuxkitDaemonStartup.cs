/*
 * Declares a timed, cancellable startup wait that can optionally take a WSL distro task, which
 * defaults to null.
 */
using Docker.Core.Di;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.Engines
{
    [ImplementedBy(typeof(LinuxkitDaemonStartup))]
    public interface ILinuxkitDaemonStartup
    {
        Task WaitAsync(TimeSpan timeout, CancellationToken cancellationToken, Task wslDistroTask = null);
    }
}
