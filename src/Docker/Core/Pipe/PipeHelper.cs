using System.IO.Pipes;

namespace Docker.Core.Pipe
{
    public static class PipeHelper
    {
        /// <summary>
        /// A client of the named pipe on this machine; the caller connects it.
        /// </summary>
        public static NamedPipeClientStream NewClientStream(string name)
        {
            return new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        }
    }
}
