/*
 * Plan joins each item's relative path onto the root. Check then walks that plan against the disk,
 * counting each file as unknown-size, complete or partly fetched, and returns the tallies in one
 * LocalCheck.
 */
namespace Downloads.Engine;

/// <summary>
/// Maps requested files to their local paths and measures what of a plan is already on disk.
/// </summary>
public static class LocalFiles
{
    /// <summary>Resolves every item's destination under <paramref name="root"/>.</summary>
    public static IReadOnlyList<PlannedFile> Plan(string root, IEnumerable<DownloadItem> items) =>
        items.Select(f => new PlannedFile(f, SafePath.Join(root, f.Path))).ToList();

    /// <summary>The folder's position against a plan. It counts by name and size only.</summary>
    public static LocalCheck Check(IReadOnlyList<PlannedFile> plan, VerifiedStore? verified = null)
    {
        var total = default(Amount);
        var complete = default(Amount);
        long partial = 0;
        var unknown = 0;

        foreach (var p in plan)
        {
            // A size on the item wins; the verified store is asked only when the item carries
            // none.
            var size = p.File.Size ?? verified?.KnownSize(p.File.Path);
            var full = new FileInfo(p.FullPath);
            if (size is null)
            {
                total += new Amount(1, 0);
                unknown++;
                continue;
            }
            total += new Amount(1, size.Value);
            // A final file of any other length is not complete and falls through to the part
            // check.
            if (full.Exists && full.Length == size.Value) { complete += new Amount(1, size.Value); continue; }
            var part = new FileInfo(p.PartPath);
            // A part longer than the expected size adds nothing, so one file's partial bytes never
            // exceed its size.
            if (part.Exists && part.Length <= size.Value) partial += part.Length;
        }

        return new(total, complete, partial, unknown);
    }
}
