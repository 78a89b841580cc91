/*
 * Remembers, in a small JSON file inside the download folder, which files were checked whole and
 * at what size, so that a later run can trust them without reading them again. Workers record into
 * it at the same time; it is written back once, when the run ends.
 */
using System.Globalization;
using System.Text.Json;

namespace Downloads.Engine;

/// <summary>The files of a folder already known to be complete, by relative path, with their size.</summary>
public sealed class VerifiedStore
{
    private const string FileName = ".valtavia-verified.json";

    private readonly string _file;
    private readonly Dictionary<string, string> _sizes;

    private VerifiedStore(string file, Dictionary<string, string> sizes) { _file = file; _sizes = sizes; }

    /// <summary>Reads the folder's store; a missing or unreadable one gives an empty store.</summary>
    public static VerifiedStore Load(string folder)
    {
        var file = Path.Combine(folder, FileName);
        Dictionary<string, string>? sizes = null;
        try { sizes = JsonSerializer.Deserialize(File.ReadAllText(file), StateJson.Default.DictionaryStringString); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return new(file, sizes ?? new(StringComparer.Ordinal));
    }

    /// <summary>The size of a file recorded as verified, or null when it was never recorded.</summary>
    public long? KnownSize(string relativePath)
    {
        lock (_sizes)
            return _sizes.TryGetValue(relativePath, out var s) && long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    /// <summary>Records a file as checked whole at <paramref name="size"/> bytes.</summary>
    public void Record(string relativePath, long size)
    {
        lock (_sizes) _sizes[relativePath] = size.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes the store back. A folder that refuses it (a full disk, say) loses only this memory:
    /// the next run checks those files again.
    /// </summary>
    public void Save()
    {
        string json;
        lock (_sizes) json = JsonSerializer.Serialize(_sizes, StateJson.Default.DictionaryStringString);
        try { File.WriteAllText(_file, json); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
