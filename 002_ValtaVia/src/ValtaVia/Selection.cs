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
}
