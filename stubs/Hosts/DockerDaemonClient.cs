// Stand-in for the engine API (IDockerDaemonClient): answers while an engine of the service stand-in runs
// (the VM's engine, booted and not paused, or the Windows containers service), else throws.
using System.Net.Http;
using System.Threading.Tasks;
using Docker.Core;

namespace Docker.Stubs.Hosts
{
    public class DockerDaemonClient : IDockerDaemonClient
    {
        private readonly ServiceApiClient _service;

        public DockerDaemonClient(ServiceApiClient service)
        {
            _service = service;
        }

        public Task GetAsync(string path)
        {
            return _service.EngineAnswers
                ? Task.CompletedTask
                : Task.FromException(new HttpRequestException($"GET {path}: no engine is running"));
        }
    }
}
