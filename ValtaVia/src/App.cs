/*
 * Runs the downloader from start to finish: it logs the start, loads the manifest through one
 * shared HttpClient, and resolves collections and versions from options or prompts. It then loops
 * over folder choices until a folder prepares, plans and has room. After confirmation it hands the
 * plan to DownloadRunner with either a live Spectre display or plain progress. It saves the
 * verified store however the run ends, and turns the RunResult into a summary and an exit code: 0
 * for done or declined, 1 for failure, 2 for a bad option and 130 for stopped.
 */
using Downloads.Engine;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace ValtaVia;

/// <summary>The downloader's program: gather choices, check, ask, download, summarise.</summary>
internal sealed class App
{
    /// <summary>
    /// Free space demanded on top of the bytes left to download; both the space check and the
    /// shortfall message add it. Example: with 5,000,000,000 bytes to fetch and 5,100,000,000 free,
    /// the check fails and the message asks for about 100,000,000 more.
    /// </summary>
    private const long HeadRoom = 200_000_000;

    private readonly Options _options;
    /// <summary>
    /// When true, missing choices are asked on screen and failures offer another folder; when
    /// false, defaults are used and any failure ends the run.
    /// </summary>
    private readonly bool _ask;
    private readonly FileLog _log;

    public App(Options options, bool ask, FileLog log) { _options = options; _ask = ask; _log = log; }

    public async Task<int> RunAsync(CancellationToken ct)
    {
        var version = typeof(App).Assembly.GetName().Version;
        _log.Write("start: ValtaVia " + version + " on " + Environment.OSVersion +
                   ", args: " + string.Join(' ', Environment.GetCommandLineArgs().Skip(1)));

        if (_ask) Ui.Welcome(); else AnsiConsole.MarkupLine("[bold]Shiurim of Harav Moshe Wolfson zt\"l[/]: downloader");

        // One client serves both the manifest and every download; its user agent uses the
        // three-part assembly version, or "1" when there is none.
        using var http = HttpClients.Create(_options.Parallel, "ValtaVia/" + (version?.ToString(3) ?? "1"));

        // 1. The list of shiurim.
        Manifest manifest;
        try
        {
            manifest = await AnsiConsole.Status().StartAsync("Getting the list of shiurim…",
                _ => ManifestParser.LoadAsync(_options.Manifest, http, (d, c) => Task.Delay(d, c), ct));
        }
        catch (ManifestException e)
        {
            // The exception's Detail goes only to the log, while its Message is what the user
            // sees.
            _log.Write("manifest " + _options.Manifest + ": " + e.Detail);
            Ui.Problem(e.Message);
            return 1;
        }
        _log.Write($"manifest {_options.Manifest}: {manifest.Files.Count} files, generated {manifest.GeneratedAt}");

        // 2. What to download.
        IReadOnlyList<string> collections, versions;
        try
        {
            // Ids given as options are checked against the manifest by Options.Resolve, whose
            // ArgumentException becomes exit code 2. Without options, an interactive run asks, and
            // a non-interactive run takes every collection but only the first version.
            collections = _options.Collections is null
                ? (_ask ? AskCollections(manifest) : manifest.Collections.Select(c => c.Id).ToList())
                : Options.Resolve(_options.Collections, manifest.Collections.Select(c => c.Id), "collection");

            versions = _options.Versions is null
                ? (_ask ? AskVersions(manifest, collections) : [manifest.Versions[0].Id])
                : Options.Resolve(_options.Versions, manifest.Versions.Select(v => v.Id), "version");
        }
        catch (ArgumentException e) { Ui.Problem(e.Message); return 2; }

        var selection = Selection.Select(manifest, collections, versions);
        _log.Write($"selected: collections {string.Join(",", collections)}; versions {string.Join(",", versions)}; {selection.Count} files");

        // 3. Where to save, then check, then ask.
        var folderChoice = _options.Dest;
        // The loop repeats only through continue, when a folder cannot be prepared or lacks space
        // and the user picks "Choose another folder"; every other path returns.
        while (true)
        {
            string folder;
            // A --dest that cannot be cleaned into a path is a bad option, reported like the others.
            try
            {
                folder = folderChoice is not null ? Folders.CleanFolder(folderChoice)
                       : (_ask ? AskFolder() : Texts.DefaultFolder());
            }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
            { Ui.Problem("That is not a folder name: " + folderChoice); return 2; }
            // Cleared so a folder given as an option is tried only once; a retry then asks again
            // or falls back to the default folder.
            folderChoice = null;

            // Prepare returns null when the folder is usable; otherwise it returns an error kind
            // that is turned into a message.
            var ready = Folders.Prepare(folder, _log);
            if (ready is not null)
            {
                Ui.Problem(Texts.ErrorMessage(ready.Value) + "\n\nFolder: " + folder);
                if (!_ask || !AskRetryFolder()) return 1;
                continue;
            }

            // The log file is opened inside the folder only after the folder has been prepared
            // successfully.
            _log.Open(folder);
            _log.Write("folder: " + folder);

            IReadOnlyList<PlannedFile> plan;
            // Plan's ArgumentException is logged as an unsafe manifest path, but the user only
            // hears that the list could not be read.
            try { plan = LocalFiles.Plan(folder, selection); }
            catch (ArgumentException e)
            {
                _log.Write("unsafe path in manifest: " + e.Message);
                Ui.Problem("The list of shiurim could not be read. Please try again later.");
                return 1;
            }

            // Compares the planned files with what the verified store already knows to get the
            // complete, partial and remaining byte counts.
            var check = LocalFiles.Check(plan, VerifiedStore.Load(folder));
            var free = Folders.FreeSpace(folder);

            ShowSummary(manifest, collections, versions, folder, check, free);
            _log.Write($"total {check.Total.Bytes}, complete {check.Complete.Bytes}, partial {check.PartialBytes}, free {free}");

            // When the free space is unknown (null), the space check is skipped and the download
            // goes ahead.
            if (free is { } f && f < check.BytesToDownload + HeadRoom)
            {
                Ui.Problem("There is not enough free space on this drive. It needs about " +
                           Texts.Size(check.BytesToDownload + HeadRoom - f) + " more.\n" +
                           "Free some space, choose fewer collections, or choose another folder (for example on a USB drive).");
                if (_ask && AskRetryFolder()) continue;
                return 1;
            }

            // Non-interactive runs start downloading without asking.
            if (_ask && !AnsiConsole.Confirm("Start downloading?", true))
            {
                AnsiConsole.MarkupLine("Nothing was downloaded.");
                return 0;
            }

            return await DownloadAsync(http, folder, plan, check, ct);
        }
    }

    private async Task<int> DownloadAsync(HttpClient http, string folder, IReadOnlyList<PlannedFile> plan, LocalCheck check, CancellationToken ct)
    {
        // Loaded again here rather than reusing the earlier load; this instance is handed to
        // FileDownloader and is the one saved in the finally block.
        var verified = VerifiedStore.Load(folder);
        var runner = new DownloadRunner(new FileDownloader(http, verified, _log), _log);

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[grey]Downloading. You can close this window at any time;[/]");
        AnsiConsole.MarkupLine("[grey]run the program again to continue.[/]");

        RunResult result;
        try
        {
            // Per-file bars need an interactive console; redirected or non-interactive output gets
            // PlainProgress, which has the same byte and file totals.
            if (AnsiConsole.Profile.Capabilities.Interactive)
            {
                // AutoClear(false) leaves the final bars on screen, while HideCompleted drops each
                // file's row once its task stops.
                result = await AnsiConsole.Progress()
                    .AutoClear(false)
                    .HideCompleted(true)
                    .Columns(new TaskDescriptionColumn { Alignment = Justify.Left },
                             new ProgressBarColumn { Width = 16 },
                             new PercentageColumn(),
                             new TransferSpeedColumn(),
                             new RemainingTimeColumn())
                    .StartAsync(ctx => runner.RunAsync(plan, _options.Parallel,
                        new LiveProgress(ctx, check.BytesToDownload, plan.Count), ct));
            }
            else result = await runner.RunAsync(plan, _options.Parallel, new PlainProgress(check.BytesToDownload, plan.Count), ct);
        }
        finally
        {
            verified.Save(); // what did download stays known even if the run was cut short
        }

        return Summarize(result, folder);
    }

    /// <summary>
    /// Maps the run result to screen text and an exit code. A full run gives a green panel and 0, a
    /// cancelled run gives 130, and anything else gives a yellow panel and 1. The "done" count
    /// includes both files fetched now and files already complete.
    /// </summary>
    private int Summarize(RunResult r, string folder)
    {
        AnsiConsole.WriteLine();
        var done = r.Downloaded + r.AlreadyComplete;

        if (r.AllDone)
        {
            AnsiConsole.Write(new Panel(new Markup(
                    $"[bold green]All done![/] {Texts.Count(done, "recording is", "recordings are")} in:\n" +
                    $"{Markup.Escape(folder)}\n\n" +
                    "To get new shiurim later, just run this program again.")).BorderColor(Color.Green));
            return 0;
        }

        if (r.Cancelled)
        {
            AnsiConsole.MarkupLine("[yellow]Stopped.[/] " + Texts.Count(done, "recording is", "recordings are") + " complete; nothing was lost.");
            AnsiConsole.MarkupLine("Run the program again to continue where it stopped.");
            return 130;
        }

        var lines = new List<string> { Texts.Count(done, "recording is", "recordings are") + " complete in:\n" + Markup.Escape(folder) };
        // A fatal error and per-file failures can both be reported in the same panel.
        if (r.Fatal is not null) lines.Add("[bold]The download stopped.[/] " + Markup.Escape(Texts.ErrorMessage(r.Fatal.Kind)));
        if (r.Failed.Count > 0)
        {
            lines.Add(Texts.Count(r.Failed.Count, "file", "files") + " could not be downloaded this time.");
            // Only distinct error kinds are listed, so three failures of two kinds give one count
            // line and two messages.
            foreach (var kind in r.Failed.Select(x => x.Reason).Distinct())
                lines.Add(Markup.Escape(Texts.ErrorMessage(kind)));
        }
        lines.Add("Everything already downloaded is kept. Run the program again to finish.");
        // The log path is shown only when the log has one, which is after a folder was opened.
        if (_log.Path is { } log) lines.Add("[grey]Details are in " + Markup.Escape(log) + "[/]");

        AnsiConsole.Write(new Panel(new Markup(string.Join("\n\n", lines))).BorderColor(Color.Yellow));
        return 1;
    }

    /// <summary>
    /// Collection and version names follow manifest order, not the order they were chosen in.
    /// </summary>
    private static void ShowSummary(Manifest m, IReadOnlyList<string> collections, IReadOnlyList<string> versions,
                                    string folder, LocalCheck check, long? free)
    {
        var names = string.Join(", ", m.Collections.Where(c => collections.Contains(c.Id)).Select(c => c.Name));
        var versionNames = string.Join(" and ", m.Versions.Where(v => versions.Contains(v.Id)).Select(v => v.Name));

        var grid = new Grid().AddColumn(new GridColumn().PadRight(3).NoWrap()).AddColumn();
        grid.AddRow("[bold]Shiurim[/]", Markup.Escape($"{names} ({versionNames})"));
        grid.AddRow("[bold]Folder[/]", Markup.Escape(folder));
        grid.AddRow("[bold]Total[/]", Texts.Count(check.Total.Files, "file", "files") + ", " + Texts.Size(check.Total.Bytes));
        // Partial bytes are added to the size already there, but only complete files are counted
        // in the file count.
        grid.AddRow("[bold]Already there[/]", check.Complete.Files == 0 && check.PartialBytes == 0
            ? "nothing yet"
            : Texts.Count(check.Complete.Files, "file", "files") + ", " + Texts.Size(check.Complete.Bytes + check.PartialBytes));
        grid.AddRow("[bold]Left to download[/]", Texts.Size(check.BytesToDownload));
        grid.AddRow("[bold]Free space[/]", free is { } f ? Texts.Size(f) + " on this drive" : "unknown");

        AnsiConsole.WriteLine();
        AnsiConsole.Write(new Panel(grid).Header("Ready").BorderColor(Color.Grey));
    }

    // ------------------------------------------------------------------
    // Questions (friendly screens).

    private static List<string> AskCollections(Manifest m)
    {
        // The size shown beside each collection uses only the first version; a grey note says so
        // when there are more versions.
        var first = m.Versions[0];
        var prompt = new MultiSelectionPrompt<ManifestCollection>()
            .Title("[bold]Step 1 of 3.[/] Which shiurim do you want?")
            .InstructionsText("[grey](Use the arrow keys and Space to tick or untick, then press Enter.)[/]")
            .UseConverter(c =>
            {
                var amount = Selection.SumOf(m, c.Id, first.Id);
                return $"{Markup.Escape(c.Name)}  [grey]{Texts.Count(amount.Files, "recording", "recordings")}, {Texts.Size(amount.Bytes)}[/]";
            });
        // Every collection starts ticked, so pressing Enter straight away chooses all of them.
        foreach (var c in m.Collections) prompt.AddChoice(c).Select();

        if (m.Versions.Count > 1)
            AnsiConsole.MarkupLine("[grey]Sizes are for the " + Markup.Escape(first.Name.ToLowerInvariant()) + " recordings.[/]");

        var chosen = AnsiConsole.Prompt(prompt);
        AnsiConsole.MarkupLine("Shiurim: [bold]" + Markup.Escape(string.Join(", ", chosen.Select(c => c.Name))) + "[/]");
        AnsiConsole.WriteLine();
        return chosen.Select(c => c.Id).ToList();
    }

    private static IReadOnlyList<string> AskVersions(Manifest m, IReadOnlyList<string> collections)
    {
        // With a single version there is nothing to ask, so step 2 is skipped.
        if (m.Versions.Count == 1) return [m.Versions[0].Id];

        AnsiConsole.MarkupLine("[bold]Step 2 of 3.[/] Which version?");
        foreach (var v in m.Versions) AnsiConsole.MarkupLine("  [bold]" + Markup.Escape(v.Name) + "[/]: " + Markup.Escape(v.Description));

        // Sums the manifest files that are in the chosen collections and in any of the given
        // versions.
        long Size(IEnumerable<string> vs) => Selection.Sum(m.Files.Where(f => collections.Contains(f.Collection) && vs.Contains(f.Version))).Bytes;

        var options = m.Versions.Select(v => (Label: v.Name + "  [grey]" + Texts.Size(Size([v.Id])) + "[/]", Ids: (IReadOnlyList<string>)[v.Id])).ToList();
        var both = m.Versions.Select(v => v.Id).ToList();
        // The last choice carries all version ids at once, sized together.
        options.Add(("Both  [grey]" + Texts.Size(Size(both)) + ", in separate folders[/]", both));

        var chosen = AnsiConsole.Prompt(new SelectionPrompt<(string Label, IReadOnlyList<string> Ids)>()
            .AddChoices(options)
            .UseConverter(o => o.Label));

        var names = m.Versions.Where(v => chosen.Ids.Contains(v.Id)).Select(v => v.Name);
        AnsiConsole.MarkupLine("Version: [bold]" + Markup.Escape(string.Join(" and ", names)) + "[/]");
        AnsiConsole.WriteLine();
        return chosen.Ids;
    }

    private static string AskFolder()
    {
        var suggested = Texts.DefaultFolder();
        AnsiConsole.MarkupLine("[bold]Step 3 of 3.[/] Where should the shiurim be saved?");
        AnsiConsole.MarkupLine("Press Enter to use [bold]" + Markup.Escape(suggested) + "[/]");
        AnsiConsole.MarkupLine("[grey]or type another folder and press Enter.[/]");
        AnsiConsole.MarkupLine("[grey](You can also drag a folder into this window.)[/]");

        // AllowEmpty lets a bare Enter pick the suggested folder.
        var typed = AnsiConsole.Prompt(new TextPrompt<string>(">").AllowEmpty());
        string folder;
        // Text that cannot be cleaned into a path falls back to the suggested folder instead of
        // failing.
        try { folder = string.IsNullOrWhiteSpace(typed) ? suggested : Folders.CleanFolder(typed); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            folder = suggested;
            AnsiConsole.MarkupLine("[yellow]That is not a folder name; using the suggested folder.[/]");
        }

        AnsiConsole.MarkupLine("Saving to: [bold]" + Markup.Escape(folder) + "[/]");
        return folder;
    }

    /// <summary>
    /// Returns true only for "Choose another folder"; "Close" ends the caller's run.
    /// </summary>
    private static bool AskRetryFolder() =>
        AnsiConsole.Prompt(new SelectionPrompt<string>().AddChoices("Choose another folder", "Close")) == "Choose another folder";
}
