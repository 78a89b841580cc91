/*
 * Checks how a four-file manifest is grouped into a tree of collections and recordings, and how
 * files are picked back out by collection and version.
 */
using Xunit;

namespace ValtaVia.Tests;

public sealed class CatalogTests
{
    /// <summary>
    /// The URL ends in the file's own path, so a returned path alone shows which entry was picked.
    /// </summary>
    private static ManifestFile F(string collection, string version, string path, long size) =>
        new("http://h/" + path, size, null!, collection, version, path);

    /// <summary>
    /// Collection a has 1.mp3 in both versions and 3.mp3 only in original, and b has 2.mp3 in
    /// original only.
    /// </summary>
    private static readonly Manifest M = new(1, "x",
        [new("a", "A", "en"), new("b", "B", "en")],
        [new("original", "Original", ""), new("improved", "Improved", "")],
        [F("a", "original", "original/a/1.mp3", 10), F("a", "improved", "improved/a/1.mp3", 20),
         F("b", "original", "original/b/2.mp3", 30), F("a", "original", "original/a/3.mp3", 40)]);

    [Fact]
    public void Build_puts_each_recordings_versions_on_one_node_and_Files_follows_the_manifest()
    {
        var root = CatalogTree.Build(M);

        Assert.Equal(["a", "b"], root.Children.Select(c => c.Name));
        var one = root.Children[0].Children[0];
        Assert.Equal("a/1.mp3", one.Key);
        Assert.Equal(["original", "improved"], one.Files.Keys);
        Assert.Equal(3, root.Recordings().Count());

        // Nodes go in with b first and one given twice, yet the asserted result follows manifest
        // order and holds a/1.mp3 once.
        var files = CatalogTree.Files(M, [root.Children[1].Children[0], one, one], ["original"]);
        Assert.Equal(["original/a/1.mp3", "original/b/2.mp3"], files.Select(f => f.Path));
    }

    [Fact]
    public void Select_and_SumOf_pick_by_collection_and_version()
    {
        Assert.Equal(["original/a/1.mp3", "original/a/3.mp3"], Selection.Select(M, ["a"], ["original"]).Select(f => f.Path));
        Assert.Equal(3, Selection.Select(M, ["a"], ["original", "improved"]).Count);
        // Original files of a are 10 + 40 bytes: two files, 50 bytes.
        Assert.Equal(new Downloads.Engine.Amount(2, 50), Selection.SumOf(M, "a", "original"));
    }
}
