/*
 * Registers, checks and removes the two WSL distros, docker-desktop and docker-desktop-data, by
 * issuing wsl.exe commands through IWslCommand. ProvisionAsync lists the registered distros once,
 * unregisters any left in the installing state and terminates the others. It then reimports
 * docker-desktop unless its wsl-bootstrap version matches the channel and build, and imports the
 * data distro only when it is absent. That dictionary is the shared state of one call: removing an
 * entry is what makes the later steps treat a distro as missing.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Docker.ApiServices.WSL2;
using Docker.Core;

namespace Docker.Engines.WSL2
{
    public class WSL2Provisioning : IWSL2Provisioning
    {
        private readonly IWslCommand _wslCommand;
        private readonly IVersion _version;
        private readonly IChannel _channel;
        private readonly IWSL2DistroDirCleanup _distroDirCleanup;
        private readonly IWslDistroInfoProvider _distroInfoProvider;
        private readonly ILogger _logger = new Logger(typeof(WSL2Provisioning));

        public WSL2Provisioning(
            IWslCommand wslCommand,
            IVersion version,
            IChannel channel,
            IWSL2DistroDirCleanup distroDirCleanup,
            IWslDistroInfoProvider distroInfoProvider)
        {
            _wslCommand = wslCommand;
            _version = version;
            _channel = channel;
            _distroDirCleanup = distroDirCleanup;
            _distroInfoProvider = distroInfoProvider;
        }

        /// <summary>
        /// The dictionary is keyed by exact distro name; ToDictionary throws if the provider
        /// returns two distros with the same name.
        /// </summary>
        private async Task<Dictionary<string, WslDistro>> ListDistrosAsync()
        {
            IEnumerable<WslDistro> distros = await _distroInfoProvider.GetAllWslDistrosAsync()
                .ConfigureAwait(continueOnCapturedContext: false);
            return distros.ToDictionary(d => d.Name);
        }

        public async Task ProvisionAsync(string dataDir, CancellationToken cancelToken)
        {
            Dictionary<string, WslDistro> distros = await ListDistrosAsync().ConfigureAwait(continueOnCapturedContext: false);
            if (distros.TryGetValue("docker-desktop", out WslDistro mainDistro))
            {
                // Distro has failed to be imported last time engine started. Although wsl won't fail next time we try to import it, the following errors will arise and cause engine to fail.
                // For this reason we will unregister the distro, so it can be cleanly imported again.
                if (mainDistro.State.ToLowerInvariant() == "installing")
                {
                    // Dropping the entry after unregistering makes
                    // UnregisterMainDistroIfNotUpToDateAsync return false, so docker-desktop is
                    // imported again below.
                    await UnregisterDistroAsync("docker-desktop").ConfigureAwait(continueOnCapturedContext: false);
                    distros.Remove("docker-desktop");
                }
                else
                {
                    // A registered distro in any other state is terminated, so the version check
                    // and any reimport run against a stopped distro.
                    await TerminateDistroAsync("docker-desktop").ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            if (distros.TryGetValue("docker-desktop-data", out WslDistro dataDistro))
            {
                // Distro has failed to be imported last time engine started. Although wsl won't fail next time we try to import it, the following errors will arise and cause engine to fail.
                // For this reason we will unregister the distro, so it can be cleanly imported again.
                if (dataDistro.State.ToLowerInvariant() == "installing")
                {
                    await UnregisterDistroAsync("docker-desktop-data").ConfigureAwait(continueOnCapturedContext: false);
                    // Likewise, the missing key makes the ContainsKey check further down import
                    // docker-desktop-data again into dataDir.
                    distros.Remove("docker-desktop-data");
                }
                else
                {
                    await TerminateDistroAsync("docker-desktop-data").ConfigureAwait(continueOnCapturedContext: false);
                }
            }

            _logger.Info("Checking docker-desktop");
            // False means docker-desktop was absent or has just been unregistered; in both cases
            // it needs a fresh import.
            bool upToDate = await UnregisterMainDistroIfNotUpToDateAsync(distros);
            if (!upToDate)
            {
                await DeployDistroAsync(
                        "docker-desktop",
                        Paths.WslBootstrappingDistroPath,
                        Paths.DefaultWslDistroDir)
                    .ConfigureAwait(continueOnCapturedContext: false);
                // The version is written into the freshly imported distro, so the next
                // provisioning reads ExpectedBootstrapVersion back and skips the reimport.
                WslShortLivedCommandResult setVersionResult = await _wslCommand.RunShortLivedAsync(
                        "-d docker-desktop -u root -e wsl-bootstrap version set \"" + this.ExpectedBootstrapVersion + "\"",
                        null
                    )
                    .ConfigureAwait(continueOnCapturedContext: false);
                setVersionResult.LogAndThrowIfUnexpectedExitCode("Failed to set version to docker-desktop: ",
                    _logger);
            }

            _logger.Info("Checking docker-desktop-data");
            // An existing data distro is only terminated above and never replaced here; it is
            // imported only when it was missing or was left in the installing state.
            if (!distros.ContainsKey("docker-desktop-data"))
            {
                await DeployDistroAsync(
                        "docker-desktop-data",
                        Paths.WslDataDistroPath,
                        dataDir)
                    .ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        public async Task UnprovisionAsync(bool keepData)
        {
            // Distros are terminated before being listed and unregistered; with keepData true,
            // only docker-desktop is unregistered and docker-desktop-data stays registered.
            await TerminateDistrosAsync().ConfigureAwait(continueOnCapturedContext: false);
            Dictionary<string, WslDistro> distros = await ListDistrosAsync().ConfigureAwait(continueOnCapturedContext: false);
            if (distros.ContainsKey("docker-desktop"))
            {
                await UnregisterDistroAsync("docker-desktop").ConfigureAwait(continueOnCapturedContext: false);
            }
            if (!keepData && distros.ContainsKey("docker-desktop-data"))
            {
                await UnregisterDistroAsync("docker-desktop-data").ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// This checks registration only, so a distro stuck in the installing state still counts as
        /// deployed.
        /// </summary>
        public async Task<bool> IsMainDistroDeployedAsync()
        {
            Dictionary<string, WslDistro> distros = await ListDistrosAsync()
                .ConfigureAwait(continueOnCapturedContext: false);
            return distros.ContainsKey("docker-desktop");
        }

        public async Task TerminateDistrosAsync()
        {
            Dictionary<string, WslDistro> distros = await ListDistrosAsync().ConfigureAwait(continueOnCapturedContext: false);
            if (distros.ContainsKey("docker-desktop"))
            {
                await TerminateDistroAsync("docker-desktop").ConfigureAwait(continueOnCapturedContext: false);
            }
            if (distros.ContainsKey("docker-desktop-data"))
            {
                await TerminateDistroAsync("docker-desktop-data").ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Joins the channel name and build number with a hyphen; for example, channel stable with
        /// build 1234 gives stable-1234.
        /// </summary>
        private string ExpectedBootstrapVersion => $"{_channel.Name}-{_version.BuildNumber}";

        private async Task<bool> UnregisterMainDistroIfNotUpToDateAsync(Dictionary<string, WslDistro> existingDistros)
        {
            if (!existingDistros.ContainsKey("docker-desktop"))
            {
                return false;
            }

            WslShortLivedCommandResult versionCommand = await _wslCommand.RunShortLivedAsync("-d docker-desktop -u root -e wsl-bootstrap version", null).ConfigureAwait(continueOnCapturedContext: false);
            // The distro counts as up to date only when the version command exits with 0, the
            // build is not local, and the trimmed output equals the expected string, so local
            // builds are always reimported. Any other outcome, including a failing command,
            // unregisters the distro.
            if (versionCommand.ExitCode == 0 && !_version.IsLocalBuild() && versionCommand.Stdout.Trim() == this.ExpectedBootstrapVersion)
            {
                return true;
            }
            await UnregisterDistroAsync("docker-desktop").ConfigureAwait(continueOnCapturedContext: false);
            return false;
        }

        private async Task TerminateDistroAsync(string name)
        {
            WslShortLivedCommandResult res = await _wslCommand.RunShortLivedAsync("--terminate " + name)
                .ConfigureAwait(continueOnCapturedContext: false);
            res.LogAndThrowIfUnexpectedExitCode("Failed to terminate distro: ", _logger);
        }

        private async Task UnregisterDistroAsync(string name)
        {
            WslShortLivedCommandResult res = await _wslCommand.RunShortLivedAsync("--unregister " + name)
                .ConfigureAwait(continueOnCapturedContext: false);
            res.LogAndThrowIfUnexpectedExitCode("Failed to unregister distro: ", _logger);
        }

        /// <summary>
        /// PrepareDir empties the destination first, because wsl --import writes the new distro's
        /// disk there; the import always requests WSL version 2.
        /// </summary>
        private async Task DeployDistroAsync(string name, string source, string destinationDir)
        {
            _logger.Info($"deploying WSL distro {name} to {destinationDir}");

            _distroDirCleanup.PrepareDir(destinationDir);

            WslShortLivedCommandResult res = await _wslCommand.RunShortLivedAsync($"--import {name} \"{destinationDir}\" \"{source}\" --version 2")
                .ConfigureAwait(continueOnCapturedContext: false);
            res.LogAndThrowIfUnexpectedExitCode($"Failed to deploy distro {name} to {destinationDir}: ", _logger);
        }
    }
}
