/*
 * Starts the helper processes the engines manage (API proxy, VPNKit, its WSL bridge, the Go
 * backend and the WSL keep-alive) and checks each one through World.HelperLog, which reads one log
 * line per start holding that start's arguments. Each test gets a fresh World, whose constructor
 * deletes old logs and whose Dispose cancels the shared shutdown source.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Engines.ManagedProcesses;
using Docker.Engines.WSL2;
using Xunit;

namespace Docker.Engines.Tests
{
    public class ManagedProcessTests : IDisposable
    {
        private readonly World _world = new World();

        public void Dispose() => _world.Dispose();

        [Fact]
        public void ApiProxyStartsForTheVmAWslDistroOrANamedPipe()
        {
            // One proxy is started three ways in a row, and each start appends to the same log.
            // The waits for 1 and then 2 lines keep the three lines in start order for the index
            // checks below.
            var proxy = new ApiProxy(_world.ShutdownCts, new DynamicPaths());
            var settings = new Settings { KubernetesEnabled = true, ExposeDockerAPIOnTCP2375 = true };

            proxy.StartWithVm(settings);
            World.HelperLog("com.docker.proxy", 1);
            proxy.StartWithWsl(new Settings(), DistroNames.Main);
            World.HelperLog("com.docker.proxy", 2);
            settings.UseWindowsContainers = true;
            proxy.StartWinNamedPipe(settings);

            var lines = World.HelperLog("com.docker.proxy", 3);
            var dockerExe = $"-dockerExe {Path.Combine(Paths.Resources, "docker.exe")}";
            // Kubernetes and TCP exposure each become a flag. The WSL start with default Settings
            // gets neither, only the distro name that DistroNames.Main gives as docker-desktop.
            Assert.EndsWith($"-kubernetesEnabled {dockerExe} -exposeTcp=127.0.0.1:2375,[::1]:2375 -inject-hosts=true -native-api=true", lines[0]);
            Assert.EndsWith($"-wsl-distro docker-desktop {dockerExe} -inject-hosts=true -native-api=true", lines[1]);
            Assert.EndsWith($"docker_engine_windows {dockerExe} -exposeTcp=127.0.0.1:2375,[::1]:2375 -inject-hosts=true -native-api=true --windows-containers", lines[2]);
        }

        [Fact]
        public void VpnKitServesItsLogsAsATarUntilItIsStoppedOrTheSystemShutsDown()
        {
            // A GUID name keeps this archive apart from any other file in the temp folder. It is
            // deleted in finally even when an assertion fails.
            var tar = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tar");
            try
            {
                // Two rounds, each of which must leave DownloadLogs returning false: the first
                // ends with Stop, the second with a system shutdown. The second Start shows that a
                // stopped VpnKit can be started again.
                for (var i = 0; i < 2; i++)
                {
                    _world.VpnKit.Start(new Settings());
                    // Polls at most 100 times with 100 ms between tries, about ten seconds, while
                    // DownloadLogs keeps returning false after the start.
                    for (var wait = 0; wait < 100 && !_world.VpnKit.DownloadLogs(tar); wait++)
                    {
                        Thread.Sleep(100);
                    }

                    var archive = Encoding.ASCII.GetString(File.ReadAllBytes(tar));
                    Assert.StartsWith("vpnkit.log\0", archive);
                    // In a POSIX tar header the member name comes first, here vpnkit.log padded
                    // with NUL, and offset 257 holds the ustar magic.
                    Assert.Equal("ustar", archive.Substring(257, 5));
                    Assert.Contains("--diagnostics", archive);
                    if (i == 0) _world.VpnKit.Stop();
                    else _world.ShutdownCts.Cancel();

                    Assert.False(_world.VpnKit.DownloadLogs(tar));
                }
            }
            finally
            {
                File.Delete(tar);
            }
        }

        [Fact]
        public void VpnKitBridgeStartsForAWslDistro()
        {
            new VpnKitBridge(_world.ShutdownCts).StartWsl(DistroNames.Main);

            Assert.EndsWith("--addr stdio --wsl-distro docker-desktop host", Assert.Single(World.HelperLog("vpnkit-bridge")));
        }

        [Fact]
        public async Task GoBackendStartsOnceAndOnlyAnExitThatStopDidNotCauseShutsDown()
        {
            var shutdown = new Mediator<Shutdown>();
            // Taken before any backend starts, so this task completes only for a Shutdown
            // published after this point.
            var shutdownRaised = shutdown.ToAsyncEventStream().Current.Next;
            var options = new CommandLineOptions { AddHostDockerInternalRegistry = true, Stage = true, TokenRefreshThreshold = "5m", AcceptLicense = true };
            var backend = new GoBackendProcess(_world.ShutdownCts, options, shutdown);

            backend.Start();
            // The second Start must do nothing: each helper log below holds exactly one line.
            backend.Start();

            Assert.EndsWith("-native-api -add-host-docker-internal-registry -stage -token-refresh-threshold 5m -accept-license",
                Assert.Single(World.HelperLog("com.docker.backend")));
            Assert.Single(World.HelperLog("com.docker.dev-envs"));
            Assert.Contains("dockerExtensionManagerAPI", Assert.Single(World.HelperLog("com.docker.extensions")));
            // Stop ends the process on purpose, so half a second later no shutdown may have been
            // raised.
            backend.Stop();
            await Task.Delay(500);
            Assert.False(shutdownRaised.IsCompleted);

            // A new instance with default options, sharing the same mediator, is started and never
            // stopped. Its exit must raise Shutdown.
            new GoBackendProcess(_world.ShutdownCts, new CommandLineOptions(), shutdown).Start();

            // WhenAny hands back the shutdown task itself only if it finished before the
            // ten-second delay.
            Assert.Same(shutdownRaised, await Task.WhenAny(shutdownRaised, Task.Delay(10000)));
            // Two lines, one for each backend started in this test.
            Assert.Equal(2, World.HelperLog("com.docker.backend", 2).Length);
        }

        [Fact]
        public void WslKeepAliveRunsInTheDistroUntilCancelled()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            // Puts the resources folder first on PATH, so the wsl.exe found first is the one whose
            // log HelperLog reads. The old PATH is restored in finally.
            Environment.SetEnvironmentVariable("PATH", Paths.Resources + Path.PathSeparator + path);
            try
            {
                // An already-cancelled token must start nothing. With expected 0, HelperLog
                // returns at once, and the log must be empty.
                new WslKeepAlive().StartAndWaitForExit(DistroNames.Main, new CancellationToken(true));
                Assert.Empty(World.HelperLog("wsl", 0));

                // A token that cancels after 500 ms allows exactly one start before
                // StartAndWaitForExit returns.
                new WslKeepAlive().StartAndWaitForExit(DistroNames.Main, new CancellationTokenSource(500).Token);

                Assert.Equal("wsl.exe -d docker-desktop -e /wsl-keepalive", Assert.Single(World.HelperLog("wsl")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
