using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Docker.Core.IPC
{
    /// <summary>
    /// Names the caller on each request to one of the program's servers, and logs each call and its status.
    /// </summary>
    public class Client : DelegatingHandler
    {
        private readonly string _callerName;
        private readonly string _serverName;
        private readonly ILogger _logger = new Logger(typeof(Client));

        public Client(string callerName, string serverName)
        {
            _callerName = callerName;
            _serverName = serverName;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.TryAddWithoutValidation("User-Agent", _callerName);
            var call = $"{_callerName} -> {_serverName}: {request.Method} {request.RequestUri.PathAndQuery}";
            _logger.Debug(call);
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            _logger.Debug($"{call}: {(int)response.StatusCode} {response.ReasonPhrase}");
            return response;
        }
    }
}
