using System.Threading.Tasks;
using Docker.Core.Di;

namespace Docker.ApiServices.StateMachines
{
    [ImplementedBy(typeof(EngineStateMachine))]
    public interface IEngineStateMachine
    {
        EngineState CurrentState { get; }
        Task StartAsync();
        Task StopAsync();
        Task DestroyAsync(bool keepData);
        void StartProxy();
    }
}
