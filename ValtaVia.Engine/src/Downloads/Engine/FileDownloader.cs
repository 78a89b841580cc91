/*
 * Fetches one planned file. A file already whole on disk is only recorded. Otherwise the bytes go
 * into the part file, continuing one left by an earlier run with a Range request; the finished
 * part is checked against the size and the MD5 and only then takes the file's own name. Every
 * failure leaves as a DownloadException of one kind, except the caller's own cancellation.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Downloads.Engine;

/// <summary>Downloads single files with resume and checks, recording each verified file.</summary>
public sealed class FileDownloader(HttpClient http, VerifiedStore verified, ILog log)
{
    public async Task<FileOutcome> RunAsync(PlannedFile file, IFileProgress? progress, CancellationToken ct)
    {
        var item = file.File;
        var size = item.Size ?? verified.KnownSize(item.Path);
        try
        {
            if (size is { } known && await IsCompleteAsync(file, known, ct).ConfigureAwait(false))
            {
                verified.Record(item.Path, known);
                return FileOutcome.AlreadyComplete;
            }

            try { Directory.CreateDirectory(Path.GetDirectoryName(file.FullPath)!); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw Refused(file.FullPath, e); }
            var part = new FileInfo(file.PartPath);
            var have = part.Exists && (size is null || part.Length <= size) ? part.Length : 0;
            if (have != size) have = await FetchAsync(file, size, have, progress, ct).ConfigureAwait(false);
            else progress?.Start(have);

            if (size is { } expected && have != expected)
                throw new DownloadException(ErrorKind.Changed, $"{item.Url}: got {have} bytes, the list says {expected}");

            progress?.Status("checking");
            if (!string.IsNullOrEmpty(item.Md5) && await Md5Async(file.PartPath, ct).ConfigureAwait(false) != item.Md5)
            {
                File.Delete(file.PartPath);
                throw new DownloadException(ErrorKind.Corrupt, $"{item.Url}: MD5 does not match, part removed");
            }

            try { File.Move(file.PartPath, file.FullPath, overwrite: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw Refused(file.FullPath, e); }
            verified.Record(item.Path, have);
            return FileOutcome.Downloaded;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            throw new DownloadException(Errors.Classify(e), $"{item.Url}: {e.GetType().Name}: {e.Message}", e);
        }
    }

    /// <summary>
    /// Whole on disk: the right size, and either recorded as verified at that size or matching
    /// its MD5 (a file without one is taken on its size).
    /// </summary>
    private async Task<bool> IsCompleteAsync(PlannedFile file, long size, CancellationToken ct)
    {
        var full = new FileInfo(file.FullPath);
        if (!full.Exists || full.Length != size) return false;
        return verified.KnownSize(file.File.Path) == size || string.IsNullOrEmpty(file.File.Md5)
            || await Md5Async(file.FullPath, ct).ConfigureAwait(false) == file.File.Md5;
    }

    /// <summary>Writes the file's bytes from <paramref name="have"/> on into its part; returns the part's length.</summary>
    private async Task<long> FetchAsync(PlannedFile file, long? size, long have, IFileProgress? progress, CancellationToken ct)
    {
        var item = file.File;
        using var request = new HttpRequestMessage(HttpMethod.Get, item.Url);
        if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new DownloadException(Errors.FromStatus(response.StatusCode), $"GET {item.Url} → HTTP {(int)response.StatusCode}");

        if (have > 0 && response.StatusCode != HttpStatusCode.PartialContent)
        {
            log.Write($"no resume: {item.Path}: the server sent the whole file, starting again");
            have = 0;
        }
        else if (have > 0) log.Write($"resume: {item.Path} from {have} bytes");

        var total = have > 0 ? response.Content.Headers.ContentRange?.Length : response.Content.Headers.ContentLength;
        if (size is { } expected && total is { } served && served != expected)
            throw new DownloadException(ErrorKind.Changed, $"{item.Url}: the server has {served} bytes, the list says {expected}");

        progress?.Start(have);
        progress?.Status("downloading");
        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        FileStream output;
        try { output = new FileStream(file.PartPath, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw Refused(file.PartPath, e); }
        await using var _ = output;
        var buffer = new byte[81920];
        int n;
        while ((n = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            try { await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false); }
            catch (IOException e) { throw Refused(file.PartPath, e); }
            have += n;
            progress?.Advance(n);
        }
        return have;
    }

    private static DownloadException Refused(string path, Exception e) =>
        new(Errors.Saving(e), $"{path}: {e.GetType().Name}: {e.Message}", e);

    private static async Task<string> Md5Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await MD5.HashDataAsync(stream, ct).ConfigureAwait(false));
    }
}
