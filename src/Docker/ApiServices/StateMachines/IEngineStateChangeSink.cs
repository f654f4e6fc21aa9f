namespace Docker.ApiServices.StateMachines
{
    /// <summary>
    /// Learns each state that an engine's state machine enters.
    /// </summary>
    public interface IEngineStateChangeSink
    {
        void Post(IEngineStateMachine stateMachine, EngineState state);
    }
}
