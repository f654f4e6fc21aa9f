/*
 * Runs vpnkit-bridge.exe as two separate managed processes. One listens on an address built from
 * the zero GUID and the bridge's known GUID. The other talks over stdio inside a named WSL distro.
 * Stop stops both of them.
 */
using Docker.Core;

namespace Docker.Engines.ManagedProcesses
{
    public class VpnKitBridge : IVpnKitBridge
    {
        private readonly ManagedProcess _bridgeProcessHyperV;
        private readonly ManagedProcess _bridgeProcessWSL;

        public VpnKitBridge(ISystemShutdownCancellationTokenSource shutdownCTS)
        {
            // The two processes differ only in the last ManagedProcess flag, which is true here
            // and false for the WSL one.
            _bridgeProcessHyperV = new ManagedProcess(shutdownCTS, typeof(VpnKitBridge), "vpnkit-bridge.exe", true);
            _bridgeProcessWSL = new ManagedProcess(shutdownCTS, typeof(VpnKitBridge), "vpnkit-bridge.exe", false);
        }

        public void Start()
        {
            _bridgeProcessHyperV.Start("--disable ssh-auth,osxfs-data,wsl2-bootstrap-expose-ports,transfused,wsl2-cross-distro-service --addr listen://00000000-0000-0000-0000-000000000000/" + KnownGuids.DockerVpnkitBridge + " host", null, null);
        }
        public void Stop()
        {
            _bridgeProcessHyperV.Stop();
            _bridgeProcessWSL.Stop();
        }
        public void StartWsl(string distro)
        {
            // This start disables a different set of services from the Hyper-V start, adding
            // filesystem-event, filesystem-test and http-proxy-control.
            _bridgeProcessWSL.Start($"--disable ssh-auth,osxfs-data,transfused,filesystem-event,filesystem-test,http-proxy-control --addr stdio --wsl-distro {distro} host", null, null);
        }
    }
}
