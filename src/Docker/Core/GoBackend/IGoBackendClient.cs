using System.Threading.Tasks;

namespace Docker.Core.GoBackend
{
    /// <summary>
    /// The program's backend, which takes the engine's events and owns the daemon options and the VM's pause.
    /// </summary>
    public interface IGoBackendClient
    {
        Task PushEventAsync(Event e);
        Task DeleteDaemonConfigAsync(ContainerEngineMode mode);
        Task UnpauseAsync();
    }
}
