/*
 * The run's log. Lines are kept from the first one; once the download folder is ready, Open puts
 * them all in a file inside it, and every later line goes there as it is written. Download workers
 * write at the same time, so each write is locked.
 */
using System.Globalization;
using Downloads.Engine;

namespace ValtaVia;

/// <summary>The log file in the download folder, holding the lines written before it was opened too.</summary>
public sealed class FileLog : ILog, IDisposable
{
    private const string FileName = "ValtaVia-log.txt";

    private readonly List<string> _lines = [];
    private StreamWriter? _writer;

    /// <summary>The log file, or null until a folder was opened.</summary>
    public string? Path { get; private set; }

    public void Write(string line)
    {
        var stamped = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + line;
        lock (_lines)
        {
            _lines.Add(stamped);
            _writer?.WriteLine(stamped);
        }
    }

    /// <summary>From now on the log is a file in <paramref name="folder"/>; a run adds to the file of the run before.</summary>
    public void Open(string folder)
    {
        lock (_lines)
        {
            _writer?.Dispose();
            Path = System.IO.Path.Combine(folder, FileName);
            _writer = new StreamWriter(Path, append: true) { AutoFlush = true };
            foreach (var line in _lines) _writer.WriteLine(line);
        }
    }

    public void Dispose()
    {
        lock (_lines)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
