/*
 * Runs the docker executable resolved by DynamicPaths in serve mode as a managed child process
 * that logs its stderr, so the CLI API is served on a named pipe; Start and Stop only forward to
 * that process.
 */
using Docker.Core;

namespace Docker.Engines.ManagedProcesses
{
    public class DockerCliAPIServer : IDockerCliAPIServer
    {
        private readonly ManagedProcess _dockerCliServer;

        public DockerCliAPIServer(ISystemShutdownCancellationTokenSource shutdownCTS, DynamicPaths dynamicPaths)
        {
            _dockerCliServer = new ManagedProcess(shutdownCTS, typeof(DockerCliAPIServer), dynamicPaths.GetDockerExe(), logStderr: true);
        }

        /// <summary>
        /// Start the serve api listening on pipe //./pipe/dockerCliApi
        /// </summary>
        public void Start()
        {
            _dockerCliServer.Start("serve --address npipe:////./pipe/dockerCliApi");
        }

        public void Stop()
        {
            _dockerCliServer.Stop();
        }
    }
}
