// Stand-in for the privileged Windows service and Hyper-V (IServiceAPIClient): a table of Windows features,
// the hypervisor check, one VM with its disk file in settings.DataFolder, the Windows containers service
// and the hosts file. A started VM serves the lifecycle server and, after a short boot, reports BootStatus
// through the mediator it was given; a stopped VM stops the server and reports nothing.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Docker.ApiServices.Services;
using Docker.Core;
using Docker.Core.BackendAPI;
using Docker.Core.Features;
using Docker.Engines;

namespace Docker.Stubs.Hosts
{
    public class ServiceApiClient : IServiceAPIClient
    {
        public const string DiskName = "docker-vm.vhdx";
        public const string WindowsDataName = "windows-containers";
        private readonly object _lock = new object();
        private readonly Mediator<DaemonStatusReceivedFromLinux> _statusFromLinux;
        private DockerState _state = new DockerState { Engine = DockerState.EngineStateStopped };
        private bool _vmPaused;
        private int _boots;

        public ServiceApiClient(Mediator<DaemonStatusReceivedFromLinux> statusFromLinux)
        {
            _statusFromLinux = statusFromLinux;
            Lifecycle = new LifecycleServer(() => Locked(() => _state));
            Features[WindowsFeature.HyperV] = Features[WindowsFeature.Containers] = true;
        }

        /// <summary>The features of this Windows: a missing one is not available, false is not enabled.</summary>
        public ConcurrentDictionary<WindowsFeature, bool> Features { get; } = new ConcurrentDictionary<WindowsFeature, bool>();
        public HypervisorCheckResult Hypervisor { get; set; } = new HypervisorCheckResult { VmmsServiceAvailable = true, HypervisorPresent = true };
        /// <summary>Operation (interface method) name to the exception it throws, until removed.</summary>
        public ConcurrentDictionary<string, Exception> Failures { get; } = new ConcurrentDictionary<string, Exception>();
        /// <summary>What the VM's engine reports once booted; null reports nothing (it stays starting).</summary>
        public ContainerEngineStatus? BootStatus { get; set; } = ContainerEngineStatus.Running;
        public LifecycleServer Lifecycle { get; }
        public string VmDisk { get; private set; }
        public bool VmRunning { get; private set; }
        public int HostsUpdates { get; private set; }
        public bool WindowsContainersRunning { get; private set; }
        public string WindowsContainersOptions { get; private set; }
        public string WindowsContainersCertsDirectory { get; private set; }

        /// <summary>Set to pause the running VM; the backend's UnpauseAsync clears it.</summary>
        public bool VmPaused
        {
            get => Locked(() => _vmPaused);
            set => Locked(() => _vmPaused = value && VmRunning);
        }

        /// <summary>The engine API answers while the Windows containers service or the VM's engine runs.</summary>
        internal bool EngineAnswers => Locked(() => WindowsContainersRunning || (!_vmPaused && _state.Engine == DockerState.EngineStateRunning));

        public Task UpdateHostsAsync(CancellationToken cancellationToken) => Do(cancellationToken, () => HostsUpdates++);

        public Task CreateHyperVVMAsync(Settings settings, CancellationToken cancellationToken) => Do(cancellationToken, () =>
        {
            if (VmRunning) throw new InvalidOperationException("The VM is running");
            VmDisk = Path.Combine(Directory.CreateDirectory(settings.DataFolder).FullName, DiskName);
            if (!File.Exists(VmDisk)) File.WriteAllText(VmDisk, $"{settings.DiskSizeMiB} MiB\n");
        });

        public Task StartHyperVVMAsync(Settings settings, CancellationToken cancellationToken) => Do(cancellationToken, () =>
        {
            if (VmDisk == null) throw new InvalidOperationException("No VM has been created");
            if (VmRunning) return;
            VmRunning = true;
            SetState(DockerState.EngineStateStarting, "booting");
            Lifecycle.Start();
            var boot = ++_boots;
            Task.Run(async () =>
            {
                await Task.Delay(100).ConfigureAwait(false);
                var status = Locked(() => boot == _boots ? BootStatus : null);
                if (status == null) return;
                Locked(() => SetState(status == ContainerEngineStatus.Running ? DockerState.EngineStateRunning
                    : status == ContainerEngineStatus.Failed ? DockerState.EngineStateFailed : DockerState.EngineStateStarting, status.ToString()));
                _statusFromLinux.Raise(new DaemonStatusReceivedFromLinux { Status = status.Value });
            });
        });

        public Task StopHyperVVMAsync(CancellationToken cancellationToken) => Do(cancellationToken, () =>
        {
            if (_vmPaused) throw new IOException("The VM is paused");
            StopVm();
        });

        public Task DestroyHyperVVMAsync(Settings settings, bool keepData, CancellationToken cancellationToken) => Do(cancellationToken, () =>
        {
            StopVm();
            VmDisk = null;
            if (!keepData) File.Delete(Path.Combine(settings.DataFolder, DiskName));
        });

        public Task<FeatureCheckResult> CheckFeaturesAsync(CancellationToken cancellationToken, params WindowsFeature[] features) => Do(cancellationToken, () => new FeatureCheckResult
        {
            NotAvailable = features.Where(f => !Features.ContainsKey(f)).ToList(),
            NotEnabled = features.Where(f => Features.TryGetValue(f, out var enabled) && !enabled).ToList()
        });

        public Task<HypervisorCheckResult> CheckHypervisorEnabled(CancellationToken cancellationToken) => Do(cancellationToken, () => Hypervisor);

        public Task StartWindowsContainersAsync(Settings settings, string daemonOptions, string certsDirectory, CancellationToken cancellationToken) => Do(cancellationToken, () =>
        {
            var data = Directory.CreateDirectory(Path.Combine(settings.DataFolder, WindowsDataName)).FullName;
            File.WriteAllText(Path.Combine(data, "daemon.json"), daemonOptions);
            WindowsContainersOptions = daemonOptions;
            WindowsContainersCertsDirectory = certsDirectory;
            WindowsContainersRunning = true;
        });

        public Task<bool> IsWindowsContainersServiceRunningAsync(CancellationToken cancellationToken) => Do(cancellationToken, () => WindowsContainersRunning);

        public Task StopWindowsContainersAsync(CancellationToken cancellationToken) => Do(cancellationToken, () => WindowsContainersRunning = false);

        public Task DestroyWindowsContainersAsync(Settings settings, CancellationToken cancellationToken) => Do(cancellationToken, () =>
        {
            WindowsContainersRunning = false;
            var data = Path.Combine(settings.DataFolder, WindowsDataName);
            if (Directory.Exists(data)) Directory.Delete(data, true);
        });

        public Task MoveHyperVDataFolderAsync(string from, string to) => Do(CancellationToken.None, () =>
        {
            string source = Path.Combine(from, DiskName), target = Path.Combine(to, DiskName);
            if (File.Exists(target)) throw new IOException($"{target} already exists");
            if (File.Exists(source)) File.Move(source, Path.Combine(Directory.CreateDirectory(to).FullName, DiskName));
            if (VmDisk == source) VmDisk = target;
        });

        private void StopVm()
        {
            if (!VmRunning) return;
            VmRunning = _vmPaused = false;
            _boots++;
            SetState(DockerState.EngineStateStopped, "stopped");
            Lifecycle.Stop();
        }

        private DockerState SetState(string engine, string action) =>
            _state = new DockerState { Engine = engine, CurrentAction = action, CurrentActionStart = DateTime.UtcNow };

        private Task Do(CancellationToken cancellationToken, Action work, [CallerMemberName] string operation = null) =>
            Do(cancellationToken, () =>
            {
                work();
                return true;
            }, operation);

        /// <summary>Throws the operation's injected failure or the cancellation, else does the work under the lock.</summary>
        private Task<T> Do<T>(CancellationToken cancellationToken, Func<T> work, [CallerMemberName] string operation = null)
        {
            try
            {
                if (Failures.TryGetValue(operation, out var failure)) throw failure;
                cancellationToken.ThrowIfCancellationRequested();
                return Task.FromResult(Locked(work));
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }

        private T Locked<T>(Func<T> read)
        {
            lock (_lock)
            {
                return read();
            }
        }
    }
}
