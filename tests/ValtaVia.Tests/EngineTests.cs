/*
 * Runs downloads end to end against a local test server, into a fresh temp folder that Dispose
 * deletes. Each run is wired as the app does it: one client, the folder's verified store, a
 * runner, and the store saved afterwards. The tests cover resuming a part file, skipping verified
 * files, keeping each failure's kind, and a folder error that stops the batch.
 */
using System.Security.Cryptography;
using System.Text;
using Downloads.Engine;
using Xunit;

namespace ValtaVia.Tests;

public sealed class EngineTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly string _dest = Path.Combine(Path.GetTempPath(), "valtavia-" + Guid.NewGuid().ToString("N"));
    private readonly FileLog _log = new();

    public void Dispose()
    {
        _server.Dispose();
        _log.Dispose();
        if (Directory.Exists(_dest)) Directory.Delete(_dest, true);
    }

    /// <summary>
    /// The size and MD5 match the served bytes unless a test passes its own, which makes the list
    /// disagree with the server.
    /// </summary>
    private DownloadItem Serve(string path, string text, long? size = null, string? md5 = null)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        _server.Files[path] = bytes;
        return new(_server.Url + path, size ?? bytes.Length, md5 ?? Convert.ToHexStringLower(MD5.HashData(bytes)), path);
    }

    /// <summary>A run as App joins it: one client, the folder's verified store, saved afterwards.</summary>
    private async Task<RunResult> Run(IEnumerable<DownloadItem> items, int parallel = 4)
    {
        Directory.CreateDirectory(_dest);
        var plan = LocalFiles.Plan(_dest, items);
        using var http = HttpClients.Create(parallel, "test/1");
        // Saving in the finally lets a second run in the same test see what the first recorded.
        var verified = VerifiedStore.Load(_dest);
        try
        {
            return await new DownloadRunner(new FileDownloader(http, verified, _log), _log)
                .RunAsync(plan, parallel, new PlainProgress(LocalFiles.Check(plan, verified).BytesToDownload, plan.Count), CancellationToken.None);
        }
        finally { verified.Save(); }
    }

    [Fact]
    public async Task A_run_fetches_resumes_a_part_and_skips_complete_files_next_time()
    {
        var items = new[] { Serve("x/one.mp3", new string('1', 5000)), Serve("x/two.mp3", new string('2', 7000)) };
        Directory.CreateDirectory(Path.Combine(_dest, "x"));
        // 3000 of the 7000 bytes already sit in the part, so the request must ask for bytes=3000-
        // and the 4000 that arrive are appended.
        File.WriteAllText(Path.Combine(_dest, "x/two.mp3.part"), new string('2', 3000));

        var first = await Run(items);
        Assert.True(first.AllDone);
        Assert.Equal(2, first.Downloaded);
        Assert.Contains("x/two.mp3 bytes=3000-", _server.Requests);
        Assert.Equal(_server.Files["x/two.mp3"], File.ReadAllBytes(Path.Combine(_dest, "x/two.mp3")));
        Assert.False(File.Exists(Path.Combine(_dest, "x/two.mp3.part")));

        _server.Requests.Clear();
        var second = await Run(items);
        // Both files have the right size and are recorded as verified, so IsCompleteAsync accepts
        // them without hashing and no request is made.
        Assert.Equal((0, 2), (second.Downloaded, second.AlreadyComplete));
        Assert.Empty(_server.Requests);
        Assert.Equal(7000, VerifiedStore.Load(_dest).KnownSize("x/two.mp3"));
    }

    [Fact]
    public async Task Each_failed_file_keeps_its_kind_and_the_rest_still_arrive()
    {
        // gone.mp3 is never served (404 gives NotFound), bad.mp3 carries a wrong MD5 (Corrupt),
        // and grown.mp3 is listed at 5 bytes but is longer (Changed).
        var result = await Run(
        [
            new DownloadItem(_server.Url + "gone.mp3", 10, "", "gone.mp3"),
            Serve("bad.mp3", "damaged bytes", md5: new string('0', 32)),
            Serve("grown.mp3", "longer than the list says", size: 5),
            Serve("fine.mp3", "fine"),
        ]);

        Assert.Equal(1, result.Downloaded);
        Assert.Null(result.Fatal);
        // Sorting keeps the check from depending on which worker finished first.
        Assert.Equal([ErrorKind.NotFound, ErrorKind.Changed, ErrorKind.Corrupt], result.Failed.Select(f => f.Reason).Order());
        // A Corrupt file has its part deleted and is never moved to its name.
        Assert.False(File.Exists(Path.Combine(_dest, "bad.mp3.part")));
        Assert.False(File.Exists(Path.Combine(_dest, "bad.mp3")));
    }

    [Fact]
    public async Task A_folder_that_refuses_files_stops_the_whole_batch()
    {
        Directory.CreateDirectory(_dest);
        // A plain file named taken blocks the folder taken/, so creating it throws, and
        // Errors.Saving turns that into NotWritable.
        File.WriteAllText(Path.Combine(_dest, "taken"), "");

        // One worker takes the files in order, so b.mp3 comes after the failing file and its
        // absence shows the batch stopped.
        var result = await Run([Serve("taken/a.mp3", "a"), Serve("b.mp3", "b")], parallel: 1);

        Assert.Equal(ErrorKind.NotWritable, result.Fatal?.Kind);
        Assert.False(result.AllDone);
        Assert.False(File.Exists(Path.Combine(_dest, "b.mp3")));
    }
}
