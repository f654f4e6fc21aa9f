using System;
using System.Threading.Tasks;

namespace Docker.ApiServices.StateMachines
{
    /// <summary>
    /// A start or stop that failed or was cancelled; Error tells why.
    /// </summary>
    public class FailedState : EngineState
    {
        public FailedState(Exception error) : base(Task.CompletedTask)
        {
            Error = error;
        }

        public Exception Error { get; }

        public override string ToString()
        {
            return $"{base.ToString()}: {Error.Message}";
        }
    }
}
