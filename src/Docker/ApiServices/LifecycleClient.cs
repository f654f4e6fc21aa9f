/*
 * Talks HTTP to a local lifecycle server over the named pipe "dockerLifecycleServer". One
 * HttpClient is built in the constructor and used for every call, so an instance is meant to be
 * created once and disposed when finished. Ping and VM resume are GET requests checked only for a
 * success status. The Docker state comes back as JSON and is deserialized into DockerState.
 * WslTaskEndedException carries no data.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Docker.Core;
using Docker.Core.IPC;
using Docker.Core.Logging;
using Docker.Engines;
using HttpOverStream.NamedPipe;

namespace Docker.ApiServices
{
    public class WslTaskEndedException : Exception
    {
    }

    public class LifecycleClient : ILifecycleClient, IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger _logger = new Logger(typeof(LifecycleClient));

        public LifecycleClient()
        {
            // Requests pass through a Client delegating handler that is given both ends' names,
            // and a pipe connection not made within 10 seconds fails the request.
            _httpClient = new NamedPipeHttpClientBuilder("dockerLifecycleServer")
                .WithLogger(new LoggerAdapter(_logger))
                .WithDelegatingHandler(new Client("LifecycleClient", "LifecycleServer"))
                .WithNamedPipeConnectionTimeout(TimeSpan.FromSeconds(10))
                .Build();
        }

        public async Task PingAsync(CancellationToken cancellationToken)
        {
            var response = await _httpClient.GetAsync("/ping", cancellationToken).ConfigureAwait(false);
            // EnsureSuccessStatusCode throws HttpRequestException on any non-2xx status, so a
            // failed ping reaches the caller as an exception rather than a return value.
            response.EnsureSuccessStatusCode();
        }

        public async Task<DockerState> GetDockerStateAsync(CancellationToken cancellationToken)
        {
            return await _httpClient.GetJsonAsync<DockerState>("/docker", cancellationToken).ConfigureAwait(false);
        }

        public async Task VMResumeAsync(CancellationToken cancellationToken)
        {
            var response = await _httpClient.GetAsync("/vm/resume", cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        public void Dispose()
        {
            // The null-conditional call makes Dispose harmless even if the constructor did not
            // finish building the client.
            _httpClient?.Dispose();
        }
    }
}
