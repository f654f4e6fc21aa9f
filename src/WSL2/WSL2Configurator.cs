/*
 * Builds the bootstrap configuration from the fixed ISO locations and converts their Windows paths
 * into the /mnt/host form used inside the distro.
 */
using System.IO;
using Docker.Core;

namespace Docker.Engines.WSL2
{
    public class WSL2Configurator : IWSL2Configurator
    {
        public WSL2Configuration PrepareConfiguration(Settings settings)
        {
            return new WSL2Configuration
            {
                AdditionalArgs = string.Empty,
                BaseImageIso = ToWslPath(Paths.WslBaseLinuxkitIso),
                CliIso = ToWslPath(Paths.WslCLIIso),
            };
        }

        /// <summary>
        /// Treats the first character as the drive letter and drops the first two characters; for
        /// example, C:\Program Files\x becomes /mnt/host/c/Program Files/x.
        /// </summary>
        public static string ToWslPath(string windowsPath)
        {
            string s = Path.GetFullPath(windowsPath);
            string drive = s.Substring(0, 1).ToLowerInvariant();
            string pathWithoutDrive = s.Substring(2).Replace('\\', '/');
            return "/mnt/host/" + drive + pathWithoutDrive;
        }
    }
}
