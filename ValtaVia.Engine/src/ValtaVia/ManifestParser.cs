/*
 * Reads the archive's list of lectures from a file or an http(s) link and turns it into a
 * Manifest, refusing the whole list at the first problem found. LoadAsync decides between file and
 * link, retries a failing fetch, and passes the text to Parse. Parse checks the schema version
 * first, then collections and versions, then each file against the ids gathered in those two sets,
 * and last fills in missing version descriptions. Every refusal is a ManifestException that pairs
 * a plain message for the person with a technical detail.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Downloads.Engine;

namespace ValtaVia;

/// <summary>
/// Why a manifest cannot be used. The message is in 20-cents English for the person
/// using the program; the detail goes to the log so support can see what happened.
/// </summary>
public sealed class ManifestException(string message, string detail, Exception? inner = null)
    : Exception(message, inner)
{
    public string Detail { get; } = detail;
}

/// <summary>
/// Turns manifest.json into a Manifest, and fetches it when handed a link.
///
/// The parser is strict: structurally wrong, missing pieces and unsafe file paths all
/// throw rather than being repaired. A manifest that can be half read is one that ends
/// up naming files in the middle of some other tree, which is worse than none.
/// A schemaVersion above the one understood is reported as "the copy of this program is
/// too old", because that is what the person can act on; only the internals see the number.
/// </summary>
public static partial class ManifestParser
{
    /// <summary>
    /// The only schemaVersion Parse accepts; anything higher is reported as an outdated program,
    /// anything lower as an unreadable list.
    /// </summary>
    private const int SchemaVersion = 1;

    /// <summary>Parses manifest text. Throws <see cref="ManifestException"/> if it cannot.</summary>
    public static Manifest Parse(string json)
    {
        Manifest? manifest;
        try { manifest = JsonSerializer.Deserialize(json, ManifestJson.Default.Manifest); }
        catch (JsonException e) { throw Invalid("manifest is not valid JSON: " + e.Message, e); }

        // The JSON text "null" deserializes without error but gives no object.
        if (manifest is null) throw Invalid("manifest is empty");

        // A newer manifest can carry fields this program does not know about, and
        // silently ignoring them could mean downloading the wrong thing entirely.
        if (manifest.SchemaVersion > SchemaVersion)
        {
            throw new ManifestException(Texts.TooOld, $"manifest schemaVersion {manifest.SchemaVersion}, this program reads {SchemaVersion}");
        }

        // Reached only for versions below the supported one, which get the generic unreadable
        // message rather than the outdated-program one.
        if (manifest.SchemaVersion != SchemaVersion)
            throw Invalid($"manifest schemaVersion {manifest.SchemaVersion} is not supported");

        if (manifest.Collections is null || manifest.Versions is null || manifest.Files is null)
            throw Invalid("manifest lacks collections, versions or files");

        // Ids are gathered here so that FileProblem can check each file's collection against them;
        // collections must therefore be checked before files.
        var collections = new HashSet<string>(StringComparer.Ordinal);
        foreach (ManifestCollection c in manifest.Collections)
        {
            // Add returns false for an id already seen, so a duplicate id is refused like a blank
            // one.
            if (c is null || string.IsNullOrWhiteSpace(c.Id) || string.IsNullOrWhiteSpace(c.Name)
                || !collections.Add(c.Id))
            {
                throw Invalid("manifest has a bad or repeated collection");
            }
        }

        var versions = new HashSet<string>(StringComparer.Ordinal);
        foreach (ManifestVersion v in manifest.Versions)
        {
            if (v is null || string.IsNullOrWhiteSpace(v.Id) || string.IsNullOrWhiteSpace(v.Name)
                || !versions.Add(v.Id))
            {
                throw Invalid("manifest has a bad or repeated version");
            }
        }

        // Paths are compared ignoring case, so "A/x.mp3" and "a/X.mp3" count as the same path and
        // the second is refused.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            ManifestFile f = manifest.Files[i];
            string? why = f is null ? "missing" : FileProblem(f, collections, versions);

            // The `f!` is sound here because `why` can only be null when `f` was not null.
            if (why is null && !paths.Add(f!.Path)) why = "repeated path";
            if (why is not null)
                throw Invalid($"manifest file #{i} ({f?.Path}): {why}");
        }

        // JSON turns an absent key into null regardless of the declared default, which
        // would make `version.Description.Length` throw.
        return manifest with
        {
            Versions = manifest.Versions.Select(v => v with { Description = v.Description ?? "" }).ToList(),
        };
    }

    /// <summary>
    /// Everything else the parser refuses, named. The order is the order in which a
    /// problem should be reported: a bad url before anything downstream of it.
    /// </summary>
    private static string? FileProblem(ManifestFile f, HashSet<string> collections, HashSet<string> versions)
    {
        if (!Uri.TryCreate(f.Url, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return "bad url";
        }
        // `is not > 0` refuses a null size as well as zero and negative sizes.
        if (f.Size is not > 0) return "bad size";
        // The checksum is optional, but when given it must be exactly 32 lowercase hex digits;
        // uppercase digits are refused.
        if (f.Md5 is not null && !Md5Pattern().IsMatch(f.Md5)) return "bad md5";
        if (f.Collection is null || !collections.Contains(f.Collection)) return "unknown collection";
        if (f.Version is null || !versions.Contains(f.Version)) return "unknown version";
        // The path check runs last, and its answer becomes the result, so a file is accepted only
        // when it returns null.
        return SafePath.Problem(f.Path);
    }

    /// <summary>
    /// Reads manifest.json from a file path or a link. An absolute non-file link is
    /// fetched with up to four tries, waiting through the delay callback between them;
    /// anything else is treated as a path.
    /// </summary>
    public static async Task<Manifest> LoadAsync(
        string source, HttpClient http,
        Func<TimeSpan, CancellationToken, Task> delay, CancellationToken ct)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out Uri? uri) || uri.IsFile)
        {
            string path = uri is { IsFile: true } ? uri.LocalPath : source;
            // A ManifestException from Parse passes through unchanged; only an IOException is
            // rewrapped, with the path in the message.
            try { return Parse(await File.ReadAllTextAsync(path, ct).ConfigureAwait(false)); }
            catch (IOException e) { throw new ManifestException("The list of shiurim could not be opened: " + path, e.Message, e); }
        }

        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using HttpResponseMessage res = await http.GetAsync(uri, ct).ConfigureAwait(false);
                if (res.IsSuccessStatusCode)
                    return Parse(await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false));

                // A missing manifest stays missing; retrying it only delays the message.
                ErrorKind kind = Errors.FromStatus(res.StatusCode);
                // A kind that should not be retried throws on the first attempt; a retryable kind
                // throws only on the fourth.
                if (!Errors.IsRetryable(kind) || attempt >= 4)
                    throw new ManifestException(Texts.ErrorMessage(kind), $"GET {uri} → HTTP {(int)res.StatusCode}");
            }
            catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                // When the caller cancels, the filter does not match and the cancellation
                // propagates. A ManifestException thrown above is not caught here either, so a bad
                // list is never refetched.
                if (attempt >= 4)
                    throw new ManifestException(
                        Texts.ErrorMessage(Errors.Classify(e) == ErrorKind.Network ? ErrorKind.NoInternet : Errors.Classify(e)),
                        $"GET {uri}: {e.GetType().Name}: {e.Message}", e);
            }

            // Waits grow by two seconds per attempt: 2 s after the first, 4 s after the second, 6
            // s after the third. The fourth attempt throws before reaching this line.
            await delay(TimeSpan.FromSeconds(2 * attempt), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The person always sees the same unreadable-list message, whatever the cause; only the detail
    /// says which check failed.
    /// </summary>
    private static ManifestException Invalid(string detail, Exception? inner = null)
        => new(Texts.ListUnreadable, detail, inner);

    [GeneratedRegex("^[0-9a-f]{32}$")]
    private static partial Regex Md5Pattern();
}
