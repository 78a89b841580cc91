/*
 * Shows run progress on a Spectre ProgressContext: one overall task sized to the bytes left, plus
 * one per-file task that each Handle creates the first time it is used. Handles add bytes to their
 * own bar and to the overall bar. Finish counts completed files with Interlocked, relabels the
 * overall line, and fills it once every file has finished.
 */
using Downloads.Engine;
using Spectre.Console;

namespace ValtaVia;

/// <summary>
/// Shows each file's real percentage on its own line, plus an overall line, using AnsiConsole.Progress.
/// </summary>
public sealed class LiveProgress(ProgressContext ctx, long bytesToDownload, int files) : IRunProgress
{
    private readonly ProgressContext _ctx = ctx;
    private readonly int _files = files;
    /// <summary>
    /// Math.Max(1, …) keeps the maximum positive even when nothing is left to download.
    /// </summary>
    private readonly ProgressTask _overall = ctx.AddTask(OverallLabel(0, files), autoStart: true, Math.Max(1, bytesToDownload));
    private int _done;

    private static string OverallLabel(int done, int total) => string.Create(
        System.Globalization.CultureInfo.InvariantCulture, $"[bold]All files[/] ({done:#,0} of {total:#,0})");

    public IFileProgress Begin(PlannedFile file) => new Handle(this, file);

    public void Finish(PlannedFile file, IFileProgress handle, ErrorKind? failure)
    {
        ((Handle)handle).Finish(failure);
        var done = Interlocked.Increment(ref _done);
        _overall.Description = OverallLabel(done, _files);
        // Once every file has finished, the overall bar is forced full even if fewer bytes were
        // advanced than estimated.
        if (done == _files) _overall.Value = _overall.MaxValue;
    }

    private ProgressTask AddFileTask(string name, long size) => _ctx.AddTask(name, autoStart: true, Math.Max(1, size));

    private sealed class Handle(LiveProgress owner, PlannedFile file) : IFileProgress
    {
        private readonly LiveProgress _owner = owner;
        /// <summary>
        /// The name budget is the console width minus 48, kept between 16 and 60; at width 80 that
        /// gives 32 characters, and Shorten keeps 31 of them plus "…".
        /// </summary>
        private readonly string _name = Markup.Escape(Shorten(Path.GetFileNameWithoutExtension(file.FullPath),
                                                          Math.Clamp(AnsiConsole.Profile.Width - 48, 16, 60)));
        private readonly long _size = file.File.Size ?? 0;
        private ProgressTask? _task;

        /// <summary>
        /// Created lazily, so a file that never starts gets no row, and Finish then does nothing.
        /// </summary>
        private ProgressTask Task => _task ??= _owner.AddFileTask(_name, _size);

        public void Start(long bytesOnDisk) => Task.Value = bytesOnDisk;

        public void Advance(long bytes) { Task.Increment(bytes); _owner._overall.Increment(bytes); }

        public void Status(string text) => Task.Description = text == "downloading" ? _name : _name + " [grey](" + Markup.Escape(text) + ")[/]";

        public void Finish(ErrorKind? error)
        {
            if (_task is null) return;
            if (error is not null)
                _task.Description = _name + " [grey](" + (error == ErrorKind.Stopped ? "stopped" : "will retry next time") + ")[/]";
            _task.StopTask();
        }

        private static string Shorten(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";
    }
}
