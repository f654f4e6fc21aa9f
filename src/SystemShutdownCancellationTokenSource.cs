/*
 * Exposes the base token and Cancel through the shutdown interface by delegating to
 * CancellationTokenSource.
 */
using System.Threading;

namespace Docker.Engines
{
    public class SystemShutdownCancellationTokenSource : CancellationTokenSource, ISystemShutdownCancellationTokenSource
    {
        CancellationToken ISystemShutdownCancellationTokenSource.Token => Token;

        void ISystemShutdownCancellationTokenSource.Cancel() => Cancel();
    }
}
