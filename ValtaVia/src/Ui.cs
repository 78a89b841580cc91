/*
 * Writes what the user sees: a welcome screen with a title rule and short instructions, an
 * optional centred dedication, and red-bordered problem panels. Welcome shows the dedication only
 * when DedicationForThisConsole returns text. Inserted text goes through Markup.Escape, so
 * brackets in it are not read as markup.
 */
using Spectre.Console;

namespace ValtaVia;

/// <summary>What the user sees.</summary>
public static class Ui
{
    public static void Welcome()
    {
        AnsiConsole.WriteLine();
        AnsiConsole.Write(new Rule("[bold]" + Markup.Escape("Shiurim of Harav Moshe Wolfson zt\"l") + "[/]").RuleStyle("grey").Centered());
        AnsiConsole.WriteLine();

        AnsiConsole.MarkupLine("This program saves the recorded shiurim of the Mashgiach,");
        AnsiConsole.MarkupLine("Harav Moshe Wolfson zt\"l, to your computer as MP3 files.");
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[bold]How it works:[/] choose what you want and where to save it,");
        AnsiConsole.MarkupLine("and the program downloads it for you.");
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("It is safe to close it at any time. Run it again later and it");
        AnsiConsole.MarkupLine("continues where it stopped, and fetches anything new.");
        var dedication = DedicationForThisConsole();
        if (dedication is not null)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.Write(new Markup($"[grey]{Markup.Escape(dedication)}[/]").Centered());
            AnsiConsole.WriteLine();
        }
        AnsiConsole.WriteLine();
    }

    /// <summary>The dedication, on a console only if it can draw the words, and show
    /// them as words: letters taken one at a time will not read in the right order.</summary>
    public static string? DedicationForThisConsole()
    {
        // The dedication is returned only when Spectre reports Unicode support and output uses
        // code page 65001, which is UTF-8, and otherwise null.
        if (!AnsiConsole.Profile.Capabilities.Unicode) return null;
        if (Console.OutputEncoding.CodePage != 65001) return null;
        // Redirected output goes to a file or pipe rather than a terminal, so how a terminal would
        // draw the text does not matter.
        if (Console.IsOutputRedirected) return "לעילוי נשמת פלוני בן אלמוני";
        string? ver(string name) => Environment.GetEnvironmentVariable(name);
        // On a terminal, the text is returned only for a VTE_VERSION that parses as at least 5800
        // or for any KONSOLE_VERSION, and every other terminal gets null.
        return ver("VTE_VERSION") is { } v && int.TryParse(v, out var n) && n >= 5800 ? "לעילוי נשמת פלוני בן אלמוני"
            : ver("KONSOLE_VERSION") is not null ? "לעילוי נשמת פלוני בן אלמוני"
            : null;
    }

    /// <summary>A problem worth saying more than once.</summary>
    public static void Problem(string message)
        => AnsiConsole.Write(new Panel(new Markup($"[bold]{Markup.Escape(message)}[/]")).Header("[red]Problem[/]").BorderColor(Color.Red));
}
