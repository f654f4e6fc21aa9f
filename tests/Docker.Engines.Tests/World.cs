/*
 * Builds the engines library's object graph for one test. It holds a shared shutdown source and
 * mediators, a settings loader over its own temp data folder, the service and backend clients, the
 * helper-process managers, and the Hyper-V and Windows engines, all joined through Engines.
 * Construction deletes every .log in the resources folder, so HelperLog sees only lines from the
 * current test. Dispose cancels the shutdown source, stops the service lifecycle, disposes the
 * lifecycle client and removes the data folder. Tests read results through Events, States, Disk
 * and HelperLog.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Docker.ApiServices;
using Docker.ApiServices.Services;
using Docker.Core;
using Docker.Engines.ManagedProcesses;
using Docker.Engines.WSL2;
using Docker.Stubs.Hosts;

namespace Docker.Engines.Tests
{
    /// <summary>
    /// The library's classes joined as the program joins them, with the stand-ins, in a data folder of their own.
    /// </summary>
    public sealed class World : IDisposable
    {
        /// <summary>
        /// Shared by every helper-process manager built here, so one Cancel reaches all of them.
        /// </summary>
        public readonly SystemShutdownCancellationTokenSource ShutdownCts = new SystemShutdownCancellationTokenSource();
        public readonly Mediator<ContainerEngineMode> Mode = new Mediator<ContainerEngineMode>();
        public readonly Mediator<DaemonStatusReceivedFromLinux> StatusFromLinux = new Mediator<DaemonStatusReceivedFromLinux>();
        /// <summary>
        /// A dash-free GUID keeps each World's data folder apart from every other.
        /// </summary>
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "engines-tests-" + Guid.NewGuid().ToString("N"));
        public readonly SettingsLoader Settings;
        public readonly ServiceApiClient Service;
        public readonly DaemonConfigLoader DaemonConfig = new DaemonConfigLoader();
        public readonly GoBackendClient Backend;
        public readonly EngineStateChangeSink Sink = new EngineStateChangeSink();
        public readonly Analytics Analytics = new Analytics();
        public readonly WindowsOsInfo OsInfo = new WindowsOsInfo();
        public readonly TutorialShower Tutorial = new TutorialShower();
        public readonly SystrayNotifications Systray = new SystrayNotifications();
        public readonly UpdateToWSL2Prompt Prompt = new UpdateToWSL2Prompt();
        public readonly VpnKit VpnKit;
        public readonly LifecycleClient Lifecycle = new LifecycleClient();
        public readonly DockerDaemonChecker DaemonChecker;
        public readonly LinuxkitDaemonStartup DaemonStartup;
        public readonly LinuxHyperVEngine HyperV;
        public readonly WindowsContainersEngine Windows;
        public readonly UpdateToWSL2 UpdateToWSL2;
        public readonly Engines Engines;

        public World()
        {
            // Old logs must go first because HelperLog counts lines, and leftover lines would end
            // its wait too early.
            foreach (var log in Directory.GetFiles(Paths.Resources, "*.log"))
            {
                File.Delete(log);
            }

            Settings = new SettingsLoader(DataFolder);
            Service = new ServiceApiClient(StatusFromLinux);
            Backend = new GoBackendClient(Service, DaemonConfig);
            // One DynamicPaths and one ApiProxy are shared by the Hyper-V engine, the Windows
            // engine and Engines. The same DynamicPaths also goes to the CLI API server.
            var dynamicPaths = new DynamicPaths();
            var proxy = new ApiProxy(ShutdownCts, dynamicPaths);
            VpnKit = new VpnKit(ShutdownCts);
            DaemonChecker = new DockerDaemonChecker(new DockerDaemonClient(Service));
            DaemonStartup = new LinuxkitDaemonStartup(StatusFromLinux, Lifecycle, DaemonChecker);
            HyperV = new LinuxHyperVEngine(Service, new VpnKitBridge(ShutdownCts), Settings, VpnKit, proxy,
                new DockerCliAPIServer(ShutdownCts, dynamicPaths), Lifecycle, DaemonStartup, OsInfo, Backend, DaemonConfig);
            Windows = new WindowsContainersEngine(new WindowsPolicyHelper(), DaemonConfig, Settings, DaemonChecker,
                VpnKit, proxy, Service, Backend);
            UpdateToWSL2 = new UpdateToWSL2(OsInfo, Settings, Prompt, Analytics);
            Engines = new Engines(Backend, HyperV, new NoopLinuxWSL2Engine(), Windows, Settings, Mode, Tutorial,
                Analytics, dynamicPaths, Systray, proxy, Service, Sink, UpdateToWSL2);
        }

        /// <summary>
        /// Built from the folder that the loaded settings report, not from the DataFolder field.
        /// </summary>
        public string Disk => Path.Combine(Settings.Get().DataFolder, ServiceApiClient.DiskName);

        /// <summary>
        /// The engine states pushed to the backend, in order.
        /// </summary>
        public string Events => string.Join(",", Backend.Events.Select(e => e.Docker));

        /// <summary>
        /// The states posted to the sink, in order.
        /// </summary>
        public string States => string.Join(",", Sink.Posts.Select(p => p.State.GetType().Name.Replace("State", "")));

        /// <summary>
        /// The lines that a helper executable logged, one per start with its arguments, once there are at
        /// least the lines expected (a helper writes its line soon after it is started).
        /// </summary>
        public static string[] HelperLog(string name, int expected = 1)
        {
            // The log is named after the helper, for example com.docker.proxy.log in the resources
            // folder.
            var log = Path.Combine(Paths.Resources, name + ".log");
            // Wait counts the milliseconds slept. Once it passes 5000, the current lines are
            // returned even if there are fewer than expected, so the caller's assertion reports
            // the shortfall. For example, expected 3 with a log still at 2 lines polls every 50 ms
            // until a third line appears. With expected 0 the first read returns at once.
            for (var wait = 0; ; wait += 50)
            {
                var lines = File.Exists(log) ? File.ReadAllLines(log) : new string[0];
                if (lines.Length >= expected || wait > 5000) return lines;
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // Cancelling first signals shutdown to every helper manager before the rest is torn
            // down.
            ShutdownCts.Cancel();
            Service.Lifecycle.Stop();
            Lifecycle.Dispose();
            // The delete is recursive, and the check avoids an exception when nothing created the
            // folder.
            if (Directory.Exists(DataFolder))
            {
                Directory.Delete(DataFolder, true);
            }
        }
    }
}
