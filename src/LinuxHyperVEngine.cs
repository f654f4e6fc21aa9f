/*
 * Starts, stops and destroys the Docker engine that runs in a Hyper-V Linux VM, and checks
 * beforehand that the host can run it. Startup first calls DoStopAsync to tear down whatever a
 * previous run left, then brings up the VPN bridge, the VM, VPNKit, the CLI API server and the
 * proxy. It then waits for the Linux side to report that the daemon is ready. Each phase is pushed
 * to the Go backend as a state string through SendState. While the engine runs, host power events
 * are watched so that the VM can be told when the host resumes.
 */
using Docker.ApiServices;
using Docker.ApiServices.DaemonConfig;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.Services;
using Docker.ApiServices.StateMachines;
using Docker.Core;
using Docker.Core.BackendAPI;
using Docker.Core.Features;
using Docker.Core.GoBackend;
using Docker.Engines.ManagedProcesses;
using Microsoft.Win32;

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.Engines
{
    public class LinuxHyperVEngine : ILinuxHyperVEngine
    {
        private readonly IServiceAPIClient _backendAPI;
        private readonly IVpnKitBridge _vpnkitBridge;
        private readonly ISettingsLoader _settingsLoader;
        private readonly IVpnKit _vpnKit;
        private readonly IProxyProcess _proxy;
        private readonly IDockerCliAPIServer _dockerCliApiServer;
        private readonly ILifecycleClient _lifecycleClient;
        private readonly ILinuxkitDaemonStartup _linuxkitDaemonStartup;
        private readonly IWindowsOsInfo _windowsOsInfo;
        private readonly IGoBackendClient _goBackendClient;
        private readonly IDaemonConfigLoader _daemonOptionsLoader;

        private readonly ILogger _logger = new Logger(typeof(LinuxHyperVEngine));

        public LinuxHyperVEngine(IServiceAPIClient backendAPI, IVpnKitBridge vpnkitBridge, ISettingsLoader settingsLoader, IVpnKit vpnKit, IProxyProcess proxy, IDockerCliAPIServer dockerCliApiServer, ILifecycleClient lifecycleClient, ILinuxkitDaemonStartup linuxkitDaemonStartup, IWindowsOsInfo windowsOsInfo, IGoBackendClient goBackendClient, IDaemonConfigLoader daemonOptionsLoader)
        {
            _backendAPI = backendAPI;
            _vpnkitBridge = vpnkitBridge;
            _settingsLoader = settingsLoader;
            _vpnKit = vpnKit;
            _proxy = proxy;
            _dockerCliApiServer = dockerCliApiServer;
            _lifecycleClient = lifecycleClient;
            _linuxkitDaemonStartup = linuxkitDaemonStartup;
            _windowsOsInfo = windowsOsInfo;
            _goBackendClient = goBackendClient;
            _daemonOptionsLoader = daemonOptionsLoader;
        }

        public EngineType Type => EngineType.LinuxHyperVEngine;

        /// <summary>
        /// Settings are read once here and the same object goes to VM creation, VPNKit and VM
        /// start. Any failing await ends startup at that point, and no "failed to start" state is
        /// pushed from this method.
        /// </summary>
        public async Task DoStartAsync(CancellationToken cancellationToken)
        {
            await _daemonOptionsLoader.GetAsync(ContainerEngineMode.Linux);
            var settings = _settingsLoader.Get();
            await _backendAPI.UpdateHostsAsync(cancellationToken).ConfigureAwait(false);
            // DoStopAsync unsubscribes PowerModeChanged, so the subscription added at the end of
            // this method is the only one, even when start runs twice in a row. It also pushes
            // "stopping" and "stopped" before "starting" is sent.
            await DoStopAsync(cancellationToken).ConfigureAwait(false);
            _vpnkitBridge.Start();
            await _backendAPI.CreateHyperVVMAsync(settings, cancellationToken).ConfigureAwait(false);
            _vpnKit.Start(settings);
            _dockerCliApiServer.Start();
            await SendState("starting");
            await _backendAPI.StartHyperVVMAsync(settings, cancellationToken).ConfigureAwait(false);
            StartProxy();
            _logger.Info("Waiting for Docker service...");
            // The timeout comes from settings; for example, LifecycleTimeoutSeconds = 120 gives
            // two minutes. WaitAsync throws on timeout, failure or cancellation, so power events
            // are only watched once the daemon is reported ready.
            await _linuxkitDaemonStartup
                .WaitAsync(TimeSpan.FromSeconds(settings.LifecycleTimeoutSeconds), cancellationToken);
            _logger.Info("Watching for host power events");
            SystemEvents.PowerModeChanged += PowerModeChanged;
        }

        /// <summary>
        /// This runs as an event handler for system power events, and it acts only on Resume. Both
        /// catch blocks only log, so a failed resume notification is never thrown out of the
        /// handler. An IOException is logged as information and any other exception as an error.
        /// </summary>
        private async void PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume)
            {
                _logger.Info("Host has resumed. In most cases the VM clock will successfully track the host clock.");
                try
                {
                    // Nothing cancels this call, so it ends only when it completes or throws.
                    await _lifecycleClient.VMResumeAsync(CancellationToken.None);
                }
                catch (IOException ex)
                {
                    _logger.Info($"Linux VM did not respond (perhaps the clock resync triggered a timeout): {ex}");
                }
                catch (Exception ex)
                {
                    _logger.Error($"Unable to tell Linux VM the host has resumed: {ex}");
                }
            }
        }

        /// <summary>
        /// Settings are read again on each call, so calling this on its own uses the current
        /// settings rather than the ones from the last start.
        /// </summary>
        public void StartProxy()
        {
            var settings = _settingsLoader.Get();
            _proxy.StartWithVm(settings);
        }

        /// <summary>
        /// The steps run in sequence: push "stopping", unpause, stop watching power events, stop
        /// the VM, then stop the proxy, CLI API server, VPNKit and bridge. If any step throws, the
        /// later steps are skipped, "failed to stop" is pushed and the exception is rethrown.
        /// Removing a handler that is not subscribed does nothing, so a stop with nothing running
        /// still gets past that step.
        /// </summary>
        public async Task DoStopAsync(CancellationToken cancellationToken)
        {
            try
            {
                await SendState("stopping");
                await _goBackendClient.UnpauseAsync();
                _logger.Info("Stopping watching for host power events");
                SystemEvents.PowerModeChanged -= PowerModeChanged;
                await _backendAPI.StopHyperVVMAsync(cancellationToken).ConfigureAwait(false);
                _proxy.Stop();
                _dockerCliApiServer.Stop();
                _vpnKit.Stop();
                _vpnkitBridge.Stop();
                await SendState("stopped");
            }
            catch
            {
                await SendState("failed to stop");
                throw;
            }
        }

        /// <summary>
        /// The checks run in a fixed order and the first failure throws. A Hyper-V feature that is
        /// not available at all throws HyperVPreconditionException. A feature that is only disabled
        /// throws BackendInstallFeatureException. After that come the vmms service check, the vmms
        /// error text and the hypervisor check.
        /// </summary>
        public async Task DoCheckPreconditionsAsync(CancellationToken cancellationToken)
        {
            var result = await _backendAPI.CheckFeaturesAsync(cancellationToken, WindowsFeature.HyperV).ConfigureAwait(false);
            if (result.NotAvailable.Any())
            {
                _logger.Error("Feature(s) not available: " + string.Join(", ", result.NotAvailable.Select(f => f.Name)));
                throw new HyperVPreconditionException("Hyper-V is not supported by your Windows version. Check documentation for minimum requirements");
            }
            if (result.NotEnabled.Any())
            {
                _logger.Warning("Need to install feature(s): " + string.Join(", ", result.NotEnabled.Select(f => f.Name)));
                // The exception carries the features still to install together with whether this
                // OS can run WSL2.
                throw new BackendInstallFeatureException(result.NotEnabled, _windowsOsInfo.CanRunWSL2);
            }
            var hypervResult = await _backendAPI.CheckHypervisorEnabled(cancellationToken).ConfigureAwait(false);
            if (!hypervResult.VmmsServiceAvailable)
            {
                throw new HyperVPreconditionException(
                    "Hyper-V service vmms is not available." + Environment.NewLine +
                    "Please ensure Hyper-V is enabled." + Environment.NewLine +
                    "If you just enabled Hyper-V, please restart now.");

            }
            // Any non-empty service error is shown verbatim, followed by a blank line and the
            // restart hint.
            if (!string.IsNullOrEmpty(hypervResult.VmmsServiceError))
            {
                throw new HyperVPreconditionException(
                    hypervResult.VmmsServiceError + Environment.NewLine + Environment.NewLine +
                    "If you just enabled Hyper-V, please restart now.");
            }
            if (!hypervResult.HypervisorPresent)
            {
                throw new HyperVPreconditionException(
                    "Check that hardware-assisted virtualization (either Intel VMX or AMD SVM) and Data Execution Prevention (sometimes labeled XD or Execute Disable or NX) are enabled in your BIOS." + Environment.NewLine + Environment.NewLine +
                    "Check your bootloader is configured to launch Hyper-V." + Environment.NewLine + Environment.NewLine +
                    "See https://docs.vendor.example/desktop/windows/troubleshoot/#virtualization");
            }
        }

        /// <summary>
        /// CancellationToken.None makes destruction uncancellable once it starts. keepData is
        /// passed unchanged to the backend.
        /// </summary>
        public async Task DoDestroyAsync(bool keepData)
        {
            var settings = _settingsLoader.Get();
            await _backendAPI.DestroyHyperVVMAsync(settings, keepData, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// The Docker field carries the bare state, and Content wraps it; for example, "stopping"
        /// becomes "LinuxHyperVEngine sent docker state stopping".
        /// </summary>
        private async Task SendState(string state)
        {
            await _goBackendClient.PushEventAsync(new Event { Content = $"LinuxHyperVEngine sent docker state {state}", Docker = state });
        }
    }
}
