using System.Threading.Tasks;

namespace Docker.ApiServices.StateMachines
{
    public class StartingState : EngineState
    {
        public StartingState(Task transition) : base(transition)
        {
        }
    }
}
