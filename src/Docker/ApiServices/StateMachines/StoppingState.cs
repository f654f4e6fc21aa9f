using System.Threading.Tasks;

namespace Docker.ApiServices.StateMachines
{
    public class StoppingState : EngineState
    {
        public StoppingState(Task transition) : base(transition)
        {
        }
    }
}
