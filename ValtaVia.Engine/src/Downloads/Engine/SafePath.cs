/*
 * Checks the relative paths a manifest names before any of them reaches the disk: only plain
 * forward-slash paths that stay under the chosen folder, with names every common file system takes.
 */
namespace Downloads.Engine;

/// <summary>Keeps the files of a list inside the folder they are saved to.</summary>
public static class SafePath
{
    private static readonly char[] Forbidden = ['<', '>', ':', '"', '|', '?', '*', '\\'];

    /// <summary>Why <paramref name="path"/> may not be used as a relative file path, or null when it may.</summary>
    public static string? Problem(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "empty path";
        if (path.StartsWith('/') || Path.IsPathRooted(path)) return "absolute path";
        if (path.IndexOfAny(Forbidden) >= 0 || path.Any(char.IsControl)) return "forbidden character in path";
        foreach (var segment in path.Split('/'))
        {
            if (segment is "" or "." or "..") return "empty, . or .. segment in path";
            // Windows drops a trailing dot or space, so two different names could land on one file.
            if (segment.EndsWith('.') || segment.EndsWith(' ')) return "name ends with a dot or a space";
        }
        return null;
    }

    /// <summary>The full local path of <paramref name="relativePath"/> under <paramref name="root"/>.</summary>
    /// <exception cref="ArgumentException">The path is not safe.</exception>
    public static string Join(string root, string relativePath)
    {
        if (Problem(relativePath) is { } why) throw new ArgumentException($"{why}: {relativePath}", nameof(relativePath));
        return Path.GetFullPath(Path.Combine(root, relativePath));
    }
}
