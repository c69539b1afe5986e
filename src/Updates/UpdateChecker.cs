/*
 * Declares the manifest the update site answers with, the update-check result, the install status
 * sent with a check, and the exception for update failures.
 */
namespace Zenlenex.Updates;

/// <summary>
/// The site's answer to an update check: the current version, the links to its installer and its
/// release notes, and the installer's published SHA-256.
/// </summary>
public sealed record UpdateManifest(string Version, string? Download, string? NotesUrl, string? Sha256);

public sealed record UpdateCheckResult(UpdateManifest Manifest, bool UpdateAvailable, string? Error);

/// <summary>
/// The status reported alongside an update check: the install ID, the licence
/// status and the two trial dates.
/// </summary>
public sealed record InstallReport(
    string InstallId,
    string LicenseStatus,
    string TrialStartedOn,
    string TrialEndsOn)
{
    /// <summary>
    /// Each fragment starts with "&amp;", so the result is appended to a URL that already has a
    /// query. Values are escaped, so "trial active" becomes "trial%20active".
    /// </summary>
    public string ToQuery() =>
        "&id=" + Uri.EscapeDataString(InstallId) +
        "&status=" + Uri.EscapeDataString(LicenseStatus) +
        "&started=" + Uri.EscapeDataString(TrialStartedOn) +
        "&ends=" + Uri.EscapeDataString(TrialEndsOn);
}

public sealed class UpdateException : Exception
{
    public UpdateException(string message, Exception? inner = null) : base(message, inner) { }
}
