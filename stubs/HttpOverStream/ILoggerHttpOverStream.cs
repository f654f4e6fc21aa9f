// Stand-in for the named-pipe HTTP client library the engine code imports (not served by any registry).
using System;

namespace HttpOverStream.Logging
{
    public interface ILoggerHttpOverStream
    {
        void LogError(string message, Exception exception = null);

        void LogVerbose(string message);
    }
}
