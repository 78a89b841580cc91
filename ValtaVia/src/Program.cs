/*
 * Entry point: reads the options, shows help and exits with 2 if they are bad, or exits with 0 if
 * help was asked for, then runs App with a file log and a cancellation token tied to Ctrl+C. The
 * exit code is App's own result, or 130 after a user stop, or 1 after any other exception. In
 * interactive mode it waits for Enter before returning.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Spectre.Console;

namespace ValtaVia;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        const string Help = """
            Downloads the shiurim of Harav Moshe Wolfson zt"l.

            Run it with no options for step-by-step questions. Options:
              --collections <ids>   Comma-separated collection ids (as in the list), or "all".
              --version <v>         original, improved, or both (or comma-separated version ids).
              --dest <folder>       Where to save the files.
              --yes                 Don't ask anything; start right away (defaults: all collections, original).
              --parallel <n>        Files to download at the same time (1-16, default 6).
              --manifest <url|file> Use another list of files.
              --help                Show this text.
            """;

        // Sets a fixed width when output is redirected, so the layout does not depend on a console
        // size.
        if (Console.IsOutputRedirected) AnsiConsole.Profile.Width = 100;

        Options options;
        try
        {
            options = Options.Parse(args);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine();
            Console.Error.WriteLine(Help);
            return 2;
        }

        if (options.Help)
        {
            Console.WriteLine(Help);
            return 0;
        }

        // Questions are asked only when --yes is absent and input comes from a real console; with
        // piped input it runs without prompts.
        var interactive = !options.Yes && !Console.IsInputRedirected;
        using var log = new FileLog();
        using var cancel = new CancellationTokenSource();
        // The first Ctrl+C keeps the process running and requests cancellation. A second press
        // skips e.Cancel, so the default termination happens.
        Console.CancelKeyPress += (_, e) =>
        {
            if (cancel.IsCancellationRequested) return; // a second Ctrl+C gives up and closes
            e.Cancel = true;
            cancel.Cancel();
        };

        int result;
        try
        {
            result = await new App(options, interactive, log).RunAsync(cancel.Token);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // The when filter means only a cancellation caused by this token counts as a user
            // stop; any other cancellation falls through to the general handler below.
            AnsiConsole.MarkupLine("[yellow]Stopped.[/] Nothing was lost. Run the program again to continue.");
            result = 130;
        }
        catch (Exception ex)
        {
            log.Write($"UNEXPECTED: {ex}");
            AnsiConsole.WriteLine();
            Ui.Problem("Something went wrong. Please run the program again." + (log.Path is null ? "" : "\nDetails for whoever helps you are in " + log.Path));
            result = 1;
        }

        if (interactive)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.Markup("[grey]Press Enter to close.[/]");
            // If the console is gone, reading throws IOException; it is ignored so the exit code
            // is still returned.
            try { Console.ReadLine(); } catch (IOException) { }
        }
        return result;
    }
}
