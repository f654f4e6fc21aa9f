// Stand-in for the caller's listener of engine states (IEngineStateChangeSink): keeps each posted state with
// its state machine, and hands it to the action given, if any.
using System;
using System.Collections.Concurrent;
using Docker.ApiServices.StateMachines;

namespace Docker.Stubs.Hosts
{
    public class EngineStateChangeSink : IEngineStateChangeSink
    {
        private readonly Action<IEngineStateMachine, EngineState> _onPost;

        public EngineStateChangeSink(Action<IEngineStateMachine, EngineState> onPost = null)
        {
            _onPost = onPost;
        }

        public ConcurrentQueue<(IEngineStateMachine Machine, EngineState State)> Posts { get; } = new ConcurrentQueue<(IEngineStateMachine, EngineState)>();

        public void Post(IEngineStateMachine stateMachine, EngineState state)
        {
            Posts.Enqueue((stateMachine, state));
            _onPost?.Invoke(stateMachine, state);
        }
    }
}
