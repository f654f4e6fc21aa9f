// Stand-in for the lifecycle server inside the Linux VM: HTTP/1.1 on the dockerLifecycleServer named pipe
// (under Mono the Unix socket /tmp/CoreFxPipe_dockerLifecycleServer). GET /ping answers 200, GET /docker the
// VM's engine state as DockerState JSON, GET /vm/resume 200 (counted in Resumes); anything else 404.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Docker.Engines;
using Newtonsoft.Json;

namespace Docker.Stubs.Hosts
{
    public class LifecycleServer
    {
        public const string PipeName = "dockerLifecycleServer";
        private readonly object _lock = new object();
        private readonly Func<DockerState> _state;
        private NamedPipeServerStream _listening;
        private int _resumes;

        public LifecycleServer(Func<DockerState> state)
        {
            _state = state;
        }

        public int Resumes => Volatile.Read(ref _resumes);

        public void Start()
        {
            lock (_lock)
            {
                if (_listening != null) return;
                _listening = Listen();
                var first = _listening;
                Task.Run(() => AcceptAsync(first));
            }
        }

        /// <summary>Disposes the listening instance, which releases the pipe once the answers under way end.</summary>
        public void Stop()
        {
            lock (_lock)
            {
                _listening?.Dispose();
                _listening = null;
            }
        }

        private static NamedPipeServerStream Listen() => new NamedPipeServerStream(PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        private async Task AcceptAsync(NamedPipeServerStream server)
        {
            while (true)
            {
                try
                {
                    await server.WaitForConnectionAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return; // disposed by Stop
                }

                var connected = server;
                lock (_lock)
                {
                    if (_listening != connected)
                    {
                        connected.Dispose();
                        return;
                    }

                    // Under Mono all instances share one socket: the next one listens before this one is disposed.
                    server = _listening = Listen();
                }

                _ = Task.Run(() => Answer(connected));
            }
        }

        private void Answer(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    var reader = new StreamReader(pipe, Encoding.ASCII, false, 1024, true);
                    var request = (reader.ReadLine() ?? "").Split(' ');
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }

                    var route = request[0] + " " + (request.Length > 1 ? request[1].Split('?')[0] : "");
                    var body = route == "GET /docker" ? JsonConvert.SerializeObject(_state()) : "";
                    var found = route == "GET /ping" || route == "GET /docker" || route == "GET /vm/resume";
                    if (route == "GET /vm/resume") Interlocked.Increment(ref _resumes);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    var head = Encoding.ASCII.GetBytes((found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") +
                        $"\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
                    pipe.Write(head, 0, head.Length);
                    pipe.Write(bytes, 0, bytes.Length);
                    pipe.Flush();
                }
                catch (Exception)
                {
                    // the client went away
                }
            }
        }
    }
}
