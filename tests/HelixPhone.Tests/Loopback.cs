/*
 * A web endpoint on 127.0.0.1 for the webhook and upload tests: it answers every request with the
 * status and headers set on it, and queues what it received.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;

namespace HelixPhone.Tests;

internal sealed class Loopback : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Requests are queued here by the serving task, so test code can block on them with a timeout.
    /// </summary>
    private readonly BlockingCollection<Received> _received = new();

    public Loopback()
    {
        // Port 0 makes the operating system choose a free port. The probe is stopped again so that
        // HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The serving loop runs in the background for the life of the object, and its task is not
        // awaited.
        _ = Task.Run(Serve);
    }

    public record Received(string Path, NameValueCollection Headers, string Body);

    public string Url { get; }
    public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
    public Dictionary<string, string> ReplyHeaders { get; } = new();

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, and this is how the loop ends.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(context.Request.InputStream);
            var body = await reader.ReadToEndAsync();
            context.Response.StatusCode = (int)Status;
            foreach (var (name, value) in ReplyHeaders)
                context.Response.Headers[name] = value;
            // The reply is closed before the request is queued, so by the time Next returns, the
            // client has already received its response.
            context.Response.Close();
            _received.Add(new(context.Request.Url!.AbsolutePath, context.Request.Headers, body));
        }
    }

    /// <summary>
    /// Blocks up to the timeout for the next request and throws if none arrives, so a missing call
    /// fails the test instead of hanging it.
    /// </summary>
    public Received Next(int milliseconds = 10000) =>
        _received.TryTake(out var received, milliseconds) ? received : throw new TimeoutException("No request arrived.");

    /// <summary>
    /// Returns true only if nothing arrives within the window; a request that does arrive is
    /// removed from the queue.
    /// </summary>
    public bool Quiet(int milliseconds) => !_received.TryTake(out _, milliseconds);

    public int CountFor(int milliseconds)
    {
        // Drains every request that arrives before the deadline. The remaining wait is recomputed
        // on each pass and floored at zero, so a late request cannot extend the window.
        var until = Environment.TickCount64 + milliseconds;
        var count = 0;
        while (_received.TryTake(out _, (int)Math.Max(0, until - Environment.TickCount64))) count++;
        return count;
    }

    /// <summary>
    /// Closing the listener also ends Serve through the exception caught above.
    /// </summary>
    public void Dispose() => _listener.Close();
}
