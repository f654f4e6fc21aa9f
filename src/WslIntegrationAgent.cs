/*
 * Supervises one long-running distro proxy process for a single WSL distro and acts on how it
 * exits. RunAsync starts the proxy in a loop and maps its exit code to one of three outcomes:
 * remove the distro from the saved integration list, ask the user to enable cross-distro mounts
 * and retry, or decide whether to start it again. Kill, TriggerRestart and
 * StopProcessWithoutCancelling all stop the process by running the same executable with --kill.
 * Kill also cancels the loop's token, while TriggerRestart sets a flag so the next exit restarts
 * without asking. MergeKubeConfig is a separate one-shot run of the proxy.
 */
using Docker.ApiServices.UserPrompts;
using Docker.ApiServices.WSL2;
using Docker.Core;
using Docker.Core.Cli;
using Docker.Core.Logging;
using Docker.WPF;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.Engines
{
    public class WslIntegrationAgent
    {
        private readonly ICmd _cmd;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IDynamicPaths _paths;
        private readonly IWslDistroInfoProvider _wslDistroInfoProvider;
        private readonly IWSLIntegrationPrompt _wslIntegrationPrompt;
        private readonly ICliOptionsLoader _cliOptionsLoader;
        private readonly ILogger _logger;
        /// <summary>
        /// Linked to the system shutdown token, so either Kill or a system shutdown ends the
        /// RunAsync loop.
        /// </summary>
        private readonly CancellationTokenSource _cts;
        /// <summary>
        /// Set by TriggerRestart and consumed by ShouldContinueRunning; _syncLock guards it because
        /// the two run on different threads.
        /// </summary>
        private bool _restartPending;
        private readonly object _syncLock = new object();

        public WslIntegrationAgent(ICmd cmd, string distroName, ISettingsLoader settingsLoader, IDynamicPaths paths,
            IWslDistroInfoProvider wslDistroInfoProvider, IWSLIntegrationPrompt wslIntegrationPrompt, ICliOptionsLoader cliOptionsLoader, ISystemShutdownCancellationTokenSource systemShutdownCts)
        {
            _cmd = cmd;
            DistroName = distroName;
            _settingsLoader = settingsLoader;
            _paths = paths;
            _wslDistroInfoProvider = wslDistroInfoProvider;
            _wslIntegrationPrompt = wslIntegrationPrompt;
            _cliOptionsLoader = cliOptionsLoader;
            _cts = CancellationTokenSource.CreateLinkedTokenSource(systemShutdownCts.Token);
            _logger = new Logger($"com.docker.wsl-distro-proxy.exe for {distroName}");
        }

        public void MergeKubeConfig()
        {
            // Settings are read on each call, so the PKI folder follows the current settings; the
            // run result is discarded.
            var settings = _settingsLoader.Get();
            var pkiFolder = _paths.GetPkiFolder(settings);
            _ = _cmd.Run(Paths.WslDistroProxy, $@"--distro-name ""{DistroName}"" --pki ""{pkiFolder}"" --update-kubeconfig", 0);
        }

        public string DistroName { get; }

        /// <summary>
        /// Removes every occurrence of this distro's name from IntegratedWslDistros; a null list is
        /// left as it is.
        /// </summary>
        private void DisableIntegration()
        {
            _settingsLoader.SaveChanges(s =>
            {
                if (s.IntegratedWslDistros != null)
                {
                    s.IntegratedWslDistros = s.IntegratedWslDistros.Where(d => d != DistroName).ToArray();
                }
            });
        }

        /// <summary>
        /// Each pass of the loop starts one proxy process and awaits its exit; the loop ends on
        /// cancellation or when an exit-code branch returns. The proxy's output and error are both
        /// written to this agent's logger.
        /// </summary>
        public async Task RunAsync()
        {
            var cancellationToken = _cts.Token;
            var loggerStream = _logger.AsStream();
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Settings are re-read on every pass, so a restarted proxy picks up a changed
                    // ShowKubernetesSystemContainers value.
                    var settings = _settingsLoader.Get();
                    var processResult = await _cmd.RunAsync(Paths.WslDistroProxy,
                        $@"--distro-name ""{DistroName}"" --show-kube-system-containers={settings.ShowKubernetesSystemContainers}",
                        loggerStream,
                        loggerStream)
                        .ConfigureAwait(false);

                    // Kill cancels before stopping the process, so an exit caused by Kill returns
                    // here without prompting or changing settings.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    switch ((KnownExitCodes)processResult.ExitCode)
                    {
                        case KnownExitCodes.ExitSetupGroups:
                            {
                                _logger.Warning("Failed to setup docker group in distro, disabling integration");
                                DisableIntegration();
                                return;
                            }

                        case KnownExitCodes.ExitEnableCrossDistro:
                            {
                                _logger.Warning("Failed to setup cross distro mounts, disabling integration");
                                DisableIntegration();
                                return;
                            }

                        // If the user accepts, the proxy is run once with --enable-cross, then the
                        // loop starts the normal proxy again; its result is ignored, so a failed
                        // enable shows up as another exit on the next pass.
                        case KnownExitCodes.ExitCrossDistroDisabled:
                            {
                                var enabled = WslDialogBox.ShowPromptForEnableCrossDistroMount(DistroName);
                                if (!enabled)
                                {
                                    DisableIntegration();
                                    return;
                                }

                                _ = await _cmd.RunAsync(Paths.WslDistroProxy, $@"--distro-name ""{DistroName}"" --enable-cross",
                                    loggerStream,
                                    loggerStream)
                                    .ConfigureAwait(false);
                                break;
                            }

                        default:
                            {
                                // Covers exit code 0 and any code not named in KnownExitCodes.
                                var shouldRun = await ShouldContinueRunning(processResult);
                                if (!shouldRun)
                                {
                                    return;
                                }
                                break;
                            }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                //ignored
            }
        }

        private async Task<bool> ShouldContinueRunning(Cmd.AsyncProcessExecutionInfo processResult)
        {
            // Checked again because Kill may have been called while the proxy was exiting.
            if (_cts.Token.IsCancellationRequested)
            {
                return false;
            }

            var wsl2Distros = (await _wslDistroInfoProvider.GetAllWslDistrosAsync().ConfigureAwait(false))
                .Where(distro => distro.Name == DistroName).ToList();

            // The distro has been unregistered, or is now WSL version 1; in both cases integration
            // is removed and the loop stops.
            if (wsl2Distros.Count == 0 || wsl2Distros[0].WslVersion == 1)
            {
                DisableIntegration();
                return false;
            }

            // The flag is cleared as it is read, so one TriggerRestart call allows exactly one
            // restart without asking.
            lock (_syncLock)
            {
                if (_restartPending)
                {
                    _restartPending = false;
                    return true;
                }
            }

            // Otherwise the user decides through a toast that shows the exit code; its answer
            // decides whether the loop runs again.
            return await _wslIntegrationPrompt.ShowProxyShutdownToastAsync(processResult.ExitCode, DistroName);
        }

        public void Kill()
        {
            // Cancelling before stopping the process ensures RunAsync sees cancellation when the
            // process exits.
            _cts.Cancel();
            StopProcessWithoutCancelling();
        }

        public void TriggerRestart()
        {
            lock (_syncLock)
            {
                // Set before stopping the process so the resulting exit is already marked as a
                // restart when ShouldContinueRunning reads it.
                _restartPending = true;
            }

            StopProcessWithoutCancelling();
        }

        public void StopProcessWithoutCancelling()
        {
            // Stops only the running process; the token is untouched, so RunAsync's exit-code
            // handling decides what happens next.
            _ = _cmd.Run(Paths.WslDistroProxy, $@"--distro-name ""{DistroName}"" --kill", 0);
        }

        private enum KnownExitCodes
        {
            ExitSetupGroups = 2,
            ExitEnableCrossDistro = 3,
            ExitCrossDistroDisabled = 5,
        }
    }
}
