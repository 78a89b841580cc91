/*
 * Sorts what went wrong on the wire or on the disk into an ErrorKind: an HTTP status, or an
 * exception thrown while fetching or writing. Only the kinds that may pass on their own are worth
 * another try.
 */
using System.Net;

namespace Downloads.Engine;

/// <summary>Turns HTTP answers and exceptions into an <see cref="ErrorKind"/>.</summary>
public static class Errors
{
    /// <summary>The kind of a failed HTTP answer.</summary>
    public static ErrorKind FromStatus(HttpStatusCode status) => status switch
    {
        HttpStatusCode.NotFound or HttpStatusCode.Gone => ErrorKind.NotFound,
        HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout => ErrorKind.Timeout,
        HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable => ErrorKind.ServerBusy,
        _ => ErrorKind.Other,
    };

    /// <summary>True for the kinds that can go away by themselves, so that waiting and trying again helps.</summary>
    public static bool IsRetryable(ErrorKind kind) =>
        kind is ErrorKind.ServerBusy or ErrorKind.Timeout or ErrorKind.Network or ErrorKind.NoInternet;

    /// <summary>The kind of an exception thrown while fetching or saving a file.</summary>
    public static ErrorKind Classify(Exception e) => e switch
    {
        TaskCanceledException or TimeoutException => ErrorKind.Timeout,
        HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => ErrorKind.NoInternet,
        UnauthorizedAccessException => ErrorKind.NotWritable,
        IOException io when IsDiskFull(io) => ErrorKind.DiskFull,
        HttpRequestException or IOException => ErrorKind.Network,
        _ => ErrorKind.Other,
    };

    /// <summary>
    /// The kind of an exception thrown while saving into the folder: the folder itself failed, so
    /// it is a full disk or, whatever else it was, a folder that does not take the file.
    /// </summary>
    public static ErrorKind Saving(Exception e) => Classify(e) == ErrorKind.DiskFull ? ErrorKind.DiskFull : ErrorKind.NotWritable;

    /// <summary>
    /// ENOSPC (28) and EDQUOT (122) on Unix; ERROR_HANDLE_DISK_FULL (0x27) and ERROR_DISK_FULL
    /// (0x70) on Windows, where they sit in the low word of the HResult.
    /// </summary>
    private static bool IsDiskFull(IOException e) => OperatingSystem.IsWindows()
        ? (e.HResult & 0xFFFF) is 0x27 or 0x70
        : e.HResult is 28 or 122;
}
