using System.IO;
using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(Logger))]
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);

        /// <summary>
        /// A writable stream that logs each line written to it.
        /// </summary>
        Stream AsStream();
    }
}
