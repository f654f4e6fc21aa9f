using System;
using System.IO;

namespace Docker.Core
{
    /// <summary>
    /// The user's settings, each with a working default.
    /// </summary>
    public class Settings
    {
        public bool WslEngineEnabled { get; set; }
        public bool DisplayedTutorial { get; set; }
        public bool UseWindowsContainers { get; set; }
        public string DataFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Docker", "vm-data");
        public int DiskSizeMiB { get; set; } = 65536;
        public int LifecycleTimeoutSeconds { get; set; } = 120;
        public bool SkipUpdateToWSLPrompt { get; set; }
        public bool ExposeDockerAPIOnTCP2375 { get; set; }
        public bool KubernetesEnabled { get; set; }
        public int VpnKitMaxPortIdleTime { get; set; } = 300;

        /// <summary>
        /// The subnet of the VM's network, from which vpnkit's addresses are taken.
        /// </summary>
        public string VpnKitCidr { get; set; } = "192.168.65.0/24";
    }
}
