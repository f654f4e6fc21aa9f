/*
 * Exposes one cancellation token plus a Cancel method, implemented by
 * SystemShutdownCancellationTokenSource.
 */
using Docker.Core.Di;
using System.Threading;

namespace Docker.Engines
{
    [ImplementedBy(typeof(SystemShutdownCancellationTokenSource))]
    public interface ISystemShutdownCancellationTokenSource
    {
        CancellationToken Token { get; }

        void Cancel();
    }
}
