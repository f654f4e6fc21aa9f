/*
 * Runs /wsl-keepalive inside the given distro through wsl.exe and blocks the calling thread until
 * that process ends, piping its stdout and stderr into the logger. Cancelling the token kills the
 * process, which is the expected way to stop it; any other exit is logged as unexpected.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;

namespace Docker.Engines.WSL2
{
    public class WslKeepAlive : IWslKeepAlive
    {
        private readonly ILogger _logger = new Logger(typeof(WslKeepAlive));

        public void StartAndWaitForExit(string distroName, CancellationToken cancellationToken)
        {
            // An already cancelled token returns before any process starts; registering the kill
            // callback on it would run that callback at once.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var processStartInfo = new ProcessStartInfo
            {
                FileName = Paths.WslExe,
                Arguments = $"-d {distroName} -e /wsl-keepalive",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };

            using (Process process = Process.Start(processStartInfo))
            {
                _logger.Info("wsl keep-alive started");
                var loggerStream = _logger.AsStream();
                Task taskStdout = process.StandardOutput.BaseStream.CopyToAsync(loggerStream);
                Task taskStderr = process.StandardError.BaseStream.CopyToAsync(loggerStream);

                // The registration is disposed when the wait ends, so the kill callback cannot
                // fire after the process has been waited on and disposed.
                using (cancellationToken.Register(() =>
                {
                    try
                    {
                        process.Kill();
                    }
                    catch
                    {
                        // best effort
                    }
                }))
                {
                    // Both output copies are drained before WaitForExit, so everything the process
                    // wrote reaches the log before the stopped message.
                    taskStdout.GetAwaiter().GetResult();
                    taskStderr.GetAwaiter().GetResult();
                    process.WaitForExit();
                    _logger.Info("wsl keep-alive stopped");

                    // this is an unexpected exit
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        _logger.Warning("stopped unexpectedly");
                    }
                }
            }
        }
    }
}
