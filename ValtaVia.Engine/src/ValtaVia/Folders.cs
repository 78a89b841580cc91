/*
 * The folder side of a run: turning what the person typed or dragged into a full path, making
 * sure the folder exists and takes a file, and asking its drive how much room is left.
 */
using Downloads.Engine;

namespace ValtaVia;

/// <summary>Finding, making and measuring the folder the files are saved in.</summary>
public static class Folders
{
    /// <summary>
    /// A folder as typed, dragged into the window or given with --dest, as a full path: spaces and
    /// quotes around it are dropped. Text that is no path throws, as Path.GetFullPath does.
    /// </summary>
    public static string CleanFolder(string text) => Path.GetFullPath(text.Trim().Trim('"', '\'').Trim());

    /// <summary>
    /// Makes the folder and checks that it takes a file. Null when it can be used; otherwise why
    /// not, with the cause in the log.
    /// </summary>
    public static ErrorKind? Prepare(string folder, ILog log)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var probe = Path.Combine(folder, ".valtavia-write-test");
            File.WriteAllBytes(probe, [0]);
            File.Delete(probe);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            log.Write($"folder {folder} cannot be used: {e.GetType().Name}: {e.Message}");
            return Errors.Saving(e);
        }
    }

    /// <summary>Free bytes on the folder's drive, or null when the drive does not say.</summary>
    public static long? FreeSpace(string folder)
    {
        try { return new DriveInfo(folder).AvailableFreeSpace; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>The person's Documents folder.</summary>
    public static string Documents() => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
}
