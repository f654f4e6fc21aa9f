using System;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;

namespace Docker.ApiServices.StateMachines
{
    /// <summary>
    /// Runs one engine's transitions one at a time, starting from stopped, and posts each new state to
    /// the sink. A stop cancels a start that is under way.
    /// </summary>
    public class EngineStateMachine : IEngineStateMachine
    {
        private readonly IContainerEngine _engine;
        private readonly IEngineStateChangeSink _stateChangeSink;
        private readonly SemaphoreSlim _transitionLock = new SemaphoreSlim(1, 1);
        private readonly ILogger _logger = new Logger(typeof(EngineStateMachine));
        private CancellationTokenSource _startCancellation = new CancellationTokenSource();
        private volatile EngineState _currentState = new StoppedState();

        public EngineStateMachine(IContainerEngine engine, IEngineStateChangeSink stateChangeSink)
        {
            _engine = engine;
            _stateChangeSink = stateChangeSink;
        }

        public EngineState CurrentState => _currentState;

        public async Task StartAsync()
        {
            await _transitionLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_currentState is RunningState) return;
                var token = _startCancellation.Token;
                await TransitionAsync(transition => new StartingState(transition), async () =>
                {
                    await _engine.DoCheckPreconditionsAsync(token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    await _engine.DoStartAsync(token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                }, new RunningState()).ConfigureAwait(false);
            }
            finally
            {
                _transitionLock.Release();
            }
        }

        public Task StopAsync()
        {
            return StopThenAsync(() => Task.CompletedTask);
        }

        public Task DestroyAsync(bool keepData)
        {
            return StopThenAsync(() => _engine.DoDestroyAsync(keepData));
        }

        public void StartProxy()
        {
            _engine.StartProxy();
        }

        /// <summary>
        /// Stops the engine unless it is stopped, then runs what follows, within one transition.
        /// </summary>
        private async Task StopThenAsync(Func<Task> then)
        {
            // Cancelled before waiting, so that a start under way gives way to the stop.
            Interlocked.Exchange(ref _startCancellation, new CancellationTokenSource()).Cancel();
            await _transitionLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!(_currentState is StoppedState))
                {
                    await TransitionAsync(transition => new StoppingState(transition),
                        () => _engine.DoStopAsync(CancellationToken.None), new StoppedState()).ConfigureAwait(false);
                }

                await then().ConfigureAwait(false);
            }
            finally
            {
                _transitionLock.Release();
            }
        }

        /// <summary>
        /// Enters the transition's state, runs its work, then enters the settled state, or the failed
        /// one when the work throws; the exception goes on to the caller.
        /// </summary>
        private async Task TransitionAsync(Func<Task, EngineState> transitionState, Func<Task> work, EngineState settledState)
        {
            var transition = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            SetState(transitionState(transition.Task));
            try
            {
                await work().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.Error($"{_engine.Type} transition failed: {e.Message}");
                SetState(new FailedState(e));
                if (e is OperationCanceledException)
                {
                    transition.SetCanceled();
                }
                else
                {
                    transition.SetException(e);
                }

                throw;
            }

            SetState(settledState);
            transition.SetResult(null);
        }

        private void SetState(EngineState state)
        {
            _currentState = state;
            _stateChangeSink.Post(this, state);
        }
    }
}
