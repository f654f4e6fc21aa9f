using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Docker.ApiServices.StateMachines
{
    /// <summary>
    /// A state of an engine. Awaiting it waits for the transition that it stands for: a settled state
    /// completes at once, a cancelled transition throws OperationCanceledException, a failed one its
    /// exception.
    /// </summary>
    public abstract class EngineState
    {
        private readonly Task _transition;

        protected EngineState(Task transition)
        {
            _transition = transition;
        }

        public TaskAwaiter GetAwaiter()
        {
            return _transition.GetAwaiter();
        }

        public override string ToString()
        {
            return GetType().Name;
        }
    }
}
