// Stand-in for the named-pipe HTTP client library the engine code imports (not served by any registry).
using System;
using System.Net.Http;
using HttpOverStream.Logging;

namespace HttpOverStream.NamedPipe
{
    public class NamedPipeHttpClientBuilder
    {
        private readonly string _pipeName;
        private ILoggerHttpOverStream _logger;
        private DelegatingHandler _delegatingHandler;
        private TimeSpan _connectionTimeout = TimeSpan.FromSeconds(30);

        public NamedPipeHttpClientBuilder(string pipeName)
        {
            _pipeName = pipeName;
        }

        public NamedPipeHttpClientBuilder WithLogger(ILoggerHttpOverStream logger)
        {
            _logger = logger;
            return this;
        }

        public NamedPipeHttpClientBuilder WithDelegatingHandler(DelegatingHandler delegatingHandler)
        {
            _delegatingHandler = delegatingHandler;
            return this;
        }

        public NamedPipeHttpClientBuilder WithNamedPipeConnectionTimeout(TimeSpan timeout)
        {
            _connectionTimeout = timeout;
            return this;
        }

        public HttpClient Build()
        {
            HttpMessageHandler handler = new NamedPipeHttpMessageHandler(_pipeName, _connectionTimeout, _logger);
            if (_delegatingHandler != null)
            {
                _delegatingHandler.InnerHandler = handler;
                handler = _delegatingHandler;
            }

            return new HttpClient(handler) { BaseAddress = new Uri("http://localhost") };
        }
    }
}
