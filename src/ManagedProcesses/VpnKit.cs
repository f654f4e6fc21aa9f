/*
 * Runs vpnkit.exe through a ManagedProcess that is given the shutdown token source. The command
 * line is built from settings and from gateway, host and address-range values that IpHelper works
 * out. Start points vpnkit at an ethernet pipe and a diagnostics pipe. DownloadLogs later connects
 * to that diagnostics pipe as a client and streams everything it sends into a file. Stop hands off
 * to the managed process.
 */
using Docker.Core;
using Docker.Core.Pipe;
using System;
using System.IO;
using System.IO.Pipes;

namespace Docker.Engines.ManagedProcesses
{
    public class VpnKit : IVpnKit
    {
        private readonly ManagedProcess _process;
        readonly ILogger _logger = new Logger(typeof(VpnKit));
        public VpnKit(ISystemShutdownCancellationTokenSource shutdownCTS)
        {
            _process = new ManagedProcess(shutdownCTS, typeof(VpnKit), "vpnkit.exe", true);
        }
        public void Start(Settings settings)
        {
            string httpProxyFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Docker", "http_proxy.json");
            var ipHelper = new IpHelper();

            // The HTTP proxy file path under roaming AppData is quoted so that spaces in a profile
            // path survive, and --hosts is given an empty quoted string.
            var arguments = $@"--ethernet \\.\pipe\dockerVpnkit --port-max-idle-time {settings.VpnKitMaxPortIdleTime} --hosts """" --http ""{httpProxyFile}"" --diagnostics \\.\pipe\dockerVpnKitDiagnostics"
                      + $" --listen-backlog 32 --gateway-ip {ipHelper.VpnkitGatewayIp(settings)} --host-ip {ipHelper.VpnkitHostIp(settings)} --lowest-ip {ipHelper.VpnkitLowestIp(settings)} --highest-ip {ipHelper.VpnkitHighestIp(settings)}";

            _process.Start(arguments, null, null);
        }
        public bool DownloadLogs(string destinationTarFile)
        {
            try
            {
                using (var file = File.Create(destinationTarFile))
                {
                    using (NamedPipeClientStream clientStream = PipeHelper.NewClientStream("dockerVpnKitDiagnostics"))
                    {
                        // With a zero timeout, Connect throws at once if the diagnostics pipe is
                        // not there; the catch then logs a warning and returns false.
                        clientStream.Connect(0);
                        clientStream.CopyTo(file);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                _logger.Warning($"Unable to download logs: {e.Message}");
                return false;
            }
        }
        public void Stop()
        {
            _process.Stop();
        }
    }
}
