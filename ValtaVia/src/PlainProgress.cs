/*
 * Prints plain-text download progress: each file's Handle feeds its byte counts into shared
 * totals, a summary line prints at most every fifteen seconds, and a final one prints when the
 * last file finishes. Finish prints a file's outcome only if that file's handle had Start called.
 * Totals use Interlocked, so concurrent updates are not lost.
 */
using System.Diagnostics;
using Downloads.Engine;

namespace ValtaVia;

/// <summary>A plain-text progress display: a tick on one line every fifteen seconds,
/// and a line for each fetched file as it ends.</summary>
public sealed class PlainProgress : IRunProgress
{
    private readonly long _bytesToDownload;
    private readonly int _files;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _bytes;
    private int _done;
    private long _lastReport;

    public PlainProgress(long bytesToDownload, int files)
    {
        _bytesToDownload = bytesToDownload;
        _files = files;
    }

    public IFileProgress Begin(PlannedFile file) => new Handle(this);

    public void Finish(PlannedFile file, IFileProgress handle, ErrorKind? failure)
    {
        // Increment returns the new count, so exactly one call sees done equal files and forces
        // the closing summary.
        var done = Interlocked.Increment(ref _done);
        if (((Handle)handle).Fetched)
        {
            Console.WriteLine(failure is null ? $"done: {file.File.Path}"
                : failure == ErrorKind.Stopped ? $"stopped: {file.File.Path}"
                : $"failed: {file.File.Path} ({failure})");
        }
        if (done == _files) Report(force: true);
    }

    private void Add(long bytes)
    {
        Interlocked.Add(ref _bytes, bytes);
        Report(force: false);
    }

    private void Report(bool force)
    {
        var now = _clock.ElapsedMilliseconds;
        var seen = Interlocked.Read(ref _lastReport);
        // Unforced reports are throttled: if the last report was at 20,000 ms, a call at 30,000 ms
        // returns, and one at 35,000 ms goes on.
        if (!force && now - seen < 15_000) return;
        // Only the caller that moves the stamp from seen goes on to print, while a forced report
        // prints even if another thread won.
        if (Interlocked.CompareExchange(ref _lastReport, now, seen) != seen && !force) return;

        var bytes = Interlocked.Read(ref _bytes);
        // Dividing by at least one second keeps early speeds sensible: 30 MB after 15 s gives 2
        // MB/s.
        var speed = bytes / Math.Max(1, now / 1000.0);
        var done = _bytesToDownload > 0 ? Math.Min(100, 100.0 * bytes / _bytesToDownload) : 100;
        Console.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{done:0}%: {Texts.Size(bytes)} of {Texts.Size(_bytesToDownload)}, {Texts.Size((long)speed)}/s, {_done} of {_files} files"));
    }

    private sealed class Handle : IFileProgress
    {
        private readonly PlainProgress _owner;
        public bool Fetched { get; private set; }
        public Handle(PlainProgress owner) => _owner = owner;
        public void Start(long bytesOnDisk) { Fetched = true; }
        public void Advance(long bytes) => _owner.Add(bytes);
        public void Status(string text) { }
    }
}
