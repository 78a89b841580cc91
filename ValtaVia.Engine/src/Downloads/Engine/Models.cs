/*
 * Value records shared by planning and checking: a file-and-byte tally, a planned file with its
 * part path, and a folder position from which the bytes still to fetch are derived.
 */
namespace Downloads.Engine;

/// <summary>A count of files and of their bytes - sizes, not what is on disk.</summary>
public readonly record struct Amount(int Files, long Bytes)
{
    public static Amount operator +(Amount a, Amount b) => new(a.Files + b.Files, a.Bytes + b.Bytes);
}

/// <summary>One file of a plan: what was asked for and the full local path it resolves to.</summary>
public sealed record PlannedFile(DownloadItem File, string FullPath)
{
    /// <summary>Where the bytes are written until the file is complete.</summary>
    public string PartPath => FullPath + ".part";
}

/// <summary>
/// The folder's position before a run: what is local versus what still has to be fetched. A
/// resumed run shows how much remains, not the whole amount again.
/// </summary>
public sealed record LocalCheck(Amount Total, Amount Complete, long PartialBytes, int UnknownSize)
{
    /// <summary>
    /// Unknown-size files add no bytes to any term; for example, a total of 1000, 600 complete and
    /// 150 partial gives 250 still to download.
    /// </summary>
    public long BytesToDownload => Total.Bytes - Complete.Bytes - PartialBytes;
}
