/*
 * Tests the waits that decide when an engine is ready. DaemonStartup.WaitAsync reacts to statuses
 * raised from Linux, and its timeout message carries the VM's engine state and current action.
 * DockerDaemonChecker.WaitAsync polls the Docker API while a process-alive callback holds. Each
 * test gets a fresh World, disposed through IDisposable afterwards, and most start the Hyper-V VM
 * before waiting. The cases cover success, failing statuses, an already-failed VM, timeout, a
 * distro task that ends early, cancellation, and the lifecycle calls made once startup has
 * succeeded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Docker.ApiServices.Services;
using Docker.Core;
using Docker.Stubs.Hosts;
using Xunit;

namespace Docker.Engines.Tests
{
    public class DaemonWaitTests : IDisposable
    {
        private readonly World _world = new World();

        public void Dispose() => _world.Dispose();

        /// <summary>
        /// Creates and then starts the Hyper-V VM with one settings snapshot, so a booting VM
        /// exists to report a status to the startup wait.
        /// </summary>
        private async Task StartVmAsync()
        {
            var settings = _world.Settings.Get();
            await _world.Service.CreateHyperVVMAsync(settings, CancellationToken.None);
            await _world.Service.StartHyperVVMAsync(settings, CancellationToken.None);
        }

        [Fact]
        public async Task LinuxkitStartupWaitsForTheVmToReportRunningAndTheApiToAnswer()
        {
            await StartVmAsync();

            // A returned wait is not enough on its own; the assertion also checks that the last
            // status seen from Linux is Running.
            await _world.DaemonStartup.WaitAsync(TimeSpan.FromSeconds(10), CancellationToken.None);

            Assert.Equal(ContainerEngineStatus.Running, _world.StatusFromLinux.LastValue.Status);
        }

        [Theory]
        [InlineData(ContainerEngineStatus.Failed, "Failed to start")]
        [InlineData(ContainerEngineStatus.NotAnswering, "No answer from VM, aborting")]
        public async Task LinuxkitStartupFailsOnTheNextStatus(ContainerEngineStatus status, string message)
        {
            // BootStatus is set before the VM starts, so the status reported after boot is the
            // failing one. Each InlineData pairs a status with the exact DockerException message
            // WaitAsync must throw.
            _world.Service.BootStatus = status;
            await StartVmAsync();

            var e = await Assert.ThrowsAsync<DockerException>(() => _world.DaemonStartup.WaitAsync(TimeSpan.FromSeconds(10), CancellationToken.None));

            Assert.Equal(message, e.Message);
        }

        [Fact]
        public async Task LinuxkitStartupFailsAtOnceWhenTheVmHasAlreadyFailed()
        {
            // Failed is raised before any VM exists and the timeout is a full minute. A
            // DockerException here therefore shows that WaitAsync acts on a status raised earlier,
            // not only on new ones; otherwise it would end in a TimeoutException.
            _world.StatusFromLinux.Raise(new DaemonStatusReceivedFromLinux { Status = ContainerEngineStatus.Failed });

            var e = await Assert.ThrowsAsync<DockerException>(() => _world.DaemonStartup.WaitAsync(TimeSpan.FromMinutes(1), CancellationToken.None));

            Assert.Equal("Failed to start", e.Message);
        }

        [Fact]
        public async Task LinuxkitStartupTimesOutWithTheVmsState()
        {
            // A null BootStatus leaves the VM booting with no final status, so the 300 ms wait
            // runs out. The expected text shows that the timeout embeds the state and action read
            // at that moment, "starting" and "booting".
            _world.Service.BootStatus = null;
            await StartVmAsync();

            var e = await Assert.ThrowsAsync<TimeoutException>(() => _world.DaemonStartup.WaitAsync(TimeSpan.FromMilliseconds(300), CancellationToken.None));

            Assert.Equal("Timed out while wait for Docker service to be ready. Engine state: starting. Current action: booting", e.Message);
        }

        [Fact]
        public async Task LinuxkitStartupFailsWhenTheDistroEndsFirst()
        {
            // The third argument is a task that completes after 100 ms. WaitAsync treats that as
            // the distro ending and throws InvalidOperationException long before the one-minute
            // timeout, without any VM being started.
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                _world.DaemonStartup.WaitAsync(TimeSpan.FromMinutes(1), CancellationToken.None, Task.Delay(100)));

            Assert.Equal("distro stopped unexpectedly", e.Message);
        }

        [Fact]
        public async Task DaemonCheckerWaitsForTheApiAndFailsWhenTheProcessExitsTheTimeRunsOutOrItIsCancelled()
        {
            // One checker serves five calls in order. The first four run before any Windows
            // containers API is up. Only after StartWindowsContainersAsync does the last call
            // succeed, even though its callback reports the process gone, so an answering API wins
            // over a false callback.
            var checker = DockerDaemonChecker.DockerDaemonCheckerForUnitTests(new DockerDaemonClient(_world.Service));
            var running = Task.FromResult(true);

            // A false callback fails at once with the "exited" message. A true callback keeps
            // polling until the checker's own timeout gives "Timeout waiting for Docker API".
            var exited = await Assert.ThrowsAsync<DockerException>(() => checker.WaitAsync(() => Task.FromResult(false), CancellationToken.None));
            var timedOut = await Assert.ThrowsAsync<DockerException>(() => checker.WaitAsync(() => running, CancellationToken.None));
            // An already-cancelled token and one that cancels after 200 ms both end in
            // OperationCanceledException or a subclass, not in the timeout DockerException;
            // ThrowsAnyAsync accepts the subclasses.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => checker.WaitAsync(() => running, new CancellationToken(true)));
            var cancellation = new CancellationTokenSource(200);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => checker.WaitAsync(() => running, cancellation.Token));
            await _world.Service.StartWindowsContainersAsync(_world.Settings.Get(), "{}", "certs", CancellationToken.None);
            await checker.WaitAsync(() => Task.FromResult(false), CancellationToken.None);

            Assert.Equal("Required service process has exited", exited.Message);
            Assert.Equal("Timeout waiting for Docker API", timedOut.Message);
        }

        [Fact]
        public async Task LifecycleClientTalksToTheVmOverThePipe()
        {
            await StartVmAsync();
            await _world.DaemonStartup.WaitAsync(TimeSpan.FromSeconds(10), CancellationToken.None);

            // These calls run only after the startup wait has succeeded. The returned state
            // (engine running, action "Running") and a single counted resume show that each call
            // reached the service.
            await _world.Lifecycle.PingAsync(CancellationToken.None);
            var state = await _world.Lifecycle.GetDockerStateAsync(CancellationToken.None);
            await _world.Lifecycle.VMResumeAsync(CancellationToken.None);

            Assert.Equal(DockerState.EngineStateRunning, state.Engine);
            Assert.Equal("Running", state.CurrentAction);
            Assert.Equal(1, _world.Service.Lifecycle.Resumes);
        }
    }
}
