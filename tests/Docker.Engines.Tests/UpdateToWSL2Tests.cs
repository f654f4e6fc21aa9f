/*
 * Tests how UpdateToWSL2.PromptForUpdateIfNeededAsync chooses between the Hyper-V state machine
 * and the WSL 2 one, using the World's settings, OS info, prompt and analytics. The constructor
 * marks the OS as able to run WSL 2, so with default settings every condition for asking holds and
 * each test changes only what it checks. The method returns the machine that should run, and
 * Prompt.Asks shows whether the user was asked.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Docker.ApiServices.Analytics;
using Docker.ApiServices.StateMachines;
using Docker.Core;
using Docker.WPF;
using Xunit;

namespace Docker.Engines.Tests
{
    public class UpdateToWSL2Tests : IDisposable
    {
        private readonly World _world = new World();
        private readonly EngineStateMachine _current;
        private readonly EngineStateMachine _wsl;

        public UpdateToWSL2Tests()
        {
            _world.OsInfo.CanRunWSL2 = true;
            _current = new EngineStateMachine(_world.HyperV, _world.Sink);
            _wsl = new EngineStateMachine(new NoopLinuxWSL2Engine(), _world.Sink);
        }

        public void Dispose() => _world.Dispose();

        /// <summary>
        /// Each case breaks exactly one condition: the skip flag set, WSL already enabled, Windows
        /// containers in use, or an OS that cannot run WSL 2. The other flags stay false and
        /// CanRunWSL2 stays true.
        /// </summary>
        [Theory]
        [InlineData("skip")]
        [InlineData("wsl")]
        [InlineData("windows")]
        [InlineData("os")]
        public async Task NoPromptWhenAnyConditionFails(string failing)
        {
            _world.Settings.SaveChanges(s =>
            {
                s.SkipUpdateToWSLPrompt = failing == "skip";
                s.WslEngineEnabled = failing == "wsl";
                s.UseWindowsContainers = failing == "windows";
            });
            _world.OsInfo.CanRunWSL2 = failing != "os";

            Assert.Same(_current, await _world.UpdateToWSL2.PromptForUpdateIfNeededAsync(_current, _wsl));
            Assert.Equal(0, _world.Prompt.Asks);
        }

        [Fact]
        public async Task AcceptedStopsAndDestroysTheCurrentEngineKeepingItsDataAndGivesTheWslMachine()
        {
            // The current engine is running first, so the accepted answer has to stop and destroy
            // it.
            await _current.StartAsync();
            _world.Prompt.Answer = new UpdateToWSL2PromptResult { EnableWSL2 = true };

            Assert.Same(_wsl, await _world.UpdateToWSL2.PromptForUpdateIfNeededAsync(_current, _wsl));

            Assert.True(_current.CurrentState is StoppedState);
            // The VM is stopped and its disk detached, yet the disk file must still exist in the
            // data folder.
            Assert.False(_world.Service.VmRunning);
            Assert.Null(_world.Service.VmDisk);
            Assert.True(File.Exists(_world.Disk));
            Assert.True(_world.Settings.Get().WslEngineEnabled);
            Assert.False(_world.Settings.Get().SkipUpdateToWSLPrompt);
            // Exactly these two events are tracked, in this order.
            Assert.Equal(new[] { AnalyticEvents.AskingUserForWSL2Update, AnalyticEvents.UserDidNotSelectOnWSL2Prompt }, _world.Analytics.Tracked.ToArray());
        }

        [Fact]
        public async Task NeverAskAgainIsSavedAndADeclineKeepsTheCurrentEngine()
        {
            // SkipPrompt is set while EnableWSL2 stays false, which counts as a decline.
            _world.Prompt.Answer = new UpdateToWSL2PromptResult { SkipPrompt = true };

            Assert.Same(_current, await _world.UpdateToWSL2.PromptForUpdateIfNeededAsync(_current, _wsl));

            Assert.True(_world.Settings.Get().SkipUpdateToWSLPrompt);
            Assert.False(_world.Settings.Get().WslEngineEnabled);
            Assert.Contains(AnalyticEvents.UserSelectedDoNotUpdateAndNeverAsk, _world.Analytics.Tracked);
            // The saved skip flag must stop the second call from asking, so Asks stays at one.
            Assert.Same(_current, await _world.UpdateToWSL2.PromptForUpdateIfNeededAsync(_current, _wsl));
            Assert.Equal(1, _world.Prompt.Asks);
        }
    }
}
