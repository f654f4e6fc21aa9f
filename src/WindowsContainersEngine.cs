/*
 * Starts and stops Docker's Windows containers mode through the backend service, and checks the
 * required Windows features and a BitLocker write policy first. Startup runs the precondition
 * checks and schedules a hosts refresh without waiting for it. It then starts the Windows
 * containers service with the daemon options and starts the named-pipe proxy. Finally it polls
 * until the service reports running. Each phase is pushed to the Go backend as a state string, and
 * start or stop failures push a "failed" state before rethrowing.
 */
using Docker.ApiServices;
using Docker.ApiServices.DaemonConfig;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.StateMachines;
using Docker.Core;
using Docker.Core.Backend;
using Docker.Core.BackendAPI;
using Docker.Core.Features;
using Docker.Core.GoBackend;
using Docker.Engines.ManagedProcesses;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.Engines
{
    public class WindowsContainersEngine : IWindowsContainersEngine
    {
        private readonly IWindowsPolicyHelper _windowsPolicyHelper;
        private readonly IDaemonConfigLoader _daemonOptionsLoader;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IDockerDaemonChecker _daemonChecker;
        private readonly IVpnKit _vpnKit;
        private readonly IProxyProcess _proxy;
        private readonly IServiceAPIClient _backendAPI;
        private readonly IGoBackendClient _goBackendClient;

        public EngineType Type => EngineType.WindowsEngine;
        private readonly ILogger _logger = new Logger(typeof(WindowsContainersEngine));

        public WindowsContainersEngine(
            IWindowsPolicyHelper windowsPolicyHelper,
            IDaemonConfigLoader daemonOptionsLoader,
            ISettingsLoader settingsLoader,
            IDockerDaemonChecker daemonChecker,
            IVpnKit vpnKit,
            IProxyProcess proxy,
            IServiceAPIClient backendAPI,
            IGoBackendClient goBackendClient
            )
        {
            _windowsPolicyHelper = windowsPolicyHelper;
            _daemonOptionsLoader = daemonOptionsLoader;
            _settingsLoader = settingsLoader;
            _daemonChecker = daemonChecker;
            _vpnKit = vpnKit;
            _proxy = proxy;
            _backendAPI = backendAPI;
            _goBackendClient = goBackendClient;
        }

        /// <summary>
        /// Preconditions run inside the try block, so a missing feature or a conflicting policy
        /// also pushes "failed to start" before the exception propagates.
        /// </summary>
        public async Task DoStartAsync(CancellationToken cancellationToken)
        {
            try
            {
                await SendState("starting");
                await DoCheckPreconditionsAsync(cancellationToken).ConfigureAwait(false);
                var settings = _settingsLoader.Get();
                // Schedule a refresh of the /etc/hosts as Docker may need host.docker.internal
                _backendAPI.UpdateHostsAsync(cancellationToken).Forget();
                var daemonOptions = await _daemonOptionsLoader.GetAsync(ContainerEngineMode.WindowsContainers);
                await _backendAPI.StartWindowsContainersAsync(settings, daemonOptions, Paths.DockerCertsdDirectory, cancellationToken).ConfigureAwait(false);
                StartProxy();
                // The checker is given a callback that asks the backend whether the Windows
                // containers service is running. "running" is pushed only after that wait returns.
                await _daemonChecker.WaitAsync(() => _backendAPI.IsWindowsContainersServiceRunningAsync(cancellationToken),
                    cancellationToken).ConfigureAwait(false);
                await SendState("running");
            }
            catch
            {
                await SendState("failed to start");
                throw;
            }
        }

        public void StartProxy()
        {
            var settings = _settingsLoader.Get();
            _proxy.StartWinNamedPipe(settings);
        }

        /// <summary>
        /// The proxy is stopped before the backend service. A failure in either step pushes "failed
        /// to stop" and rethrows, so "stopped" is never sent.
        /// </summary>
        public async Task DoStopAsync(CancellationToken cancellationToken)
        {
            try
            {
                await SendState("stopping");
                // Kill proxy
                _proxy.Stop();
                await _backendAPI.StopWindowsContainersAsync(cancellationToken).ConfigureAwait(false);
                await SendState("stopped");
            }
            catch
            {
                await SendState("failed to stop");
                throw;
            }
        }

        /// <summary>
        /// Both Hyper-V and Containers must be present. An unavailable feature ends with
        /// BackendQuitException, and a disabled one ends with BackendInstallFeatureException, whose
        /// WSL2 flag is always false here.
        /// </summary>
        public async Task DoCheckPreconditionsAsync(CancellationToken cancellationToken)
        {
            var result = await _backendAPI.CheckFeaturesAsync(cancellationToken,  WindowsFeature.HyperV, WindowsFeature.Containers).ConfigureAwait(false);
            if (result.NotAvailable.Any())
            {
                _logger.Error("Feature(s) not available: " + string.Join(", ", result.NotAvailable.Select(f => f.Name)));
                throw new BackendQuitException("Windows containers are not supported by your Windows version. Check documentation for minimum requirements");
            }
            if (result.NotEnabled.Any())
            {
                _logger.Warning("Need to install feature(s): " + string.Join(", ", result.NotEnabled.Select(f => f.Name)));
                throw new BackendInstallFeatureException(result.NotEnabled, false);
            }
            // Check if the policy disallows files to be mounted with write only access (the default behavior for volumes in Docker)
            if (_windowsPolicyHelper.IsPolicyEnabled("Microsoft\\FVE", "FDVDenyWriteAccess"))
            {
                // The policy read here is FDVDenyWriteAccess under
                // SYSTEM\CurrentControlSet\Policies\Microsoft\FVE, and it counts as enabled when
                // its value is 1.
                throw new BackendConflictingPolicyException("Deny write access to fixed drives not protected by Bitlocker");
            }
        }

        /// <summary>
        /// When keepData is true, it returns after pushing "stopping", without destroying anything
        /// or pushing "stopped". Exceptions are turned into a "failed to stop" push and are not
        /// rethrown.
        /// </summary>
        public async Task DoDestroyAsync(bool keepData)
        {
            try
            {
                await SendState("stopping");
                if (keepData) return;
                var settings = _settingsLoader.Get();
                await _backendAPI.DestroyWindowsContainersAsync(settings, CancellationToken.None).ConfigureAwait(false);
                await SendState("stopped");
            }
            catch
            {
                await SendState("failed to stop");
            }
        }

        private async Task SendState(string state)
        {
            await _goBackendClient.PushEventAsync(new Event { Content = $"WindowsContainersEngine sent docker state {state}", Docker = state });
        }
    }
}
