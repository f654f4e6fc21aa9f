/*
 * Polls the Docker daemon until its API answers. It gives up if the daemon process exits, the time
 * budget runs out or the caller cancels. Each pass of WaitAsync checks cancellation and tries GET
 * /containers/json. On failure it asks the caller's callback whether the process still runs,
 * compares elapsed time with the timeout, then waits one second. The timeout is two minutes by
 * default and one second from the unit-test factory.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;

namespace Docker.Engines
{
    public class DockerDaemonChecker : IDockerDaemonChecker
    {
        private readonly IDockerDaemonClient _client;
        private readonly TimeSpan _timeout;

        private readonly ILogger _logger = new Logger(typeof(DockerDaemonChecker));

        public DockerDaemonChecker(IDockerDaemonClient pinger) : this(pinger, TimeSpan.FromMinutes(2))
        {
        }

        internal DockerDaemonChecker(IDockerDaemonClient pinger, TimeSpan timeout)
        {
            _client = pinger;
            _timeout = timeout;
        }

        public static DockerDaemonChecker DockerDaemonCheckerForUnitTests(IDockerDaemonClient pinger)
        {
            // we don't wait here because some of the unit tests are relying on timing
            return new DockerDaemonChecker(pinger, TimeSpan.FromSeconds(1));
        }

        public async Task WaitAsync(Func<Task<bool>> isDaemonProcessStillRunningAsync, CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // This is checked at the top of each pass, so cancellation is noticed between
                    // attempts, logged, and rethrown unchanged.
                    cancellationToken.ThrowIfCancellationRequested();
                }
                catch (Exception)
                {
                    _logger.Info("Waiting for the Docker API has been cancelled");
                    throw;
                }

                try
                {
                    // Any exception from the request counts as "not ready yet". Its message is
                    // logged and the loop goes on to the process and timeout checks.
                    await _client.GetAsync("/containers/json");
                    _logger.Info("Docker daemon is running");
                    break;
                }
                catch (Exception e)
                {
                    _logger.Info("Docker API is not available yet: " + e.Message);
                }

                // A dead process ends the wait at once with a DockerException, even if time
                // remains.
                var isRunning = await isDaemonProcessStillRunningAsync().ConfigureAwait(false);
                if (!isRunning)
                {
                    var error = "Required service process has exited";
                    _logger.Error(error);
                    throw new DockerException(error);
                }

                // The timeout is checked only after a failed attempt, so the total wait can
                // overrun it by one request. For example, with a 1 s timeout: the first attempt
                // fails at about 0 s, the loop sleeps 1 s, the second attempt fails at just over 1
                // s, and then this check throws.
                if (sw.Elapsed > _timeout)
                {
                    var error = "Timeout waiting for Docker API";
                    _logger.Error(error);
                    throw new DockerException(error);
                }

                // The delay also observes the token, so cancelling during the sleep throws a
                // TaskCanceledException without the log line above.
                await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
