/*
 * Drives the Hyper-V and Windows-containers engines of World directly through their Do* steps.
 * Each test checks what World records: the events string, VM and container flags, helper command
 * lines, the disk file and the data folder. The precondition theories break one condition at a
 * time and match the exception type, the message start and the CanRunWsl2 flag. The conditions are
 * a missing or disabled Windows feature, vmms, the hypervisor, or a BitLocker policy value under
 * HKLM.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.Backend;
using Docker.Core.Features;
using Docker.Stubs.Hosts;
using Microsoft.Win32;
using Xunit;

namespace Docker.Engines.Tests
{
    public class EngineTests : IDisposable
    {
        private const string BitLockerPolicy = @"SYSTEM\CurrentControlSet\Policies";
        private readonly World _world = new World();

        public void Dispose()
        {
            _world.Dispose();
            // Passing false keeps DeleteSubKeyTree from throwing when the key is absent. In this
            // class only WindowsPreconditionFailures creates it.
            Registry.LocalMachine.DeleteSubKeyTree(Path.Combine(BitLockerPolicy, "Microsoft\\FVE"), false);
        }

        [Fact]
        public async Task HyperVEngineRunsTheVmWithItsHelpersThenStopsAPausedVmAndDestroysIt()
        {
            _world.Settings.SaveChanges(s => s.VpnKitCidr = "10.1.2.0/28");

            await _world.HyperV.DoStartAsync(CancellationToken.None);

            // Even on a fresh world, the start reports stopping and stopped before starting.
            Assert.Equal("stopping,stopped,starting", _world.Events);
            Assert.True(_world.Service.VmRunning);
            Assert.Equal(1, _world.Service.HostsUpdates);
            Assert.EndsWith($"--addr listen://00000000-0000-0000-0000-000000000000/{KnownGuids.DockerVpnkitBridge} host",
                Assert.Single(World.HelperLog("vpnkit-bridge")));
            Assert.EndsWith("--gateway-ip 10.1.2.1 --host-ip 10.1.2.2 --lowest-ip 10.1.2.3 --highest-ip 10.1.2.14",
                Assert.Single(World.HelperLog("vpnkit")));
            Assert.Equal("docker.exe serve --address npipe:////./pipe/dockerCliApi", Assert.Single(World.HelperLog("docker")));
            Assert.Single(World.HelperLog("com.docker.proxy"));
            // Marking the VM paused checks that a paused VM is still stopped. The disk survives
            // the stop and is deleted only by DoDestroyAsync(false).
            _world.Service.VmPaused = true;

            await _world.HyperV.DoStopAsync(CancellationToken.None);

            Assert.Equal("stopping,stopped,starting,stopping,stopped", _world.Events);
            Assert.False(_world.Service.VmRunning);
            Assert.True(File.Exists(_world.Disk));

            await _world.HyperV.DoDestroyAsync(false);

            Assert.False(File.Exists(_world.Disk));
        }

        [Theory]
        [InlineData("unavailable", typeof(HyperVPreconditionException), "Hyper-V is not supported by your Windows version.")]
        [InlineData("disabled", typeof(BackendInstallFeatureException), "Required Windows feature(s) not enabled: Microsoft-Hyper-V")]
        [InlineData("vmms", typeof(HyperVPreconditionException), "Hyper-V service vmms is not available.")]
        [InlineData("vmms error", typeof(HyperVPreconditionException), "vmms crashed\n\nIf you just enabled Hyper-V, please restart now.")]
        [InlineData("hypervisor", typeof(HyperVPreconditionException), "Check that hardware-assisted virtualization")]
        public async Task HyperVPreconditionFailures(string failing, Type exceptionType, string message)
        {
            // CanRunWSL2 is true in every case, so the last assertion checks that a
            // BackendInstallFeatureException carries CanRunWsl2 true; other exception types fall
            // through to ?? true.
            _world.OsInfo.CanRunWSL2 = true;
            // Only the condition named by failing is broken. The HyperV feature is removed for
            // "unavailable" or set false for "disabled", and each hypervisor flag stays healthy
            // unless it is the chosen one.
            if (failing == "unavailable") _world.Service.Features.TryRemove(WindowsFeature.HyperV, out _);
            if (failing == "disabled") _world.Service.Features[WindowsFeature.HyperV] = false;
            _world.Service.Hypervisor.VmmsServiceAvailable = failing != "vmms";
            _world.Service.Hypervisor.VmmsServiceError = failing == "vmms error" ? "vmms crashed" : null;
            _world.Service.Hypervisor.HypervisorPresent = failing != "hypervisor";

            var e = await Assert.ThrowsAsync(exceptionType, () => _world.HyperV.DoCheckPreconditionsAsync(CancellationToken.None));

            // Environment.NewLine is turned into \n so the "vmms error" case, which expects a
            // blank line before the restart hint, matches. StartsWith lets the hypervisor message
            // carry more text.
            Assert.StartsWith(message, e.Message.Replace(Environment.NewLine, "\n"));
            Assert.True((e as BackendInstallFeatureException)?.CanRunWsl2 ?? true);
        }

        [Fact]
        public async Task WindowsEngineStartsTheServiceWithItsOptionsThenStopsAndDestroysItsDataOnlyWhenAsked()
        {
            await _world.Windows.DoStartAsync(CancellationToken.None);

            Assert.Equal("starting,running", _world.Events);
            Assert.True(_world.Service.WindowsContainersRunning);
            // The daemon gets DaemonConfigLoader.WindowsDefault as options and the certs directory
            // from Paths, and exactly one proxy helper is launched, ending with
            // --windows-containers.
            Assert.Equal(DaemonConfigLoader.WindowsDefault, _world.Service.WindowsContainersOptions);
            Assert.Equal(Paths.DockerCertsdDirectory, _world.Service.WindowsContainersCertsDirectory);
            Assert.EndsWith("--windows-containers", Assert.Single(World.HelperLog("com.docker.proxy")));

            await _world.Windows.DoStopAsync(CancellationToken.None);

            Assert.False(_world.Service.WindowsContainersRunning);
            var data = Path.Combine(_world.DataFolder, ServiceApiClient.WindowsDataName);
            // DoDestroyAsync(true) keeps the Windows data folder and DoDestroyAsync(false) deletes
            // it. Between them the two destroys add stopping, stopping, stopped to the events
            // string.
            await _world.Windows.DoDestroyAsync(true);
            Assert.True(Directory.Exists(data));
            await _world.Windows.DoDestroyAsync(false);

            Assert.False(Directory.Exists(data));
            Assert.Equal("starting,running,stopping,stopped,stopping,stopping,stopped", _world.Events);
        }

        [Theory]
        [InlineData("unavailable", typeof(BackendQuitException), "Windows containers are not supported by your Windows version.")]
        [InlineData("disabled", typeof(BackendInstallFeatureException), "Required Windows feature(s) not enabled: Containers")]
        [InlineData("bitlocker", typeof(BackendConflictingPolicyException),
            "Windows policy \"Deny write access to fixed drives not protected by Bitlocker\" is conflicting with current operation")]
        public async Task WindowsPreconditionFailures(string failing, Type exceptionType, string message)
        {
            // CanRunWSL2 is true here too, yet the last assertion expects false from a
            // BackendInstallFeatureException, so this check does not pass the WSL 2 capability on;
            // other exception types fall through to ?? false.
            _world.OsInfo.CanRunWSL2 = true;
            if (failing == "unavailable") _world.Service.Features.TryRemove(WindowsFeature.Containers, out _);
            if (failing == "disabled") _world.Service.Features[WindowsFeature.Containers] = false;
            // The policy value is written in every case: 1 only for "bitlocker", 0 otherwise. The
            // other cases therefore see the policy present but not denying. Dispose removes the
            // key.
            using (var key = Registry.LocalMachine.CreateSubKey(Path.Combine(BitLockerPolicy, "Microsoft\\FVE")))
            {
                key.SetValue("FDVDenyWriteAccess", failing == "bitlocker" ? 1 : 0, RegistryValueKind.DWord);
            }

            var e = await Assert.ThrowsAsync(exceptionType, () => _world.Windows.DoCheckPreconditionsAsync(CancellationToken.None));

            Assert.StartsWith(message, e.Message);
            Assert.False((e as BackendInstallFeatureException)?.CanRunWsl2 ?? false);
        }

        [Fact]
        public async Task WindowsEngineReportsAFailedStartOrStopAndRethrows()
        {
            // Failures is keyed by service method name. The events show that start reports "failed
            // to start", that stop still runs and reports "failed to stop", and that each
            // IOException is rethrown.
            _world.Service.Failures["StartWindowsContainersAsync"] = new IOException("no start");
            _world.Service.Failures["StopWindowsContainersAsync"] = new IOException("no stop");

            await Assert.ThrowsAsync<IOException>(() => _world.Windows.DoStartAsync(CancellationToken.None));
            await Assert.ThrowsAsync<IOException>(() => _world.Windows.DoStopAsync(CancellationToken.None));

            Assert.Equal("starting,failed to start,stopping,failed to stop", _world.Events);
        }
    }
}
