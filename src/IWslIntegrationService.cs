/*
 * Declares starting, stopping and resyncing the WSL integration, plus a trigger that restarts its
 * agent.
 */
using Docker.Core.Di;
using System.Threading.Tasks;

namespace Docker.Engines
{
    [ImplementedBy(typeof(WslIntegrationService))]
    public interface IWslIntegrationService
    {
        Task StartAsync();
        void Stop();
        void TriggerAgentRestart();
        Task ResyncAsync();
    }
}
