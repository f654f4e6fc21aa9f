/*
 * Declares an asynchronous daemon wait that takes a callback reporting whether the daemon process
 * is still running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.Engines
{
    [ImplementedBy(typeof(DockerDaemonChecker))]
    public interface IDockerDaemonChecker
    {
        Task WaitAsync(Func<Task<bool>> isDaemonProcessStillRunningAsync, CancellationToken cancellationToken);
    }
}
