/*
 * Tests EngineStateMachine against TestEngine, which records each engine step it receives, and
 * EngineStateChangeSink, whose posted states are read back by type name through States. A second
 * start while running adds nothing. A failing start leaves FailedState holding the thrown
 * exception. A stop issued while start is blocked cancels the start and ends in StoppedState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Docker.ApiServices.StateMachines;
using Docker.Stubs.Hosts;
using Xunit;

namespace Docker.Engines.Tests
{
    public class EngineStateMachineTests
    {
        /// <summary>
        /// Only the three engine steps are implemented explicitly; everything else comes from
        /// NoopEngine. StartError makes DoStartAsync throw after recording "start". BlockStart
        /// makes it wait until its token is cancelled.
        /// </summary>
        private class TestEngine : NoopEngine, IContainerEngine
        {
            public readonly List<string> Calls = new List<string>();
            public Exception StartError;
            public bool BlockStart;

            Task IContainerEngine.DoCheckPreconditionsAsync(CancellationToken cancellationToken)
            {
                Calls.Add("preconditions");
                return Task.CompletedTask;
            }

            async Task IContainerEngine.DoStartAsync(CancellationToken cancellationToken)
            {
                Calls.Add("start");
                // Task.Delay with Timeout.Infinite never finishes by itself, so only cancellation
                // of the machine's token ends it, and the cancellation throws before StartError is
                // checked.
                if (BlockStart) await Task.Delay(Timeout.Infinite, cancellationToken);
                if (StartError != null) throw StartError;
            }

            Task IContainerEngine.DoStopAsync(CancellationToken cancellationToken)
            {
                Calls.Add("stop");
                return Task.CompletedTask;
            }
        }

        private readonly EngineStateChangeSink _sink = new EngineStateChangeSink();
        private readonly TestEngine _engine = new TestEngine();
        private readonly EngineStateMachine _machine;

        /// <summary>
        /// Type names of the posted states in post order, so the assertions compare plain string
        /// arrays.
        /// </summary>
        private string[] States => _sink.Posts.Select(p => p.State.GetType().Name).ToArray();

        public EngineStateMachineTests()
        {
            _machine = new EngineStateMachine(_engine, _sink);
        }

        [Fact]
        public async Task StartChecksPreconditionsThenStartsAndPostsEachState()
        {
            Assert.True(_machine.CurrentState is StoppedState);
            await _machine.StartAsync();
            // The second StartAsync, made while already running, adds no engine call and no posted
            // state, as the two Equal assertions below check.
            await _machine.StartAsync();

            Assert.True(_machine.CurrentState is RunningState);
            Assert.Equal(new[] { "preconditions", "start" }, _engine.Calls);
            Assert.Equal(new[] { "StartingState", "RunningState" }, States);
        }

        [Fact]
        public async Task FailedStartLeavesItFailedAndRethrows()
        {
            _engine.StartError = new InvalidOperationException("boom");

            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => _machine.StartAsync());

            Assert.Equal("boom", e.Message);
            // Assert.Same proves that FailedState keeps the very exception object thrown by
            // DoStartAsync, the same object that reached the caller.
            Assert.Same(e, Assert.IsType<FailedState>(_machine.CurrentState).Error);
            Assert.Equal(new[] { "StartingState", "FailedState" }, States);
        }

        [Fact]
        public async Task StopDuringStartCancelsItAndEndsStopped()
        {
            _engine.BlockStart = true;
            // StartAsync is not awaited. With BlockStart the start stays pending, so CurrentState
            // can be read mid-start as StartingState.
            var start = _machine.StartAsync();
            var starting = _machine.CurrentState;
            Assert.True(starting is StartingState);

            await _machine.StopAsync();

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => start);
            // The StartingState object is itself awaitable and ends cancelled like the start task.
            // The posts show the machine passes through FailedState before StoppingState and
            // StoppedState, and the engine's stop step still runs.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await starting);
            Assert.True(_machine.CurrentState is StoppedState);
            Assert.Equal(new[] { "preconditions", "start", "stop" }, _engine.Calls);
            Assert.Equal(new[] { "StartingState", "FailedState", "StoppingState", "StoppedState" }, States);
        }
    }
}
