// The example: the engines wired as the larger program wires them, with the stand-ins of stubs/Hosts and
// the helper executables of stubs/bin. Starts Linux containers, switches to Windows containers and back,
// then stops all engines; prints each state posted and each event the backend received.
using System;
using System.IO;
using System.Threading.Tasks;
using Docker.ApiServices;
using Docker.ApiServices.Services;
using Docker.Core;
using Docker.Engines;
using Docker.Engines.ManagedProcesses;
using Docker.Engines.WSL2;
using Docker.Stubs.Hosts;

namespace Docker.Example
{
    public static class Program
    {
        public static async Task Main()
        {
            var shutdownCts = new SystemShutdownCancellationTokenSource();
            var modeMediator = new Mediator<ContainerEngineMode>();
            var statusFromLinux = new Mediator<DaemonStatusReceivedFromLinux>();
            var dataFolder = Path.Combine(Path.GetTempPath(), "engines-example-" + Guid.NewGuid().ToString("N"));
            var settings = new SettingsLoader(dataFolder);
            var service = new ServiceApiClient(statusFromLinux);
            var daemonConfig = new DaemonConfigLoader();
            var backend = new GoBackendClient(service, daemonConfig, e => Console.WriteLine("  backend: " + e.Content));
            var sink = new EngineStateChangeSink((machine, state) => Console.WriteLine("  state: " + state));
            var analytics = new Analytics();
            var osInfo = new WindowsOsInfo();
            var dynamicPaths = new DynamicPaths();
            var proxy = new ApiProxy(shutdownCts, dynamicPaths);
            var vpnKit = new VpnKit(shutdownCts);
            var daemonChecker = new DockerDaemonChecker(new DockerDaemonClient(service));
            var lifecycleClient = new LifecycleClient();
            var hyperV = new LinuxHyperVEngine(service, new VpnKitBridge(shutdownCts), settings, vpnKit, proxy,
                new DockerCliAPIServer(shutdownCts, dynamicPaths), lifecycleClient,
                new LinuxkitDaemonStartup(statusFromLinux, lifecycleClient, daemonChecker), osInfo, backend, daemonConfig);
            var windows = new WindowsContainersEngine(new WindowsPolicyHelper(), daemonConfig, settings, daemonChecker,
                vpnKit, proxy, service, backend);
            var engines = new Engines.Engines(backend, hyperV, new NoopLinuxWSL2Engine(), windows, settings, modeMediator,
                new TutorialShower(), analytics, dynamicPaths, new SystrayNotifications(), proxy, service, sink,
                new UpdateToWSL2(osInfo, settings, new UpdateToWSL2Prompt(), analytics));

            Console.WriteLine("start (Linux containers in the Hyper-V VM)");
            await engines.StartAsync();
            Console.WriteLine("switch to Windows containers");
            await engines.SwitchDaemonAsync(ContainerEngineMode.WindowsContainers);
            Console.WriteLine("switch to Linux containers");
            await engines.SwitchDaemonAsync(ContainerEngineMode.Linux);
            Console.WriteLine("stop all engines");
            await engines.StopAsync(allEngines: true);
            shutdownCts.Cancel();
            Directory.Delete(dataFolder, true);
        }
    }
}
