namespace Downloads.Engine;

/// <summary>
/// A file the caller wants, as the caller knows it: where it lives, plus whatever facts are
/// already known about it.
/// </summary>
/// <param name="Url">Where to fetch the file from.</param>
/// <param name="Size">Exact size in bytes when known. Optional - see <see cref="VerifiedStore.KnownSize"/>.</param>
/// <param name="Md5">Hex MD5 when known.</param>
/// <param name="Path">The destination, relative to the root given to <see cref="LocalFiles.Plan"/>,
/// including the file name.</param>
public record DownloadItem(string Url, long? Size, string Md5, string Path);
