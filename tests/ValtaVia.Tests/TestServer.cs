// Serves files from memory on 127.0.0.1 for the tests, with Range requests, forced statuses and
// files that stall halfway.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ValtaVia.Tests;

internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();

    public Dictionary<string, byte[]> Files { get; } = [];
    public Dictionary<string, int> Status { get; } = [];
    public HashSet<string> Stall { get; } = [];
    public TaskCompletionSource Halfway { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public List<string> Requests { get; } = [];
    public string Url { get; }

    public TestServer()
    {
        // Finds a free loopback port by binding a TcpListener to port 0, reading the port it was
        // given and releasing it, so the HttpListener can then register that port as its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // Accept loop: each request's Answer task is started but not awaited, so a stalled
        // response does not hold up the requests that follow it.
        _ = Task.Run(async () => { while (true) _ = Answer(await _listener.GetContextAsync()); });
    }

    /// <summary>A manifest of two collections in two versions, with its files served beside it.</summary>
    public string AddArchive()
    {
        var files = new List<object>();
        foreach (var v in new[] { "original", "improved" })
            foreach (var c in new[] { "a", "b" })
            {
                var path = $"{v}/{c}/{c}1.mp3";
                // Each body starts with its own path and is padded with 3000 'x', so every file
                // has distinct content; "original/a/a1.mp3" gives 17 + 3000 = 3017 bytes.
                var bytes = Encoding.UTF8.GetBytes(path + new string('x', 3000));
                Files[path] = bytes;
                files.Add(new { url = Url + path, size = bytes.Length, md5 = Convert.ToHexStringLower(MD5.HashData(bytes)), collection = c, version = v, path });
            }
        Files["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1, generatedAt = "today",
            collections = new[] { new { id = "a", name = "A", language = "en" }, new { id = "b", name = "B", language = "en" } },
            versions = new[] { new { id = "original", name = "Original", description = "" }, new { id = "improved", name = "Improved", description = "" } },
            files,
        });
        return Url + "manifest.json";
    }

    private async Task Answer(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath.TrimStart('/');
        var range = ctx.Request.Headers["Range"];
        // Answer calls can run concurrently, so the log is locked; an entry looks like
        // "original/a/a1.mp3 bytes=1000-".
        lock (Requests) Requests.Add(path + (range is null ? "" : " " + range));
        using var res = ctx.Response;
        // A forced status wins even when the file exists, and is sent with no body; unknown paths
        // get 404.
        if (Status.TryGetValue(path, out var status) || !Files.ContainsKey(path))
        {
            res.StatusCode = Status.GetValueOrDefault(path, 404);
            return;
        }
        var bytes = Files[path];
        // Parses only the open-ended "bytes=N-" form, so "bytes=1000-" gives 1000; "bytes=0-"
        // gives 0 and is answered as a plain full response.
        var from = range is null ? 0 : long.Parse(range["bytes=".Length..].TrimEnd('-'));
        if (from > 0)
        {
            res.StatusCode = 206;
            res.Headers["Content-Range"] = $"bytes {from}-{bytes.Length - 1}/{bytes.Length}";
        }
        // With from = 1000 on a 3017-byte file, this announces 2017 bytes.
        res.ContentLength64 = bytes.Length - from;
        if (Stall.Contains(path))
        {
            // Sends the first half of the file, signals Halfway so the test can act mid-download,
            // then waits until Dispose cancels _stop; ContinueWith absorbs the cancellation so
            // Abort still runs and cuts the connection.
            await res.OutputStream.WriteAsync(bytes.AsMemory(0, bytes.Length / 2));
            await res.OutputStream.FlushAsync();
            Halfway.TrySetResult();
            await Task.Delay(Timeout.Infinite, _stop.Token).ContinueWith(_ => { });
            res.Abort();
            return;
        }
        await res.OutputStream.WriteAsync(bytes.AsMemory((int)from));
    }

    public void Dispose()
    {
        // Cancelling first releases any stalled responses before the listener closes.
        _stop.Cancel();
        _listener.Close();
    }
}
