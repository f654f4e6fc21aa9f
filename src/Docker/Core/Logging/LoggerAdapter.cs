using System;
using HttpOverStream.Logging;

namespace Docker.Core.Logging
{
    /// <summary>
    /// Lets the named-pipe HTTP client write to the program's log.
    /// </summary>
    public class LoggerAdapter : ILoggerHttpOverStream
    {
        private readonly ILogger _logger;

        public LoggerAdapter(ILogger logger)
        {
            _logger = logger;
        }

        public void LogError(string message, Exception exception = null)
        {
            _logger.Error(exception == null ? message : $"{message}: {exception.Message}");
        }

        public void LogVerbose(string message)
        {
            _logger.Debug(message);
        }
    }
}
