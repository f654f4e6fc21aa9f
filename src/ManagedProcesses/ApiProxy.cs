/*
 * Builds the command line for com.docker.proxy.exe and runs it through a single ManagedProcess in
 * one of three modes: a VM backend, a WSL distro, or Windows containers. Each mode listens on the
 * docker_engine_windows named pipe and appends the Kubernetes and common flags. Those flags are
 * recomputed from the Settings passed to each start. The WSL mode adds the distro name, the
 * Windows-containers mode adds --windows-containers, and only the VM mode sets HOME. Stop ends
 * whichever mode was started.
 */
using System.Collections.Generic;
using Docker.Core;

namespace Docker.Engines.ManagedProcesses
{
    public class ApiProxy : IProxyProcess
    {
        private readonly IDynamicPaths _dynamicPaths;
        private readonly ManagedProcess _process;

        public ApiProxy(ISystemShutdownCancellationTokenSource shutdownCTS, IDynamicPaths dynamicPaths)
        {
            _dynamicPaths = dynamicPaths;
            _process = new ManagedProcess(shutdownCTS, typeof(ApiProxy), "com.docker.proxy.exe", logStderr: true);
        }

        private string CommonArgs(Settings settings)
        {
            // The flag exposes port 2375 on both IPv4 and IPv6 loopback only when the setting is
            // on; when it is off, the empty string is still joined in.
            var exposeTcpPort = settings.ExposeDockerAPIOnTCP2375
                ? "-exposeTcp=127.0.0.1:2375,[::1]:2375"
                : string.Empty;
            var injectHosts = "-inject-hosts=true";
            var nativeApi = "-native-api=true";

            return string.Join(" ", exposeTcpPort, injectHosts, nativeApi);
        }

        private string KubernetesArgs(Settings settings)
        {
            // The Kubernetes flag is dropped in Windows-containers mode even when Kubernetes is
            // enabled, but the quoted docker exe path is passed in every case.
            string kubernetesArg = settings.KubernetesEnabled && !settings.UseWindowsContainers
                ? "-kubernetesEnabled "
                : "";

            string dockerExePath = _dynamicPaths.GetDockerExe();
            return kubernetesArg + $" -dockerExe \"{dockerExePath}\"";
        }

        public void Stop()
        {
            _process.Stop();
        }

        public void StartWithVm(Settings settings)
        {
            var home = Paths.FullPath(Paths.UserProfile);
            var envVar = new Dictionary<string, string>
            {
                { "HOME", home }
            };
            _process.Start(
                $"-windowsPipe=\\\\.\\pipe\\docker_engine_windows {KubernetesArgs(settings)} {CommonArgs(settings)}",
                envVar: envVar);
        }

        public void StartWithWsl(Settings settings, string distro)
        {
            _process.Start(
                $"-windowsPipe=\\\\.\\pipe\\docker_engine_windows -wsl-distro {distro} {KubernetesArgs(settings)} {CommonArgs(settings)}");
        }

        public void StartWinNamedPipe(Settings settings)
        {
            _process.Start(
                $"-windowsPipe=\\\\.\\pipe\\docker_engine_windows {KubernetesArgs(settings)} {CommonArgs(settings)} --windows-containers");
        }
    }
}
