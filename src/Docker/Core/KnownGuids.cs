namespace Docker.Core
{
    public static class KnownGuids
    {
        /// <summary>
        /// The Hyper-V socket service on which the VM's vpnkit-bridge listens.
        /// </summary>
        public const string DockerVpnkitBridge = "1039ac1f-844e-4257-9fc3-01e61780a953";
    }
}
