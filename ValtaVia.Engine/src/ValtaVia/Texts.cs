/*
 * Holds every sentence the person sees, plus the formatting of sizes, counts and durations. All
 * numbers are formatted with the invariant culture, so the output does not change with the
 * computer's regional settings. ErrorMessage maps each error kind from the engine to plain advice,
 * and the manifest parser reuses that wording for download problems. Size, Count and Duration each
 * choose a unit from the value and round to it.
 */
using System.Globalization;
using Downloads.Engine;

namespace ValtaVia;

/// <summary>
/// Formatting and the user-facing wording.
///
/// 20-cents English: plain, short, and addressed to someone who may not be comfortable
/// with computers. Every message is built as a string the moment it is shown; the engine's
/// structured values exist so that a different surface could word them differently.
/// </summary>
public static class Texts
{
    /// <summary>Shown when the list of shiurim cannot be used.</summary>
    public const string ListUnreadable = "The list of shiurim could not be read. Please try again later.";

    /// <summary>Shown when the list is newer than this program understands.</summary>
    public const string TooOld = "This copy of the program is too old for the current archive. Please download the newest version of the program and run that instead.";

    /// <summary>"3.4 GB", "186 MB", "512 KB", "42 bytes" — one decimal for gigabytes only.</summary>
    public static string Size(long bytes)
    {
        // Decimal units, not binary: 3_449_000_000 bytes is 3.449, shown as "3.4 GB". Gigabytes
        // are the only unit that keeps a decimal.
        if (bytes >= 1_000_000_000) return string.Create(CultureInfo.InvariantCulture, $"{bytes / 1e9:0.0} GB");
        // Rounds to whole megabytes, so 186_400_000 bytes shows as "186 MB". A value just under a
        // gigabyte, such as 999_600_000, rounds up and shows as "1000 MB".
        if (bytes >= 1_000_000) return string.Create(CultureInfo.InvariantCulture, $"{bytes / 1e6:0} MB");
        // Rounds the same way at the kilobyte step: 512_300 bytes gives "512 KB".
        if (bytes >= 1_000) return string.Create(CultureInfo.InvariantCulture, $"{bytes / 1e3:0} KB");
        // Zero and negative values also end up here, for example "0 bytes" or "-5 bytes".
        return $"{bytes} bytes";
    }

    /// <summary>"1 shiur", "2,150 shiurim" — a number and the word for it.</summary>
    public static string Count(int n, string one, string many)
        => string.Create(CultureInfo.InvariantCulture, $"{n:#,0} {(n == 1 ? one : many)}");

    /// <summary>"12 h 05 min", "45 min 03 s".</summary>
    public static string Duration(TimeSpan t) => t.TotalHours >= 1
        ? string.Create(CultureInfo.InvariantCulture, $"{(int)t.TotalHours} h {t.Minutes:00} min")
        : string.Create(CultureInfo.InvariantCulture, $"{t.Minutes} min {t.Seconds:00} s");

    /// <summary>
    /// The folder the download goes into first, when the person has not said otherwise.
    /// </summary>
    public static string DefaultFolder() => Path.Combine(Folders.Documents(), "Shiurim - Rabbi Example");

    /// <summary>What the person is shown when a file could not be fetched, by cause.</summary>
    public static string ErrorMessage(ErrorKind kind) => kind switch
    {
        ErrorKind.NoInternet => "The program could not reach the internet. Please check that this computer is online, then try again.",
        ErrorKind.Network => "The internet connection was interrupted. Start the download again to continue.",
        ErrorKind.Timeout => "The connection is very slow or stopped responding. Start the download again to continue.",
        ErrorKind.ServerBusy => "The server is busy right now. Please wait a few minutes and try again.",
        ErrorKind.NotFound => "Some files are not on the server right now. Please try again another day.",
        ErrorKind.Changed => "Some files were updated on the server. Please try again later.",
        ErrorKind.Corrupt => "Some files arrived damaged. Start the download again to fetch them again.",
        ErrorKind.DiskFull => "The disk is full. Free some space (or choose another folder, for example on a USB drive), then try again.",
        ErrorKind.NotWritable => "The program is not allowed to save files in that folder. Please choose another folder, for example in Documents.",
        _ => "Something went wrong. Start the download again to continue.",
    };
}
