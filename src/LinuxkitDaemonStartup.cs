/*
 * Waits until the Linux VM reports that the Docker daemon is running, using the latest status from
 * a mediator stream. If that status is not yet final, it waits for the next one. When a WSL distro
 * task is supplied, that task ending early also ends the wait, and it is consulted while polling
 * the daemon.
 */
using Docker.ApiServices;
using Docker.ApiServices.Services;
using Docker.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.Engines
{
    public class LinuxkitDaemonStartup : ILinuxkitDaemonStartup
    {
        private readonly ILifecycleClient _lifecycleClient;
        private readonly IDockerDaemonChecker _dockerDaemonChecker;
        private readonly AsyncEventStream<DaemonStatusReceivedFromLinux> _statusFromLinuxStream;
        private readonly ILogger _logger = new Logger(typeof(LinuxkitDaemonStartup));

        public LinuxkitDaemonStartup(Mediator<DaemonStatusReceivedFromLinux> statusFromLinux, ILifecycleClient lifecycleClient, IDockerDaemonChecker dockerDaemonChecker)
        {
            _statusFromLinuxStream = statusFromLinux.ToAsyncEventStream();
            _lifecycleClient = lifecycleClient;
            _dockerDaemonChecker = dockerDaemonChecker;
        }

        /// <summary>
        /// When the current status is Running, it goes straight to daemon polling, and when it is
        /// Failed, it throws. Any other status races the next status against the timeout and the
        /// optional distro task. Only that single next status is examined: Running leads to
        /// polling, and every other value throws.
        /// </summary>
        public async Task WaitAsync(TimeSpan timeout, CancellationToken cancellationToken, Task wslDistroTask = null)
        {
            var currentLinuxStatus = _statusFromLinuxStream.Current;
            _logger.Info($"Current status {currentLinuxStatus.Value.Status}");
            switch (currentLinuxStatus.Value.Status)
            {
                case ContainerEngineStatus.Running:
                    await _dockerDaemonChecker.WaitAsync(() => StillRunningCallback(wslDistroTask), cancellationToken).ConfigureAwait(false);
                    return;
                case ContainerEngineStatus.Failed:
                    throw new DockerException("Failed to start");
            }
            // When the token is cancelled, this delay completes early, WhenAny returns, and the
            // next line throws OperationCanceledException before the other outcomes are checked.
            var timeoutTask = Task.Delay(timeout, cancellationToken);
            var tasks = new List<Task> { currentLinuxStatus.Next, timeoutTask };
            if (wslDistroTask != null)
            {
                tasks.Add(wslDistroTask);
            }
            var doneTask = await Task.WhenAny(tasks).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (doneTask == wslDistroTask)
            {
                throw new InvalidOperationException("distro stopped unexpectedly");
            }
            // When neither the status nor the distro finished first, the winner was the timeout.
            // The Docker state is then fetched from the VM so that it can be included in the
            // TimeoutException message.
            if (doneTask != currentLinuxStatus.Next)
            {
                var state = await _lifecycleClient.GetDockerStateAsync(cancellationToken);
                throw new TimeoutException($"Timed out while wait for Docker service to be ready. {state}");
            }
            _logger.Info($"Received status {currentLinuxStatus.Next.Result.Value.Status}");
            switch (currentLinuxStatus.Next.Result.Value.Status)
            {
                case ContainerEngineStatus.Failed:
                    throw new DockerException("Failed to start");
                case ContainerEngineStatus.NotAnswering:
                    throw new DockerException("No answer from VM, aborting");
                case ContainerEngineStatus.Running:
                    await _dockerDaemonChecker.WaitAsync(() => StillRunningCallback(wslDistroTask), cancellationToken).ConfigureAwait(false);
                    return;
                default:
                    throw new DockerException($"Unexpected status {currentLinuxStatus.Next.Result.Value.Status}");
            }
        }

        /// <summary>
        /// Without a distro task the daemon is always treated as still running. With one, the
        /// result is whatever IsPending reports for that task.
        /// </summary>
        public Task<bool> StillRunningCallback(Task wslDistroTask)
        {
            if (wslDistroTask == null) return Task.FromResult(true);

            return Task.FromResult(wslDistroTask.IsPending());
        }
    }
}
