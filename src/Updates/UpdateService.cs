/*
 * Asks the configured site which version is current and, on request, downloads that version's
 * installer while hashing it. CheckAsync sends the running version, plus any install report, to
 * the manifest endpoint. It rejects a manifest whose version won't parse, resolves its links
 * against the server that answered, and compares versions. DownloadAsync takes that manifest and
 * refuses a link that is off the site or doesn't name an .exe. It then streams the file to a temp
 * folder through SHA-256 and returns the path only when the digest equals the published one. The
 * check reports failures as a message in its result; the download throws UpdateException.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Zenlenex.Updates;

/// <summary>
/// Checks zenlenex.com for a newer version and downloads its installer, verified against the
/// checksum the site published.
/// </summary>
public sealed class UpdateService
{
    // One place a dev build can point at somewhere other than zenlenex.com, and the only network
    // address this ever talks to. Lets the whole flow be tried against a local mock; unset in
    // production.
    public static string SiteUrl { get; } =
        (Environment.GetEnvironmentVariable("ZENLENEX_SITE_URL") is { Length: > 0 } over ? over
            : "https://zenlenex.com").TrimEnd('/');

    /// <summary>
    /// SiteUrl had its trailing slash trimmed, so appending these paths never produces a double
    /// slash.
    /// </summary>
    public static string ManifestUrl => SiteUrl + "/api/version";
    public static string ReleaseNotesUrl => SiteUrl + "/changelog";

    /// <summary>
    /// Web defaults match property names case-insensitively and in camelCase, so a JSON field
    /// "sha256" binds to Sha256.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Shared by every instance that isn't handed its own client, so repeated checks reuse one
    /// connection pool.
    /// </summary>
    private static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly HttpClient _http;
    private readonly Func<InstallReport>? _report;

    /// <summary>
    /// The report callback is optional and runs on every check. When no client is passed,
    /// SharedClient and its 20-second timeout are used.
    /// </summary>
    public UpdateService(string currentVersion, Func<InstallReport>? report = null, HttpClient? http = null)
    {
        CurrentVersion = currentVersion;
        _report = report;
        _http = http ?? SharedClient;
    }

    public string CurrentVersion { get; }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            // The query always starts with the escaped version, e.g. "?v=2.7.0". When the callback
            // exists and returns non-null, its ToQuery text is appended as-is.
            var query = "?v=" + Uri.EscapeDataString(CurrentVersion) + _report?.Invoke()?.ToQuery();

            using var request = new HttpRequestMessage(HttpMethod.Get, ManifestUrl + query);
            request.Headers.UserAgent.ParseAdd("Zenlenex/" + CurrentVersion);

            using var response = await _http.SendAsync(request, ct);
            // A non-success status throws HttpRequestException here, which the catch below turns
            // into the connection message.
            response.EnsureSuccessStatusCode();

            var manifest = await response.Content.ReadFromJsonAsync<UpdateManifest>(Json, ct);
            // A manifest whose version doesn't parse (say "latest") is treated as unreadable, not
            // as "no update".
            if (manifest is null || ParseVersion(manifest.Version) is null)
                return new UpdateCheckResult(null, false, "The update server sent an answer Zenlenex doesn't understand.");

            // The endpoint answers with paths so they work both locally and in production; point
            // them at whatever server actually answered.
            var origin = response.RequestMessage?.RequestUri ?? new Uri(ManifestUrl);
            // The record is copied with rewritten links. A download link that can't be resolved
            // becomes an empty string, which CheckDownloadUrl later refuses; missing notes fall
            // back to the changelog page.
            manifest = manifest with
            {
                Download = Absolute(origin, manifest.Download) ?? "",
                NotesUrl = Absolute(origin, manifest.NotesUrl) ?? ReleaseNotesUrl
            };
            // IsNewer is false when either side fails to parse, so an unparseable CurrentVersion
            // never offers an update.
            return new UpdateCheckResult(manifest, IsNewer(manifest.Version, CurrentVersion), null);
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            // The filter lets a caller's cancellation propagate as an exception. A
            // TaskCanceledException without that token set comes from the client timeout, so it
            // reads as a connection problem.
            var message = e is HttpRequestException or TaskCanceledException
                ? "Couldn't reach zenlenex.com. Check your internet connection and try again."
                : "The update check failed: " + e.Message;
            return new UpdateCheckResult(null, false, message);
        }
    }

    /// <summary>Resolves a response-relative path against the origin it came from; null when it can't.</summary>
    private static string? Absolute(Uri baseUri, string? link)
        => string.IsNullOrWhiteSpace(link) || !Uri.TryCreate(baseUri, link, out var abs) ? null : abs.ToString();

    /// <summary>"2.7.0", "v2.7.0" and "2.7.0-beta1" all give a Version; null when it isn't one.</summary>
    public static Version? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Traced: " v2.7-beta1 " trims to "v2.7-beta1", loses the leading 'v' to give "2.7-beta1",
        // then is cut at '-' to "2.7".
        var core = text.Trim().TrimStart('v', 'V');
        var cut = core.IndexOfAny(['+', '-', ' ']);
        if (cut >= 0) core = core[..cut];

        // Version.TryParse needs at least two parts, so "3" becomes "3.0"; "2.7" parses with Build
        // -1.
        if (!Version.TryParse(core.Contains('.') ? core : core + ".0", out var v)) return null;
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
    }

    /// <summary>True only when the candidate names a genuinely later version.</summary>
    public static bool IsNewer(string? candidate, string current)
    {
        var a = ParseVersion(candidate);
        var b = ParseVersion(current);
        // Strictly greater: an equal or lower candidate reports no update.
        return a is not null && b is not null && a > b;
    }

    /// <summary>
    /// Downloads the installer and verifies it against the checksum zenlenex.com published,
    /// returning the local path it landed at. Throws UpdateException on any failure — a partial
    /// or altered file is deleted rather than handed to the installer.
    /// </summary>
    public async Task<string> DownloadAsync(
        UpdateManifest manifest,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // The link is vetted before anything else, so a refused link never touches the temp
        // folder.
        var url = CheckDownloadUrl(manifest.Download);

        // After trimming and lowercasing, the checksum must be exactly 64 hex characters, the
        // lowercase hex form of a SHA-256 digest. An absent checksum fails here, before any
        // download.
        var expected = (manifest.Sha256 ?? string.Empty).Trim().ToLowerInvariant();
        if (expected.Length != 64 || !expected.All(Uri.IsHexDigit))
            throw new UpdateException("zenlenex.com didn't publish a valid checksum for this version, so the update can't be verified.");

        var dir = Path.Combine(Path.GetTempPath(), "Zenlenex-Update");
        Directory.CreateDirectory(dir);

        // Earlier installers in the folder are cleared first; a file that can't be deleted is left
        // in place.
        foreach (var old in Directory.EnumerateFiles(dir))
        {
            try { File.Delete(old); } catch { /* a stale installer isn't worth failing for */ }
        }

        // The name is the URL's last path segment, already checked to end in .exe with no invalid
        // characters; e.g. ".../setup-2.7.0.exe" lands as setup-2.7.0.exe in the update folder.
        var path = Path.Combine(dir, Path.GetFileName(url.LocalPath));

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd("Zenlenex/" + CurrentVersion);

            // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed to
            // disk rather than buffered in memory.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            // RequestUri holds the address the response finally came from, so a redirect to
            // another site is caught before any body byte is written.
            if (response.RequestMessage?.RequestUri is { } landed && !SameSite(landed))
                throw new UpdateException("The download was redirected away from zenlenex.com, so it was stopped.");

            var total = response.Content.Headers.ContentLength;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Both streams are disposed when this block ends, including on an exception, so the
            // file is closed before it is compared or deleted below.
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    // Each chunk is hashed from the same buffer slice that was written, so the
                    // digest covers exactly the bytes on disk.
                    hash.AppendData(buffer, 0, read);
                    done += read;
                    // Progress is reported only when the server sent a Content-Length; e.g. 40,960
                    // of 81,920 bytes reports 0.5, and Math.Min caps the value at 1 if more bytes
                    // arrive than announced.
                    if (total is > 0) progress?.Report(Math.Min(1, done / (double)total.Value));
                }
            }

            // Convert.ToHexString yields uppercase, hence the lowercasing to match the normalized
            // expected value.
            var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            if (actual != expected)
                throw new UpdateException("The downloaded installer didn't match the checksum published on zenlenex.com, so it was deleted. Please try again later.");

            // A final 1 is reported even when no Content-Length allowed intermediate progress.
            progress?.Report(1);
            return path;
        }
        catch (Exception e) when (e is not UpdateException && !ct.IsCancellationRequested)
        {
            // Any other failure, such as a dropped connection or a disk error, deletes the partial
            // file and is wrapped so callers only see UpdateException.
            TryDelete(path);
            throw new UpdateException("Couldn't download the update. Check your internet connection and try again.", e);
        }
        catch
        {
            // The redirect and checksum UpdateExceptions, and the caller's cancellation, also
            // delete the file but keep their own exception.
            TryDelete(path);
            throw;
        }
    }

    /// <summary>
    /// A download that doesn't point at an installer hosted on zenlenex.com is refused before any
    /// request is made, so a tampered answer can't aim this at someone else.
    /// </summary>
    private static Uri CheckDownloadUrl(string? download)
    {
        // Relative or malformed links fail TryCreate with UriKind.Absolute; absolute ones must
        // share scheme, host and port with SiteUrl.
        if (!Uri.TryCreate(download, UriKind.Absolute, out var url) || !SameSite(url))
            throw new UpdateException("The update's download link doesn't point to zenlenex.com, so it wasn't used.");

        var name = Path.GetFileName(url.LocalPath);
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new UpdateException("The update's download link isn't an installer, so it wasn't used.");

        return url;
    }

    public static bool SameSite(Uri url)
    {
        var site = new Uri(SiteUrl);
        return url.Scheme == site.Scheme
            && string.Equals(BareHost(url.Host), BareHost(site.Host), StringComparison.OrdinalIgnoreCase)
            && url.Port == site.Port;
    }

    private static string BareHost(string host)
        => host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* leaving a temp file behind beats failing the update */ }
    }
}
