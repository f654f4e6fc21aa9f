/*
 * Coordinates three engine state machines: Hyper-V Linux, WSL 2 Linux and Windows containers. Each
 * is built in the constructor around an injected engine, and all share one state-change sink.
 * Operations pick the active machine from the mode last raised on the container-engine-mode
 * mediator plus the WslEngineEnabled setting. Most wait for any transition already in progress
 * before acting. Start, restart, reset, data removal and mode switching all end by starting an
 * engine. Switching writes UseWindowsContainers before starting and restores it on failure.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Docker.ApiServices.Analytics;
using Docker.ApiServices.Notifications;
using Docker.ApiServices.StateMachines;
using Docker.ApiServices.UserPrompts;
using Docker.ApiServices.WSL2;
using Docker.Core;
using Docker.Core.Backend;
using Docker.Core.BackendAPI;
using Docker.Core.GoBackend;
using Docker.Engines.ManagedProcesses;
using Docker.Engines.WSL2;

namespace Docker.Engines
{
    public class Engines : IEngines
    {
        private readonly IGoBackendClient _goBackendClient;
        /// <summary>
        /// The active machine is never stored. GetActiveStateMachine picks it afresh on every call.
        /// </summary>
        private readonly EngineStateMachine _hyperVStateMachine;
        private readonly EngineStateMachine _wslStateMachine;
        private readonly EngineStateMachine _windowsContainersStateMachine;
        private readonly ITrackedSettingsLoader _settingsLoader;
        private readonly Mediator<ContainerEngineMode> _containerEngineModeMediator;
        private readonly ITutorialShower _tutorial;
        private readonly IAnalytics _analytics;
        private readonly IDynamicPaths _dynamicPaths;
        private readonly ISystrayNotifications _systrayNotifications;
        private readonly IProxyProcess _proxy;
        private readonly IServiceAPIClient _backendAPIClient;
        private readonly IEngineStateChangeSink _stateChangeSink;
        private readonly UpdateToWSL2 _updateToWSL2;
        private readonly ILogger _logger = new Logger(typeof(Engines));

        public Engines(IGoBackendClient goBackendClient, ILinuxHyperVEngine hyperVEngine, ILinuxWSL2Engine wslEngine,
            IWindowsContainersEngine windowsContainersEngine, ITrackedSettingsLoader settingsLoader,
            Mediator<ContainerEngineMode> containerEngineModeMediator, ITutorialShower tutorial, IAnalytics analytics,
            IDynamicPaths dynamicPaths, ISystrayNotifications systrayNotifications, IProxyProcess proxy,
            IServiceAPIClient backendAPIClient, IEngineStateChangeSink stateChangeSink, UpdateToWSL2 updateToWSL2)
        {
            _goBackendClient = goBackendClient;
            _hyperVStateMachine = new EngineStateMachine(hyperVEngine, stateChangeSink);
            _wslStateMachine = new EngineStateMachine(wslEngine, stateChangeSink);
            _windowsContainersStateMachine = new EngineStateMachine(windowsContainersEngine, stateChangeSink);
            _settingsLoader = settingsLoader;
            _containerEngineModeMediator = containerEngineModeMediator;
            _tutorial = tutorial;
            _analytics = analytics;
            _dynamicPaths = dynamicPaths;
            _systrayNotifications = systrayNotifications;
            _proxy = proxy;
            _backendAPIClient = backendAPIClient;
            _stateChangeSink = stateChangeSink;
            _updateToWSL2 = updateToWSL2;
        }

        /// <summary>
        /// Only StartAsync reads this, to hand it to the tutorial.
        /// </summary>
        public IElectronWindows ElectronWindows { private get; set; }

        /// <summary>
        /// Windows-containers mode wins whatever the WSL flag says. Any other mode value goes to
        /// WSL 2 when enabled, otherwise to Hyper-V. For example, (Linux, false) gives the Hyper-V
        /// machine.
        /// </summary>
        private IEngineStateMachine GetActiveStateMachine(ContainerEngineMode mode, bool wsl2Enabled)
        {
            if (mode == ContainerEngineMode.WindowsContainers)
            {
                return _windowsContainersStateMachine;
            }

            if (wsl2Enabled)
            {
                return _wslStateMachine;
            }

            return _hyperVStateMachine;
        }

        /// <summary>
        /// Pushes an event to the Go backend whose Docker field carries the state string, such as
        /// "running" from SwitchDaemonAsync.
        /// </summary>
        private async Task SendState(string state)
        {
            await _goBackendClient.PushEventAsync(new Event
            {
                Content = "Send docker state " + state,
                Docker = state
            });
        }

        /// <summary>
        /// Every exception is logged and swallowed, so callers such as ResetToDefaultAsync and
        /// RemoveDataAsync never see a start failure from here.
        /// </summary>
        public async Task StartAsync()
        {
            try
            {
                _logger.Debug("Starting");
                var startTime = DateTime.UtcNow;
                var settings = _settingsLoader.Get();
                var engine = GetActiveStateMachine(_containerEngineModeMediator.LastValue, settings.WslEngineEnabled);

                // The update prompt may hand back the WSL 2 machine in place of the chosen one.
                // Whatever it returns is used from here on.
                engine = await _updateToWSL2.PromptForUpdateIfNeededAsync(engine, _wslStateMachine);

                // Wait for pending transitions of this state-machine
                await WaitCurrentTransitionsAsync(engine);
                // An engine that is already running is not restarted. Its proxy is started and its
                // running state posted again, so listeners are notified.
                if (engine.CurrentState is RunningState)
                {
                    engine.StartProxy();
                    _stateChangeSink.Post(engine, engine.CurrentState);
                }
                else
                {
                    await engine.StartAsync();
                }

                // Show tutorial now as the app launch
                if (!settings.DisplayedTutorial && !settings.UseWindowsContainers)
                {
                    _tutorial.Show(ElectronWindows);

                    // Analytics are fire-and-forget and not awaited.
                    _analytics.TrackAsync(AnalyticEvents.TutorialOnboardingSteps).Forget();
                    // The flag is saved right after showing, so later starts skip the tutorial
                    // while it stays set.
                    _settingsLoader.SaveChanges(d => { d.DisplayedTutorial = true; });
                }

                _logger.Debug($"Start took {DateTime.UtcNow.Subtract(startTime)}");
            }
            catch (Exception e)
            {
                _logger.Error($"Start failed with {e.Message}\n{e.StackTrace})");
            }
        }

        // StopAsync stops the requested engine. If allEngines is true, all the engines are stopped but the state remains unchanged.
        public async Task StopAsync(bool allEngines = false)
        {
            try
            {
                _logger.Debug("Stopping");
                // Engines are stopped in order, each awaited: Windows containers, Hyper-V, then
                // WSL 2. An exception from one skips the rest and the proxy stop, and is only
                // logged.
                if (allEngines)
                {
                    await _windowsContainersStateMachine.StopAsync();
                    await _hyperVStateMachine.StopAsync();
                    await _wslStateMachine.StopAsync();
                }
                else
                {
                    // Most of the time this is wrong, so far this is only used for sanity check on backend start by frontend
                    var engine = GetActiveStateMachine(_containerEngineModeMediator.LastValue,
                        _settingsLoader.Get().WslEngineEnabled);
                    await engine.StopAsync();
                }

                // Runs only if no engine stop threw.
                _proxy.Stop();
            }
            catch (Exception e)
            {
                _logger.Error($"Stop failed with {e.Message}\n{e.StackTrace})");
            }
        }

        public async Task ResetToDefaultAsync()
        {
            // Analytics are tracked before any work, so the event is recorded even if the reset
            // fails.
            _analytics.TrackAsync(AnalyticEvents.Reset).Forget();
            try
            {
                // Each removal is best-effort on its own: a missing or locked path is ignored so
                // the later steps still run.
                try
                {
                    // The PKI folder path comes from the current settings, so this must run before
                    // the settings reset below.
                    Directory.Delete(_dynamicPaths.GetPkiFolder(_settingsLoader.Get()), recursive: true);
                }
                catch
                {
                }

                try
                {
                    File.Delete(Paths.LastStartLinuxDaemonConfigFile);
                }
                catch
                {
                }

                try
                {
                    File.Delete(Paths.LastStartWindowsDaemonConfigFile);
                }
                catch
                {
                }

                try
                {
                    File.Delete(Paths.DockerClientConfigFile);
                }
                catch
                {
                }

                try
                {
                    File.Delete(Paths.ExtensionsApplicationData);
                }
                catch
                {
                }

                // Daemon configs for every mode are deleted through the Go backend. Then each
                // engine is destroyed without keeping data, settings are reset, and an engine is
                // started under the reset settings.
                await _goBackendClient.DeleteDaemonConfigAsync(ContainerEngineMode.All);
                await _hyperVStateMachine.DestroyAsync(false);
                await _windowsContainersStateMachine.DestroyAsync(false);
                await _wslStateMachine.DestroyAsync(false);
                await _settingsLoader.Reset();
                // StartAsync swallows its own errors, so a failed start does not reach the
                // NotifyError below.
                await StartAsync();
            }
            catch (Exception e)
            {
                _systrayNotifications.NotifyError(e, "Failed to reset to default");
                throw;
            }
        }

        /// <summary>
        /// Destroys only the selected engines' data, in Hyper-V, Windows containers, WSL 2 order,
        /// then starts the active engine. With every flag false it just runs a start.
        /// </summary>
        public async Task RemoveDataAsync(bool removeHyperVData, bool removeWSL2Data,
            bool removeWindowsContainersData)
        {
            _analytics.TrackAsync(AnalyticEvents.RemoveData).Forget();

            try
            {
                if (removeHyperVData)
                {

                    await _hyperVStateMachine.DestroyAsync(false);
                }

                if (removeWindowsContainersData)
                {
                    await _windowsContainersStateMachine.DestroyAsync(false);
                }

                if (removeWSL2Data)
                {
                    await _wslStateMachine.DestroyAsync(false);
                }

                await StartAsync();
            }
            catch (Exception e)
            {
                _systrayNotifications.NotifyError(e, "Failed to cleanup data");
                throw;
            }
        }

        /// <summary>
        /// The machine is picked from the given mode but the current WSL flag. Stop runs before
        /// destroy, with no wait for pending transitions and no error handling.
        /// </summary>
        public async Task StopAndDestroyAsync(ContainerEngineMode mode, bool keepDisk)
        {
            var engine = GetActiveStateMachine(mode, _settingsLoader.Get().WslEngineEnabled);
            await engine.StopAsync();
            await engine.DestroyAsync(keepDisk);
        }

        /// <summary>
        /// With no previous settings this is a tracked plain restart. Otherwise old and new
        /// settings are compared to decide whether the engine must be recreated and whether its
        /// data folder moves.
        /// </summary>
        public async Task RestartAsync(Settings previousSettings = null)
        {
            try
            {
                var settings = _settingsLoader.Get();
                bool recreate = false;
                bool keepVolumeOnRecreate = true;
                bool moveDataFolder = false;
                string moveFrom = "";
                string moveTo = "";
                if (previousSettings == null)
                {
                    _analytics.TrackAsync(AnalyticEvents.Restart).Forget();
                }
                else
                {
                    // has the folder changed in which we store the VHDX ?
                    if (!previousSettings.DataFolder.Equals(settings.DataFolder))
                    {
                        moveDataFolder = true;
                        moveFrom = previousSettings.DataFolder;
                        moveTo = settings.DataFolder;
                    }

                    // wont recreate unless user has changed the folder where to create VHDX
                    recreate = (settings.DataFolder != previousSettings.DataFolder) || moveDataFolder;

                    // changes of disk should not keep it
                    if (settings.DiskSizeMiB < previousSettings.DiskSizeMiB)
                    {
                        recreate = true;
                        keepVolumeOnRecreate = false;
                    }
                }

                var engine = GetActiveStateMachine(_containerEngineModeMediator.LastValue,
                    settings.WslEngineEnabled);
                // Waits for any pending transition so destroy or stop does not run in the middle
                // of one.
                await WaitCurrentTransitionsAsync(engine);
                if (recreate)
                {
                    // keepVolumeOnRecreate is false only after a disk shrink. A folder change
                    // alone keeps the volume.
                    await engine.DestroyAsync(keepVolumeOnRecreate);

                    if (moveDataFolder)
                    {
                        try
                        {
                            // The target directory is created, then the backend service moves the
                            // Hyper-V data. If either step fails, DataFolder is set back to the
                            // old path and the error rethrown. The engine is then left destroyed
                            // and not restarted, and the outer catch reports it.
                            Directory.CreateDirectory(moveTo);
                            await _backendAPIClient.MoveHyperVDataFolderAsync(moveFrom, moveTo);
                        }
                        catch
                        {
                            _settingsLoader.SaveChanges(s => { s.DataFolder = moveFrom; });
                            throw;
                        }
                    }

                    await engine.StartAsync();
                }
                else
                {
                    // Without a recreate, the same machine is simply stopped and started.
                    await engine.StopAsync();
                    await engine.StartAsync();
                }
            }
            catch (WslKernelUpdateNotInstalledException)
            {
                // Did not start the engine because kernel update is required, handled
                _systrayNotifications.SetErrorStatus("Failed to restart");
                // Nothing to do, flow was stopped gracefully
            }
            catch (Exception e)
            {
                _systrayNotifications.NotifyError(e, "Failed to restart");
                throw;
            }
        }

        /// <summary>
        /// Settings are read before the changes are saved and passed as previousSettings, so
        /// RestartAsync compares them with the saved values. With no changes this is a plain
        /// restart. The returned task is RestartAsync's own.
        /// </summary>
        public Task ApplyAndRestartAsync(Action<Settings> changes = null)
        {
            Settings previousSettings = null;
            if (changes != null)
            {
                previousSettings = _settingsLoader.Get();
                _settingsLoader.SaveChanges(changes);
            }

            return RestartAsync(previousSettings);
        }

        /// <summary>
        /// A null mode toggles on the UseWindowsContainers setting: true gives Linux, false gives
        /// Windows containers. If the target equals the mediator's last mode, nothing happens.
        /// </summary>
        public async Task SwitchDaemonAsync(ContainerEngineMode? mode)
        {
            var from = _containerEngineModeMediator.LastValue;
            var switchTo = mode ?? (_settingsLoader.Get().UseWindowsContainers
                ? ContainerEngineMode.Linux
                : ContainerEngineMode.WindowsContainers);
            if (from == switchTo)
            {
                return;
            }

            var previousSettings = _settingsLoader.Get();
            // Both machines are picked with the same WSL flag, so the Linux side is WSL 2 or
            // Hyper-V as the settings say.
            var previousEngine = GetActiveStateMachine(from, previousSettings.WslEngineEnabled);
            var newEngine = GetActiveStateMachine(switchTo, previousSettings.WslEngineEnabled);
            try
            {
                // Waits for both machines before anything changes, so neither is mid-transition
                // when the new one starts.
                await WaitCurrentTransitionsAsync(previousEngine, newEngine);

                // The setting is saved before the new engine starts. Both catch blocks below write
                // the old value back.
                _settingsLoader.SaveChanges(d => { d.UseWindowsContainers = switchTo == ContainerEngineMode.WindowsContainers; });

                // Force renotifying engine state if it is already running
                if (newEngine.CurrentState is RunningState)
                {
                    newEngine.StartProxy();
                    _stateChangeSink.Post(newEngine, newEngine.CurrentState);
                    // The "running" state is pushed to the Go backend only on this already-running
                    // path.
                    await SendState("running");
                }
                else
                {
                    await newEngine.StartAsync();
                }

                // Raised only after the new engine is up, so after a failure LastValue still names
                // the previous mode.
                _containerEngineModeMediator.Raise(switchTo); // triggers some analytics
                // When a switch succeeds, we need to reset back to the default state ...
                _systrayNotifications.SetStatus("Docker Desktop is running", false, false);
            }
            catch (BackendQuitException e)
            {
                // Restores the setting but, unlike the general catch, does not restart the
                // previous engine. The error is rethrown as a BackendWarnException that includes
                // the original message.
                _settingsLoader.SaveChanges(d =>
                    {
                        d.UseWindowsContainers = previousSettings.UseWindowsContainers;
                    });
                
                _systrayNotifications.SetStatus("Docker Desktop is running", false, false);
                throw new BackendWarnException("Failed to switch because your Windows version is not compatible.\n\n" +
                    e.Message + "\n\nKeeping previous configuration.");
            }
            catch // Note this catches the cancellation too
            {
                // Restores the setting, restarts the previous engine, then rethrows the original
                // exception. If that restart throws, its exception is the one that escapes.
                _settingsLoader.SaveChanges(d => { d.UseWindowsContainers = previousSettings.UseWindowsContainers; });
                await previousEngine.StartAsync();
                _systrayNotifications.SetStatus("Docker Desktop is running", false, false);
                throw;
            }
        }

        /// <summary>
        /// Awaits each machine's CurrentState in turn. A cancelled transition is ignored. Any other
        /// exception propagates and skips the remaining machines.
        /// </summary>
        private async Task WaitCurrentTransitionsAsync(params IEngineStateMachine[] machines)
        {
            foreach (var machine in machines)
            {
                try
                {
                    await machine.CurrentState;
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
    }
}
