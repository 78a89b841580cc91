/*
 * Checks manifest loading: fetched over HTTP from the test server, retried while the server is
 * busy but not when the list is missing, and parsed so that a newer schema, bad entries and unsafe
 * paths are refused.
 */
using Downloads.Engine;
using Xunit;

namespace ValtaVia.Tests;

public sealed class ManifestTests
{
    /// <summary>
    /// A minimal valid manifest. Each bad case replaces one exact piece of this text, so editing it
    /// can silently turn a bad case into the good one.
    /// </summary>
    private const string Good = """
        { "schemaVersion": 1, "generatedAt": "x",
          "collections": [{ "id": "a", "name": "A", "language": "en" }],
          "versions": [{ "id": "original", "name": "Original" }],
          "files": [{ "url": "http://h/1", "size": 3, "md5": null, "collection": "a", "version": "original", "path": "original/a/1.mp3" }] }
        """;

    [Fact]
    public async Task LoadAsync_reads_a_manifest_over_http()
    {
        using var server = new TestServer();
        var url = server.AddArchive();
        using var http = HttpClients.Create(2, "test/1");

        // The wait callback finishes at once, so no retry delay slows the test.
        var m = await ManifestParser.LoadAsync(url, http, (_, _) => Task.CompletedTask, CancellationToken.None);

        Assert.Equal(["a", "b"], m.Collections.Select(c => c.Id));
        Assert.Equal(4, m.Files.Count);
    }

    [Fact]
    public async Task LoadAsync_retries_a_busy_server_but_not_a_missing_list()
    {
        using var server = new TestServer();
        server.Status["busy.json"] = 503;
        using var http = HttpClients.Create(2, "test/1");
        var waits = new List<TimeSpan>();
        // Records each requested delay instead of sleeping.
        Task Wait(TimeSpan d, CancellationToken _) { waits.Add(d); return Task.CompletedTask; }

        var busy = await Assert.ThrowsAsync<ManifestException>(() => ManifestParser.LoadAsync(server.Url + "busy.json", http, Wait, CancellationToken.None));
        Assert.Equal(Texts.ErrorMessage(ErrorKind.ServerBusy), busy.Message);
        // Three waits of 2, 4 and 6 seconds, so busy.json is tried four times.
        Assert.Equal([2, 4, 6], waits.Select(w => w.TotalSeconds));

        waits.Clear();
        var missing = await Assert.ThrowsAsync<ManifestException>(() => ManifestParser.LoadAsync(server.Url + "gone.json", http, Wait, CancellationToken.None));
        Assert.Equal(Texts.ErrorMessage(ErrorKind.NotFound), missing.Message);
        Assert.Contains("HTTP 404", missing.Detail);
        Assert.Empty(waits);
        // Four requests for busy.json plus one for gone.json: NotFound is not retryable.
        Assert.Equal(5, server.Requests.Count);
    }

    [Fact]
    public void Parse_refuses_a_newer_schema_and_bad_files()
    {
        Assert.Single(ManifestParser.Parse(Good).Files);
        Assert.Equal(Texts.TooOld, Assert.Throws<ManifestException>(() => ManifestParser.Parse(Good.Replace("\"schemaVersion\": 1", "\"schemaVersion\": 2"))).Message);
        // An uppercase and too short MD5, a zero size, a path leaving the folder, an unknown
        // collection and cut-off JSON all end as ListUnreadable.
        foreach (var bad in new[] { Good.Replace("\"md5\": null", "\"md5\": \"ABC\""), Good.Replace("\"size\": 3", "\"size\": 0"),
                                    Good.Replace("original/a/1.mp3", "../1.mp3"), Good.Replace("\"collection\": \"a\"", "\"collection\": \"z\""), "{" })
            Assert.Equal(Texts.ListUnreadable, Assert.Throws<ManifestException>(() => ManifestParser.Parse(bad)).Message);
    }

    [Fact]
    public void SafePath_refuses_paths_that_leave_the_folder_or_cannot_be_names()
    {
        // On Unix "C:/x" is not rooted, but ':' is forbidden. A backslash is forbidden, "a//b" has
        // an empty segment, and "a/b." and "a/b " end in a dot or space.
        foreach (var bad in new[] { "", "/etc/x", "C:/x", "a\\b.mp3", "a//b", "./a", "a/../../b", "a/b.", "a/b ", "a/b?.mp3", "a/\u0001" })
            Assert.NotNull(SafePath.Problem(bad));
        Assert.Null(SafePath.Problem("original/a b/shiur 1.mp3"));
        Assert.Throws<ArgumentException>(() => SafePath.Join("/tmp/x", "../y"));
        // Join returns Path.GetFullPath of the combined path, so the expected value is built the
        // same way on each platform.
        Assert.Equal(Path.GetFullPath("/tmp/x/a/b.mp3"), SafePath.Join("/tmp/x", "a/b.mp3"));
    }
}
