/*
 * Turns command-line arguments into an immutable settings record, where each recognised option
 * yields a changed copy and an empty collection or version list stands for everything. Resolve
 * later checks a requested list against the ids that are actually available, ignoring case. Every
 * mistake is raised as an ArgumentException, so one catch can show the message along with the help
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValtaVia;

/// <summary>The options the program uses when it is run with settings.</summary>
public sealed record Options
{
    /// <summary>Where the list of files comes from (a URL or a file).</summary>
    public string Manifest { get; init; } = "https://media.example/downloads/manifest.json";

    /// <summary>The collections to download; empty means all of them, null means not given.</summary>
    public IReadOnlyList<string>? Collections { get; init; }

    /// <summary>The versions (<c>original</c> / <c>improved</c>) to download; empty means all of them, null means not given.</summary>
    public IReadOnlyList<string>? Versions { get; init; }

    /// <summary>Where the files go.</summary>
    public string? Dest { get; init; }

    /// <summary>Do not ask; just start, using the defaults.</summary>
    public bool Yes { get; init; }

    /// <summary>How many files to download at the same time (1-16).</summary>
    public int Parallel { get; init; } = 6;

    /// <summary>Show the help text and stop.</summary>
    public bool Help { get; init; }

    /// <summary>Reads the command-line settings. A mistake gets a clear message.</summary>
    public static Options Parse(IReadOnlyList<string> args)
    {
        // Starts from the defaults, and each option replaces one property on a new copy, so if an
        // option is repeated its last value wins.
        var o = new Options();
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            string? inline = null;
            // Captures both i and inline. It returns the part after "=" if there is one; otherwise
            // it takes the next argument and moves the loop index past it, so that value is never
            // read as an option. For example, "--dest x" yields "x" and the loop then carries on
            // after "x".
            string Value()
            {
                if (inline is not null) return inline;
                if (i + 1 >= args.Count) throw new ArgumentException($"{arg} needs a value.");
                return args[++i];
            }
            var eq = arg.IndexOf('=', StringComparison.Ordinal);
            // Only arguments starting with "--" are split, and only at the first "=". So
            // "--parallel=8" gives arg "--parallel" and inline "8", and "--dest=a=b" keeps "a=b"
            // as the value.
            if (arg.StartsWith("--", StringComparison.Ordinal) && eq > 0)
            {
                inline = arg[(eq + 1)..];
                arg = arg[..eq];
            }
            switch (arg)
            {
                case "--collections" or "--collection":
                    o = o with { Collections = List(Value()) };
                    break;
                case "--version" or "--versions":
                    var v = Value().Trim().ToLowerInvariant();
                    // "both" and "all" clear the list, which means every version; any other text
                    // goes through the same comma splitting as collections.
                    o = o with { Versions = v is "both" or "all" ? [] : List(v) };
                    break;
                case "--dest" or "--folder":
                    o = o with { Dest = Value() };
                    break;
                case "--yes" or "-y":
                    o = o with { Yes = true };
                    break;
                case "--parallel":
                    // Values that are not numbers, and numbers outside 1 to 16, are both rejected
                    // with the same message.
                    if (!int.TryParse(Value(), out var p) || p < 1 || p > 16)
                        throw new ArgumentException("--parallel must be a number from 1 to 16.");
                    o = o with { Parallel = p };
                    break;
                case "--manifest":
                    o = o with { Manifest = Value() };
                    break;
                case "--help" or "-h" or "/?":
                    o = o with { Help = true };
                    break;
                default:
                    // Reports the argument as it was typed, including any "=value" part.
                    throw new ArgumentException("Unknown option: " + args[i]);
            }
        }
        return o;

        // Splits on commas, trims each piece, drops empty ones and lowercases the rest, so "A, ,b"
        // becomes ["a","b"]. Input made only of commas or spaces throws, and an "all" entry
        // anywhere turns the whole result into the empty, everything list.
        static List<string> List(string s)
        {
            var l = s.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                     .Select(x => x.ToLowerInvariant()).ToList();
            if (l.Count == 0) throw new ArgumentException("An empty list was given.");
            return l.Contains("all") ? [] : l;
        }
    }

    /// <summary>Checks a chosen list against what the collection knows, keeping the collection's order.</summary>
    public static IReadOnlyList<string> Resolve(IReadOnlyList<string> requested, IEnumerable<string> known, string what)
    {
        var all = known.ToList();
        // An empty request means every known id, in the order given.
        if (requested.Count == 0) return all;
        var bad = requested.Where(r => !all.Contains(r, StringComparer.OrdinalIgnoreCase)).ToList();
        if (bad.Count > 0) throw new ArgumentException($"Unknown {what}: {string.Join(", ", bad)}. Choose from: {string.Join(", ", all)}.");
        // Walks the known list rather than the request, so the result follows the known order and
        // spelling, and an id requested twice appears only once.
        return all.Where(k => requested.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList();
    }
}
