// Stand-in for the Elastic APM server: an HTTP listener on 127.0.0.1 that accepts the agent's
// intake posts (newline-delimited JSON, gzip or deflate compressed or not), answers 202 and hands
// on each event (metadata, transaction, span, error, metricset) it reads from them. Any other
// request gets 404, which the agent takes as "not offered".
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace ApmServer;

public sealed class ApmIntakeServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>
    /// Port 0 picks a free one.
    /// </summary>
    public ApmIntakeServer(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    /// <summary>
    /// Every event received so far, as its type and its body.
    /// </summary>
    public ConcurrentQueue<(string Type, JsonElement Body)> Events { get; } = new();

    public event Action<string, JsonElement>? Received;

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            var request = context.Request;
            if (request.HttpMethod != "POST" || request.Url?.AbsolutePath != "/intake/v2/events")
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                continue;
            }

            Stream body = request.Headers["Content-Encoding"] switch
            {
                "gzip" => new GZipStream(request.InputStream, CompressionMode.Decompress),
                "deflate" => new ZLibStream(request.InputStream, CompressionMode.Decompress),
                _ => request.InputStream
            };
            using (var reader = new StreamReader(body))
            {
                while (await reader.ReadLineAsync() is { } line)
                {
                    if (line.Length == 0)
                    {
                        continue;
                    }

                    // Each line is one object with one property: the event type and its body.
                    var property = JsonDocument.Parse(line).RootElement.EnumerateObject().First();
                    Events.Enqueue((property.Name, property.Value));
                    Received?.Invoke(property.Name, property.Value);
                }
            }

            context.Response.StatusCode = 202;
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
