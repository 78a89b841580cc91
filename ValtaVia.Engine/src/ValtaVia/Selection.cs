using Downloads.Engine;

namespace ValtaVia;

/// <summary>
/// How to bring some of the shiurim, and not all of them.
/// </summary>
public static class Selection
{
    /// <summary>How many files and bytes the selected subset comes to.</summary>
    public static Amount Sum(IEnumerable<DownloadItem> files)
        => files.Aggregate(default(Amount), (a, f) => a + new Amount(1, f.Size ?? 0));

    /// <summary>The files of the chosen collections in the chosen versions, in manifest order.</summary>
    public static IReadOnlyList<ManifestFile> Select(Manifest manifest, IReadOnlyList<string> collections, IReadOnlyList<string> versions)
        => manifest.Files.Where(f => collections.Contains(f.Collection) && versions.Contains(f.Version)).ToList();

    /// <summary>How many files and bytes one collection comes to in one version.</summary>
    public static Amount SumOf(Manifest manifest, string collectionId, string versionId)
        => Sum(manifest.Files.Where(f => f.Collection == collectionId && f.Version == versionId));
}
