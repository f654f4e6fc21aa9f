/*
 * Tests the Engines coordinator on top of World: start, stop, reset, data removal,
 * stop-and-destroy, restart with settings changes, switching between Linux and Windows containers,
 * and how failures are restored and reported. Outcomes are read from what World records. That
 * covers engine state names in States, service events in Events, the last raised mode, saved
 * settings, helper logs, tutorial shows, tracked analytics and systray errors and statuses. The
 * reset test writes to real Paths locations, so it saves and restores those files around itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Docker.ApiServices.Analytics;
using Docker.ApiServices.WSL2;
using Docker.Core;
using Docker.Core.Features;
using Docker.Stubs.Hosts;
using Xunit;

namespace Docker.Engines.Tests
{
    public class EnginesTests : IDisposable
    {
        private readonly World _world = new World();

        public void Dispose() => _world.Dispose();

        [Fact]
        public async Task StartRunsTheVmShowsTheTutorialOnceAndOnlyRestartsTheProxyOfARunningEngine()
        {
            // The first start creates the disk, runs the VM, shows the tutorial, saves
            // DisplayedTutorial and tracks the onboarding event.
            await _world.Engines.StartAsync();

            Assert.True(_world.Service.VmRunning);
            Assert.True(File.Exists(_world.Disk));
            Assert.Equal("Starting,Running", _world.States);
            Assert.Equal("stopping,stopped,starting", _world.Events);
            Assert.Equal(1, _world.Tutorial.Shows);
            Assert.True(_world.Settings.Get().DisplayedTutorial);
            Assert.Contains(AnalyticEvents.TutorialOnboardingSteps, _world.Analytics.Tracked);
            World.HelperLog("com.docker.proxy");

            // A second start while running only posts Running again. Events and the single vpnkit
            // launch stay unchanged and the tutorial is not shown twice, while the proxy log holds
            // two entries.
            await _world.Engines.StartAsync();

            Assert.Equal("Starting,Running,Running", _world.States);
            Assert.Equal("stopping,stopped,starting", _world.Events);
            Assert.Equal(2, World.HelperLog("com.docker.proxy", 2).Length);
            Assert.Single(World.HelperLog("vpnkit"));
            Assert.Equal(1, _world.Tutorial.Shows);
        }

        [Fact]
        public async Task StopStopsTheActiveEngineOrAllOfThemAndKeepsTheMode()
        {
            await _world.Engines.StartAsync();
            await _world.Engines.SwitchDaemonAsync(ContainerEngineMode.WindowsContainers);

            // After the switch to Windows containers, a plain StopAsync stops only that engine and
            // leaves the VM running. allEngines: true stops the VM too, and the mode last raised
            // stays WindowsContainers.
            await _world.Engines.StopAsync();

            Assert.False(_world.Service.WindowsContainersRunning);
            Assert.True(_world.Service.VmRunning);

            await _world.Engines.StopAsync(allEngines: true);

            Assert.False(_world.Service.VmRunning);
            Assert.EndsWith("Stopping,Stopped,Stopping,Stopped", _world.States);
            Assert.Equal(ContainerEngineMode.WindowsContainers, _world.Mode.LastValue);
        }

        [Fact]
        public async Task ResetDeletesTheFilesAndTheDataOfEveryEngineResetsTheSettingsAndStartsAgain()
        {
            var files = new[] { Paths.LastStartLinuxDaemonConfigFile, Paths.LastStartWindowsDaemonConfigFile,
                Paths.DockerClientConfigFile, Paths.ExtensionsApplicationData };
            // Files that already exist are read into memory and written back in finally, because
            // the reset deletes these shared paths.
            var saved = files.Where(File.Exists).ToDictionary(f => f, File.ReadAllBytes);
            try
            {
                await _world.Engines.StartAsync();
                foreach (var file in files)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, "{}");
                }

                // Every kind of state a reset clears is seeded so that each has an assertion
                // afterwards: the four files, the PKI folder, Windows data, an old disk,
                // non-default Linux daemon options and a changed disk size.
                var pki = Directory.CreateDirectory(new DynamicPaths().GetPkiFolder(_world.Settings.Get())).FullName;
                var windowsData = Directory.CreateDirectory(Path.Combine(_world.DataFolder, ServiceApiClient.WindowsDataName)).FullName;
                File.WriteAllText(_world.Disk, "old disk");
                _world.DaemonConfig.Options[ContainerEngineMode.Linux] = "{\"debug\":true}";
                _world.Settings.SaveChanges(s => s.DiskSizeMiB = 1024);

                await _world.Engines.ResetToDefaultAsync();

                Assert.All(files, f => Assert.False(File.Exists(f)));
                Assert.False(Directory.Exists(pki));
                Assert.False(Directory.Exists(windowsData));
                Assert.Equal(DaemonConfigLoader.LinuxDefault, _world.DaemonConfig.Options[ContainerEngineMode.Linux]);
                Assert.Equal(new Settings().DiskSizeMiB, _world.Settings.Get().DiskSizeMiB);
                Assert.True(_world.Service.VmRunning);
                // The VM running and the disk no longer holding "old disk" show that the reset
                // recreates the disk and starts again.
                Assert.NotEqual("old disk", File.ReadAllText(_world.Disk));
                Assert.Contains(AnalyticEvents.Reset, _world.Analytics.Tracked);
            }
            finally
            {
                foreach (var file in saved)
                {
                    File.WriteAllBytes(file.Key, file.Value);
                }
            }
        }

        [Fact]
        public async Task RemoveDataDestroysOnlyTheChosenEnginesAndStartsAgain()
        {
            await _world.Engines.StartAsync();
            var windowsData = Directory.CreateDirectory(Path.Combine(_world.DataFolder, ServiceApiClient.WindowsDataName)).FullName;
            File.WriteAllText(_world.Disk, "kept disk");

            // Hyper-V data is kept, so the disk keeps its "kept disk" text while the Windows data
            // folder is removed, and the VM runs again afterwards.
            await _world.Engines.RemoveDataAsync(removeHyperVData: false, removeWSL2Data: true, removeWindowsContainersData: true);

            Assert.False(Directory.Exists(windowsData));
            Assert.Equal("kept disk", File.ReadAllText(_world.Disk));
            Assert.True(_world.Service.VmRunning);
            Assert.Contains(AnalyticEvents.RemoveData, _world.Analytics.Tracked);
        }

        [Fact]
        public async Task StopAndDestroyActsOnTheGivenModeOnly()
        {
            await _world.Engines.StartAsync();

            // Destroying WindowsContainers leaves the Linux VM running. Only the Linux call stops
            // it and deletes its disk.
            await _world.Engines.StopAndDestroyAsync(ContainerEngineMode.WindowsContainers, false);
            Assert.True(_world.Service.VmRunning);

            await _world.Engines.StopAndDestroyAsync(ContainerEngineMode.Linux, false);
            Assert.False(_world.Service.VmRunning);
            Assert.False(File.Exists(_world.Disk));
        }

        [Fact]
        public async Task RestartStopsAndStartsMovesTheDiskToANewFolderAndDropsItForASmallerSize()
        {
            await _world.Engines.StartAsync();
            File.WriteAllText(_world.Disk, "data");

            await _world.Engines.RestartAsync();

            // The restart adds Stopping, Stopped, Starting and Running after the Running of the
            // first start.
            Assert.EndsWith("Running,Stopping,Stopped,Starting,Running", _world.States);
            Assert.Contains(AnalyticEvents.Restart, _world.Analytics.Tracked);
            var newFolder = Path.Combine(_world.DataFolder, "moved");

            await _world.Engines.ApplyAndRestartAsync(s => s.DataFolder = newFolder);

            // Changing DataFolder moves the existing disk, content intact, into the new folder and
            // removes it from the old one.
            Assert.Equal("data", File.ReadAllText(Path.Combine(newFolder, ServiceApiClient.DiskName)));
            Assert.False(File.Exists(Path.Combine(_world.DataFolder, ServiceApiClient.DiskName)));
            Assert.True(_world.Service.VmRunning);

            await _world.Engines.ApplyAndRestartAsync(s => s.DiskSizeMiB = 1024);

            // After the DiskSizeMiB change the disk holds "1024 MiB\n" rather than "data", so the
            // old content is dropped and a new disk is made.
            Assert.Equal("1024 MiB\n", File.ReadAllText(_world.Disk));
            Assert.True(_world.Service.VmRunning);
        }

        [Fact]
        public async Task SwitchStartsTheOtherEngineRaisesAndSavesTheModeAndIgnoresTheCurrentMode()
        {
            await _world.Engines.StartAsync();

            await _world.Engines.SwitchDaemonAsync(ContainerEngineMode.WindowsContainers);

            Assert.True(_world.Service.WindowsContainersRunning);
            Assert.Equal(ContainerEngineMode.WindowsContainers, _world.Mode.LastValue);
            Assert.True(_world.Settings.Get().UseWindowsContainers);
            var events = _world.Events;

            await _world.Engines.SwitchDaemonAsync(ContainerEngineMode.WindowsContainers);
            // Switching to the mode already active leaves the events string untouched.
            Assert.Equal(events, _world.Events);

            // Null switches away from the current mode, here back to Linux. The only new event is
            // "running", with no VM stop or start.
            await _world.Engines.SwitchDaemonAsync(null);

            Assert.Equal(ContainerEngineMode.Linux, _world.Mode.LastValue);
            Assert.False(_world.Settings.Get().UseWindowsContainers);
            Assert.Equal(events + ",running", _world.Events);
            Assert.EndsWith("Running,Starting,Running,Running", _world.States);
        }

        [Fact]
        public async Task FailedMoveOfTheDataFolderRestoresTheSavedFolderAndNotifies()
        {
            await _world.Engines.StartAsync();
            var target = Directory.CreateDirectory(Path.Combine(_world.DataFolder, "taken")).FullName;
            File.WriteAllText(Path.Combine(target, ServiceApiClient.DiskName), "another disk");

            // The target already holds a disk, so the move throws IOException. DataFolder is
            // restored to the old folder and the systray gets one error titled "Failed to
            // restart".
            await Assert.ThrowsAsync<IOException>(() => _world.Engines.ApplyAndRestartAsync(s => s.DataFolder = target));

            Assert.Equal(_world.DataFolder, _world.Settings.Get().DataFolder);
            Assert.Equal("Failed to restart", Assert.Single(_world.Systray.Errors).Title);
        }

        [Fact]
        public async Task FailedSwitchRestoresTheSettingAndStartsThePreviousEngineAgain()
        {
            await _world.Engines.StartAsync();
            await _world.Engines.StopAsync();
            _world.Service.Failures["StartWindowsContainersAsync"] = new IOException("service down");

            // The Windows containers start fails after Linux was stopped. The setting and mode go
            // back to Linux and the VM is started again, as the events ending in stopping,
            // stopped, starting show.
            await Assert.ThrowsAsync<IOException>(() => _world.Engines.SwitchDaemonAsync(ContainerEngineMode.WindowsContainers));

            Assert.False(_world.Settings.Get().UseWindowsContainers);
            Assert.Equal(ContainerEngineMode.Linux, _world.Mode.LastValue);
            Assert.True(_world.Service.VmRunning);
            Assert.EndsWith("failed to start,stopping,stopped,starting", _world.Events);
        }

        [Fact]
        public async Task SwitchRefusedByTheBackendBecomesAWarningAndKeepsTheSetting()
        {
            _world.Service.Features.TryRemove(WindowsFeature.Containers, out _);

            // With the Containers feature removed, the switch throws a BackendWarnException. Its
            // message puts a compatibility line before the "not supported" text that EngineTests
            // gets from the precondition check, and the setting is not saved.
            var e = await Assert.ThrowsAsync<BackendWarnException>(() => _world.Engines.SwitchDaemonAsync(ContainerEngineMode.WindowsContainers));

            Assert.StartsWith("Failed to switch because your Windows version is not compatible.\n\nWindows containers are not supported", e.Message);
            Assert.False(_world.Settings.Get().UseWindowsContainers);
        }

        [Fact]
        public async Task KernelUpdateNeededDuringRestartOnlySetsTheErrorStatus()
        {
            await _world.Engines.StartAsync();
            _world.Service.Failures["StartHyperVVMAsync"] = new WslKernelUpdateNotInstalledException();

            // A WslKernelUpdateNotInstalledException from the VM start is not thrown from
            // RestartAsync and adds nothing to Systray.Errors. It only adds the status "Failed to
            // restart" with the flag true.
            await _world.Engines.RestartAsync();

            Assert.Contains(("Failed to restart", true), _world.Systray.Statuses);
            Assert.Empty(_world.Systray.Errors);
        }
    }
}
