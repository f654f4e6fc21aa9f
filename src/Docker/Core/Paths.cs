/*
 * Builds the absolute locations of the program's settings, daemon options, client config,
 * certificates, helper executables and bundled WSL images from a few base folders: the roaming and
 * machine-wide application data folders (each with a Docker subfolder), the user profile, the
 * system directory and a resources folder beside the assemblies. Only the two data folders below
 * are computed once; every property works its path out again on each read.
 */
using System;
using System.IO;

namespace Docker.Core
{
    /// <summary>
    /// Fixed locations of the program's files, rooted in the user's and the machine's folders.
    /// </summary>
    public static class Paths
    {
        /// <summary>
        /// Static readonly, so it is resolved once, when the class is first used, and later reads
        /// reuse that value.
        /// </summary>
        private static readonly string AppData =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Docker");

        private static readonly string ProgramData =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Docker");

        /// <summary>
        /// The folder of the helper executables, beside the program's assemblies.
        /// </summary>
        public static string Resources => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources");

        public static string UserProfile => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        public static string LastStartLinuxDaemonConfigFile => Path.Combine(AppData, "last-start-linux-daemon.json");
        public static string LastStartWindowsDaemonConfigFile => Path.Combine(AppData, "last-start-windows-daemon.json");
        /// <summary>
        /// Rooted in the user's profile under .docker rather than in the AppData folder used by the
        /// other per-user files.
        /// </summary>
        public static string DockerClientConfigFile => Path.Combine(UserProfile, ".docker", "config.json");
        public static string ExtensionsApplicationData => Path.Combine(AppData, "extensions.json");
        public static string DockerCertsdDirectory => Path.Combine(ProgramData, "certs.d");
        public static string WslBaseLinuxkitIso => Path.Combine(Resources, "wsl", "docker-for-wsl.iso");
        public static string WslCLIIso => Path.Combine(Resources, "wsl", "docker-wsl-cli.iso");
        public static string WslExe => Path.Combine(Environment.SystemDirectory, "wsl.exe");

        /// <summary>
        /// Resolves a relative path against the process's current directory at the time of the
        /// call; an empty or invalid path throws.
        /// </summary>
        public static string FullPath(string path)
        {
            return Path.GetFullPath(path);
        }
    }
}
