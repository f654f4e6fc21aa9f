// Stand-in for the named-pipe HTTP client library the engine code imports (not served by any registry).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HttpOverStream.Logging;

namespace HttpOverStream.NamedPipe
{
    internal class NamedPipeHttpMessageHandler : HttpMessageHandler
    {
        private static readonly string[] Skipped = { "Host", "Connection", "Content-Length", "Transfer-Encoding" };
        private readonly string _pipeName;
        private readonly TimeSpan _timeout;
        private readonly ILoggerHttpOverStream _logger;

        public NamedPipeHttpMessageHandler(string pipeName, TimeSpan timeout, ILoggerHttpOverStream logger)
        {
            _pipeName = pipeName;
            _timeout = timeout;
            _logger = logger;
        }

        // Task.Run keeps the awaits below off any caller synchronization context.
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            return Task.Run(() => ExchangeAsync(request, ct), ct);
        }

        private async Task<HttpResponseMessage> ExchangeAsync(HttpRequestMessage request, CancellationToken ct)
        {
            _logger?.LogVerbose($"{request.Method} {request.RequestUri} over pipe {_pipeName}");
            using (var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                try
                {
                    await pipe.ConnectAsync((int)_timeout.TotalMilliseconds, ct);
                }
                catch (Exception e)
                {
                    _logger?.LogError($"Connecting to pipe {_pipeName} failed", e);
                    throw;
                }

                try
                {
                    var body = request.Content == null ? null : await request.Content.ReadAsByteArrayAsync();
                    var head = new StringBuilder($"{request.Method} {request.RequestUri.PathAndQuery} HTTP/1.1\r\nHost: localhost\r\n");
                    var headers = request.Content == null ? request.Headers : request.Headers.Concat(request.Content.Headers);
                    foreach (var h in headers.Where(h => !Skipped.Contains(h.Key, StringComparer.OrdinalIgnoreCase)))
                    {
                        head.Append($"{h.Key}: {string.Join(", ", h.Value)}\r\n");
                    }

                    head.Append(body == null ? string.Empty : $"Content-Length: {body.Length}\r\n").Append("Connection: close\r\n\r\n");
                    var bytes = Encoding.ASCII.GetBytes(head.ToString()).Concat(body ?? new byte[0]).ToArray();
                    await pipe.WriteAsync(bytes, 0, bytes.Length, ct);
                    await pipe.FlushAsync(ct);
                    return await ReadResponseAsync(pipe, request, ct);
                }
                catch (Exception e)
                {
                    _logger?.LogError($"HTTP exchange over pipe {_pipeName} failed", e);
                    throw;
                }
            }
        }

        private static async Task<HttpResponseMessage> ReadResponseAsync(Stream pipe, HttpRequestMessage request, CancellationToken ct)
        {
            var status = (await ReadLineAsync(pipe, ct) ?? string.Empty).Split(new[] { ' ' }, 3);
            if (status.Length < 2 || !status[0].StartsWith("HTTP/"))
            {
                throw new HttpRequestException("Invalid HTTP status line");
            }

            var response = new HttpResponseMessage((HttpStatusCode)int.Parse(status[1]))
            {
                Version = Version.Parse(status[0].Substring(5)),
                ReasonPhrase = status.Length > 2 ? status[2] : string.Empty,
                RequestMessage = request,
            };
            var contentHeaders = new List<string[]>();
            string line;
            while (!string.IsNullOrEmpty(line = await ReadLineAsync(pipe, ct)))
            {
                var pair = line.Split(new[] { ':' }, 2).Select(s => s.Trim()).ToArray();
                if (pair.Length == 2 && !response.Headers.TryAddWithoutValidation(pair[0], pair[1]))
                {
                    contentHeaders.Add(pair);
                }
            }

            var body = new MemoryStream();
            var length = contentHeaders.FirstOrDefault(p => p[0].Equals("Content-Length", StringComparison.OrdinalIgnoreCase));
            if (response.Headers.TransferEncodingChunked == true)
            {
                long size;
                while ((size = long.Parse((await ReadLineAsync(pipe, ct) ?? string.Empty).Split(';')[0].Trim(), NumberStyles.HexNumber)) > 0)
                {
                    await CopyAsync(pipe, body, size, ct);
                    await ReadLineAsync(pipe, ct);
                }

                while (!string.IsNullOrEmpty(await ReadLineAsync(pipe, ct)))
                {
                }
            }
            else if (length != null)
            {
                await CopyAsync(pipe, body, long.Parse(length[1]), ct);
            }
            else
            {
                await pipe.CopyToAsync(body, 81920, ct);
            }

            response.Content = new ByteArrayContent(body.ToArray());
            contentHeaders.ForEach(p => response.Content.Headers.TryAddWithoutValidation(p[0], p[1]));
            return response;
        }

        private static async Task CopyAsync(Stream source, Stream destination, long count, CancellationToken ct)
        {
            var buffer = new byte[8192];
            for (int read; count > 0; count -= read)
            {
                read = await source.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, count), ct);
                if (read == 0)
                {
                    throw new EndOfStreamException("Response body ended early");
                }

                destination.Write(buffer, 0, read);
            }
        }

        private static async Task<string> ReadLineAsync(Stream stream, CancellationToken ct)
        {
            var bytes = new List<byte>();
            var one = new byte[1];
            while (await stream.ReadAsync(one, 0, 1, ct) == 1 && one[0] != '\n')
            {
                bytes.Add(one[0]);
            }

            return bytes.Count == 0 && one[0] != '\n' ? null : Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
        }
    }
}
