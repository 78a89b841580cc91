/*
 * Gives the result of a file, the cause of a failure, and the log sink, which the engine and the
 * wording layer share.
 */
namespace Downloads.Engine;

/// <summary>
/// What happened to a file: it was already correct on disk, or it was downloaded.
/// </summary>
public enum FileOutcome { AlreadyComplete, Downloaded }

/// <summary>
/// Why a file could not be fetched. Separated so the caller can say different things:
/// "not on the server" versus "no internet" versus "disk full" versus
/// "the server changed".
/// </summary>
public enum ErrorKind
{
    /// <summary>
    /// Each of these kinds has its own advice in Texts.ErrorMessage.
    /// </summary>
    NoInternet, Network, Timeout, ServerBusy, NotFound,
    /// <summary>
    /// Stopped and Other share the generic fallback message.
    /// </summary>
    Changed, Corrupt, DiskFull, NotWritable, Stopped, Other,
}

/// <summary>
/// Where the engine's internal diagnostics go. Never a person; always the log file.
/// </summary>
public interface ILog
{
    void Write(string line);
}
