using System.Threading.Tasks;

namespace Docker.ApiServices.StateMachines
{
    public class RunningState : EngineState
    {
        public RunningState() : base(Task.CompletedTask)
        {
        }
    }
}
