namespace Downloads.Engine;

/// <summary>
/// Receives the start and the end of each file in a run.
/// </summary>
public interface IRunProgress
{
    /// <summary>Called when a file starts; returns the handle that tracks it.</summary>
    IFileProgress? Begin(PlannedFile file);

    /// <summary>
    /// Called when a file is done, with the handle Begin returned and the reason it
    /// failed, or null when it succeeded.
    /// </summary>
    void Finish(PlannedFile file, IFileProgress handle, ErrorKind? failure);
}
