/*
 * Checks two WSL 2 pieces without a World: the argument string WSL2Configurator builds for the
 * bootstrap command, and the fail-fast log filter, whose task faults on the first line that
 * matches a known startup error.
 */
using System;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Engines.WSL2;
using Xunit;

namespace Docker.Engines.Tests
{
    public class Wsl2Tests
    {
        [Fact]
        public void ConfigurationGivesTheBootstrapArguments()
        {
            // The image paths are /mnt/host/ followed by a host path, so only the fixed parts are
            // asserted. AdditionalArgs must come last.
            var configuration = new WSL2Configurator().PrepareConfiguration(new Settings());
            configuration.AdditionalArgs = "--debug";

            var args = configuration.ToWSLArgs();

            Assert.StartsWith("-d docker-desktop -u root -e wsl-bootstrap run --base-image \"/mnt/host/", args);
            Assert.Contains("/resources/wsl/docker-for-wsl.iso\" --cli-iso \"/mnt/host/", args);
            Assert.EndsWith("/resources/wsl/docker-wsl-cli.iso\" --debug", args);
        }

        /// <summary>
        /// A matching fragment anywhere in a line counts, as the first case shows with text on both
        /// sides.
        /// </summary>
        [Theory]
        [InlineData("x Error creating 000-metadata: y")]
        [InlineData("Error creating 002-bridge")]
        [InlineData("docker: OCI runtime create failed: z")]
        public async Task FailFastFilterFaultsOnTheFirstErrorLine(string line)
        {
            var (filter, task) = WSL2FailFastLogFilter.CreateFilterAndTask();
            // A line with no error fragment leaves the task pending.
            filter("starting");
            Assert.True(task.IsPending());

            filter(line);
            // A second matching line after the fault must not change the message, which still
            // names the first line.
            filter(line);

            var e = await Assert.ThrowsAsync<WSL2ErrorFoundInLogsException>(() => task);
            Assert.Equal("Error found in logs indicating startup will most likely fail: " + line, e.Message);
        }
    }
}
