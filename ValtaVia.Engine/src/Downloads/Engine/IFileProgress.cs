namespace Downloads.Engine;

/// <summary>
/// Follows one file while it is fetched.
/// </summary>
public interface IFileProgress
{
    /// <summary>Called once the file is really fetched, with the bytes already in its part file.</summary>
    void Start(long bytesOnDisk);

    /// <summary>Called with each run of new bytes written.</summary>
    void Advance(long bytes);

    /// <summary>What the file is doing now; "downloading" is the plain state.</summary>
    void Status(string text);
}
