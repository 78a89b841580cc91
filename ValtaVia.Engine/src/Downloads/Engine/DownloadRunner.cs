/*
 * Downloads a plan's files concurrently, counting each as fetched, already complete or failed, and
 * returns those tallies in one RunResult. An exception of kind DiskFull or NotWritable is kept,
 * and a linked token is cancelled so the remaining workers stop. The cancellation that follows is
 * absorbed, so the result is still returned. Cancelled in the result reflects only the caller's
 * token, not this internal stop.
 */
namespace Downloads.Engine;

/// <summary>What a run did with the whole plan.</summary>
/// <param name="Downloaded">Fetched now.</param>
/// <param name="AlreadyComplete">Nothing to fetch: the file was already complete.</param>
/// <param name="Failed">Not fetched, with why.</param>
/// <param name="Fatal">The destination itself failed - <see cref="ErrorKind.DiskFull"/> or
/// <see cref="ErrorKind.NotWritable"/> - and the run stopped the whole batch, not one file.</param>
/// <param name="Cancelled">The caller cancelled.</param>
public sealed record RunResult(
    int Downloaded,
    int AlreadyComplete,
    IReadOnlyList<(PlannedFile File, ErrorKind Reason)> Failed,
    DownloadException? Fatal,
    bool Cancelled)
{
    public bool AllDone => Failed.Count == 0 && Fatal is null && !Cancelled;
}

/// <summary>
/// Runs a plan with bounded parallelism through <c>Parallel.ForEachAsync</c>. Files stream
/// independently; a file either completes or its terminal reason lands in the result.
/// </summary>
public sealed class DownloadRunner(FileDownloader downloader, ILog log)
{
    public async Task<RunResult> RunAsync(
        IReadOnlyList<PlannedFile> plan,
        int parallel,
        IRunProgress progress,
        CancellationToken ct)
    {
        var downloaded = 0;
        var complete = 0;
        var failed = new List<(PlannedFile, ErrorKind)>();
        DownloadException? fatal = null;

        // A fatal destination problem stops everything at once - not one failure per file as the
        // whole batch queue through a full disk the same way.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            await Parallel.ForEachAsync(plan, new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, parallel),
                CancellationToken = stop.Token,
            }, async (p, token) =>
            {
                var handle = progress.Begin(p);
                try
                {
                    var outcome = await downloader.RunAsync(p, handle, token).ConfigureAwait(false);
                    // Any outcome other than Downloaded is counted as already complete.
                    if (outcome == FileOutcome.Downloaded) { Interlocked.Increment(ref downloaded); log.Write("done: " + p.File.Path); }
                    else Interlocked.Increment(ref complete);
                    progress.Finish(p, handle, null);
                }
                catch (DownloadException e) when (e.IsFatal)
                {
                    log.Write($"STOP: {p.File.Path}: {e.Kind}: {e.Message}");
                    // Only the first fatal exception is kept; a later fatal from another worker
                    // leaves it unchanged.
                    Interlocked.CompareExchange(ref fatal, e, null);
                    progress.Finish(p, handle, e.Kind);
                    // This fires every other worker's token; those workers land in the
                    // cancellation handler below and report Stopped.
                    await stop.CancelAsync().ConfigureAwait(false);
                }
                catch (DownloadException e)
                {
                    // A failure is recorded the moment it happens.
                    log.Write($"FAILED: {p.File.Path} ({p.File.Url}): {e.Kind}: {e.Message}");
                    // Workers add at the same time, so the list is locked; its order follows
                    // completion, not plan order.
                    lock (failed) failed.Add((p, e.Kind));
                    progress.Finish(p, handle, e.Kind);
                }
                catch (OperationCanceledException)
                {
                    progress.Finish(p, handle, ErrorKind.Stopped);
                    // Rethrowing lets ForEachAsync end; the outer handler absorbs the exception.
                    throw;
                }
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }

        // This is read from the caller's token alone, so a fatal stop reports Cancelled as false.
        var cancelled = ct.IsCancellationRequested;
        log.Write($"run ended: {downloaded} downloaded, {complete} already complete, {failed.Count} failed" +
            (fatal is null ? "" : $", stopped: {fatal.Kind}") + (cancelled ? ", cancelled" : ""));
        return new(downloaded, complete, failed, fatal, cancelled);
    }
}

/// <summary>
/// A file that could not be fetched, with its kind. <see cref="IsFatal"/> marks a failure of the
/// destination itself - the disk is full, or the folder will not take writes - which stops the batch.
/// </summary>
public sealed class DownloadException : Exception
{
    public DownloadException(ErrorKind kind, string detail, Exception? inner = null) : base(detail, inner) => Kind = kind;

    public ErrorKind Kind { get; }

    /// <summary>
    /// Only these two kinds stop the batch; every other kind is recorded for its file and the run
    /// continues.
    /// </summary>
    public bool IsFatal => Kind is ErrorKind.DiskFull or ErrorKind.NotWritable;
}
