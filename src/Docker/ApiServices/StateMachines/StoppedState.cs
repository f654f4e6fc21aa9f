using System.Threading.Tasks;

namespace Docker.ApiServices.StateMachines
{
    public class StoppedState : EngineState
    {
        public StoppedState() : base(Task.CompletedTask)
        {
        }
    }
}
