/*
 * Runs an HttpListener on a free local port in a background loop. It records the path of every
 * request and answers with the status and body the test's reply function picks for that path.
 * Closing the listener ends the loop.
 */
using System.Net;
using System.Text;

namespace BCOP.Tests;

/// <summary>
/// A minimal HTTP server on a free loopback port whose replies the test decides.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly List<string> requests = [];

    public LoopbackServer(Func<string, (HttpStatusCode Status, string Body)> reply)
    {
        var port = AgentRun.GetFreePort();
        Url = $"http://127.0.0.1:{port}/BCOP";
        // The prefix is the root while Url adds /BCOP, so requests under any path reach the reply
        // function.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync fails once Dispose closes the listener, and that failure ends
                // the loop.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }

                var path = context.Request.Url!.AbsolutePath;
                // Locked because RequestCount reads the list from the test's thread while this
                // loop writes to it.
                lock (requests) requests.Add(path);
                var (status, body) = reply(path);
                context.Response.StatusCode = (int)status;
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public int RequestCount { get { lock (requests) return requests.Count; } }

    public void Dispose() => listener.Close();
}
