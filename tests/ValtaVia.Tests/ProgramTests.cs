/*
 * Drives the console program through Program.Main and App, with console output caught in string
 * writers and the test server supplying the manifest and files. The asserts check the exit codes
 * 0, 1, 2 and 130 and the printed text for help, option mistakes, plain and interactive runs,
 * folder and file failures, and a stop partway through a file.
 */
using Spectre.Console;
using Spectre.Console.Testing;
using Xunit;

namespace ValtaVia.Tests;

public sealed class ProgramTests : IDisposable
{
    private readonly StringWriter _out = new();
    private readonly StringWriter _err = new();
    private readonly string _dest = Path.Combine(Path.GetTempPath(), "valtavia-" + Guid.NewGuid().ToString("N"));
    private readonly TestServer _server = new();

    /// <summary>
    /// Both Console and AnsiConsole write into the writers, without ANSI codes or prompts, so plain
    /// substrings can be asserted.
    /// </summary>
    public ProgramTests()
    {
        Console.SetOut(_out);
        Console.SetError(_err);
        AnsiConsole.Console = AnsiConsole.Create(new AnsiConsoleSettings
        {
            Out = new AnsiConsoleOutput(_out), Interactive = InteractionSupport.No, Ansi = AnsiSupport.No,
        });
    }

    public void Dispose()
    {
        _server.Dispose();
        if (Directory.Exists(_dest)) Directory.Delete(_dest, true);
    }

    [Fact]
    public async Task Help_prints_the_options_and_exits_0()
    {
        Assert.Equal(0, await Program.Main(["--help"]));
        Assert.Contains("--parallel <n>", _out.ToString());
    }

    [Fact]
    public async Task Option_mistakes_print_the_message_and_help_and_exit_2()
    {
        // Every mistake must exit 2. Their messages pile up in _err and are checked together after
        // the loop.
        string[][] mistakes = [["--bogus"], ["--dest"], ["--parallel", "0"], ["--collections", " , "]];
        foreach (var args in mistakes) Assert.Equal(2, await Program.Main(args));
        var err = _err.ToString();
        foreach (var message in new[] { "Unknown option: --bogus", "--dest needs a value.", "--parallel must be", "An empty list was given." })
            Assert.Contains(message, err);
        // The help text goes to the error stream along with the message.
        Assert.Contains("--manifest <url|file>", err);
    }

    [Fact]
    public void Options_tell_not_given_from_all()
    {
        // Options not given stay null, while "all" and "both" give empty lists, so the two cases
        // can be told apart.
        var none = Options.Parse([]);
        Assert.Null(none.Collections);
        Assert.Null(none.Versions);

        var all = Options.Parse(["--collections", "all", "--version", "both"]);
        Assert.Empty(all.Collections!);
        Assert.Empty(all.Versions!);

        // Values are split on commas, trimmed and lower-cased, keeping their order. Resolve still
        // returns ["a", "b"] for input b, a.
        var some = Options.Parse(["--collections=B, a", "--version", "Improved", "--parallel", "3"]);
        Assert.Equal(["b", "a"], some.Collections);
        Assert.Equal(["improved"], some.Versions);
        Assert.Equal(["a", "b"], Options.Resolve(some.Collections!, ["a", "b", "c"], "collection"));
    }

    [Fact]
    public async Task Yes_run_fetches_the_first_version_of_every_collection_and_logs_in_the_folder()
    {
        var manifest = _server.AddArchive();
        // --yes with no collections or version given: the asserts expect the original files of
        // both collections and no improved folder.
        Assert.Equal(0, await Program.Main(["--manifest", manifest, "--yes", "--dest", _dest]));

        Assert.Equal(_server.Files["original/a/a1.mp3"], File.ReadAllBytes(Path.Combine(_dest, "original/a/a1.mp3")));
        Assert.True(File.Exists(Path.Combine(_dest, "original/b/b1.mp3")));
        Assert.False(Directory.Exists(Path.Combine(_dest, "improved")));
        // The log file sits in the download folder and ends with the run's summary line.
        Assert.Contains("run ended: 2 downloaded", File.ReadAllText(Path.Combine(_dest, "ValtaVia-log.txt")));
        Assert.Contains("All done!", _out.ToString());
    }

    [Fact]
    public async Task An_unknown_collection_exits_2()
    {
        Assert.Equal(2, await Program.Main(["--manifest", _server.AddArchive(), "--yes", "--collections", "zz", "--dest", _dest]));
        Assert.Contains("Unknown collection: zz", _out.ToString());
    }

    [Fact]
    public async Task A_folder_that_cannot_be_made_is_refused_with_exit_1()
    {
        Directory.CreateDirectory(_dest);
        File.WriteAllText(Path.Combine(_dest, "file"), "");
        // The destination lies under an existing plain file, so it cannot be made and the run
        // exits 1.
        Assert.Equal(1, await Program.Main(["--manifest", _server.AddArchive(), "--yes", "--dest", Path.Combine(_dest, "file", "sub")]));
        Assert.Contains("not allowed to save files", _out.ToString());
    }

    [Fact]
    public async Task A_failed_file_ends_in_the_problem_panel_with_exit_1()
    {
        var manifest = _server.AddArchive();
        // One file always answers 503 (ServerBusy). The run still exits 1 and points to the log
        // file.
        _server.Status["original/b/b1.mp3"] = 503;
        Assert.Equal(1, await Program.Main(["--manifest", manifest, "--yes", "--dest", _dest]));
        Assert.Contains("The server is busy right now.", _out.ToString());
        Assert.Contains("ValtaVia-log.txt", _out.ToString());
    }

    [Fact]
    public async Task Interactive_run_asks_the_three_steps_and_downloads()
    {
        // The interactive test console replaces the writers from the constructor, and the queued
        // keys answer the prompts in order.
        var console = new TestConsole().Interactive();
        AnsiConsole.Console = console;
        console.Input.PushKey(ConsoleKey.Spacebar);  // step 1: untick A
        console.Input.PushKey(ConsoleKey.Enter);
        console.Input.PushKey(ConsoleKey.DownArrow); // step 2: Improved
        console.Input.PushKey(ConsoleKey.Enter);
        console.Input.PushTextWithEnter(_dest);      // step 3
        console.Input.PushTextWithEnter("y");

        var options = Options.Parse(["--manifest", _server.AddArchive()]);
        using var log = new FileLog();
        Assert.Equal(0, await new App(options, true, log).RunAsync(CancellationToken.None));

        Assert.Contains("Step 3 of 3.", console.Output);
        // With A unticked and Improved chosen, only b's improved file arrives.
        Assert.Equal(["improved/b/b1.mp3"], Directory.GetFiles(_dest, "*.mp3", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(_dest, f)));
        Assert.Contains("All done!", console.Output);
    }

    [Fact]
    public async Task A_stop_keeps_the_part_file_and_exits_130()
    {
        var manifest = _server.AddArchive();
        _server.Stall.Add("original/a/a1.mp3");
        using var log = new FileLog();
        using var stop = new CancellationTokenSource();
        var run = new App(Options.Parse(["--manifest", manifest, "--dest", _dest, "--collections", "a"]), false, log).RunAsync(stop.Token);
        // Waits up to 30 seconds for Halfway, then 200 ms more, before stopping the run.
        await _server.Halfway.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await Task.Delay(200);
        stop.Cancel();

        // FileDownloader rethrows the caller's cancellation without deleting anything, so the part
        // file is still there for a later resume.
        Assert.Equal(130, await run);
        Assert.True(File.Exists(Path.Combine(_dest, "original/a/a1.mp3.part")));
        Assert.Contains("Stopped.", _out.ToString());
    }
}
