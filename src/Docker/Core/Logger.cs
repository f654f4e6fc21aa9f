using System;
using System.IO;
using System.Text;

namespace Docker.Core
{
    /// <summary>
    /// Writes one line per message, with the time, the level and the logger's name, to standard error.
    /// </summary>
    public class Logger : ILogger
    {
        private static readonly object ConsoleLock = new object();
        private readonly string _name;

        public Logger(Type type) : this(type.Name)
        {
        }

        public Logger(string name)
        {
            _name = name;
        }

        public void Debug(string message) => Write("DEBUG", message);
        public void Info(string message) => Write("INFO", message);
        public void Warning(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);

        public Stream AsStream()
        {
            return new LineStream(this);
        }

        private void Write(string level, string message)
        {
            lock (ConsoleLock)
            {
                Console.Error.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}][{level}][{_name}] {message}");
            }
        }

        /// <summary>
        /// Collects the bytes written to it and logs each complete line; several writers may share it.
        /// </summary>
        private class LineStream : Stream
        {
            private readonly Logger _logger;
            private readonly MemoryStream _line = new MemoryStream();

            public LineStream(Logger logger)
            {
                _logger = logger;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                lock (_line)
                {
                    for (var i = offset; i < offset + count; i++)
                    {
                        if (buffer[i] == '\n')
                        {
                            Flush();
                        }
                        else
                        {
                            _line.WriteByte(buffer[i]);
                        }
                    }
                }
            }

            public override void Flush()
            {
                lock (_line)
                {
                    if (_line.Length == 0) return;
                    _logger.Info(Encoding.UTF8.GetString(_line.ToArray()).TrimEnd('\r'));
                    _line.SetLength(0);
                }
            }

            protected override void Dispose(bool disposing)
            {
                Flush();
                base.Dispose(disposing);
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
