using System.Threading;
using System.Threading.Tasks;

namespace Docker.ApiServices.StateMachines
{
    /// <summary>
    /// The work of one engine; an EngineStateMachine decides when each part runs.
    /// </summary>
    public interface IContainerEngine
    {
        EngineType Type { get; }
        Task DoStartAsync(CancellationToken cancellationToken);
        Task DoStopAsync(CancellationToken cancellationToken);
        Task DoCheckPreconditionsAsync(CancellationToken cancellationToken);
        Task DoDestroyAsync(bool keepData);
        void StartProxy();
    }
}
