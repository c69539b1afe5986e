/*
 * Tests UpdateService on an HttpClient over a handler of the test's own, standing in for the site at
 * UpdateService.SiteUrl, so no request leaves the process.
 */
using System.Net;
using System.Security.Cryptography;
using Zenlenex.Updates;

namespace Zenlenex.Tests;

public sealed class UpdateServiceTests
{
    /// <summary>
    /// Random bytes stand in for the installer, and Sha256 is their lowercase hex digest, so only
    /// an exact copy of these bytes matches it.
    /// </summary>
    private static readonly byte[] Installer = RandomNumberGenerator.GetBytes(200_000);
    private static readonly string Sha256 = Convert.ToHexStringLower(SHA256.HashData(Installer));
    /// <summary>
    /// The download tests assert that no file is left at this path after a checksum mismatch.
    /// </summary>
    private static readonly string SavedPath = Path.Combine(Path.GetTempPath(), "Zenlenex-Update", "setup.exe");

    private readonly List<Uri> _requests = [];
    private HttpStatusCode _status = HttpStatusCode.OK;
    /// <summary>
    /// Every response reuses this one content object. It starts as the installer bytes, so the
    /// download tests need no setup, and a test that sets a body gets it for each request.
    /// </summary>
    private HttpContent _body = new ByteArrayContent(Installer);

    /// <summary>
    /// Every call builds a fresh service at version 1.0.0 with a fixed 32-digit ID and empty status
    /// and trial fields, all sent through Site.
    /// </summary>
    private UpdateService Service() =>
        new("1.0.0", () => new InstallReport("0123456789abcdef0123456789abcdef", "", "", ""), new HttpClient(new Site(this)));

    /// <summary>Answers every request with the test's status and body, and records its address.</summary>
    private sealed class Site(UpdateServiceTests test) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            test._requests.Add(request.RequestUri!);
            return Task.FromResult(new HttpResponseMessage(test._status) { Content = test._body, RequestMessage = request });
        }
    }

    [Fact]
    public async Task NewerVersionIsOfferedWithLinksResolvedAgainstTheSite()
    {
        _body = new StringContent("""{"version":"2.0.0","download":"/download/setup.exe","notesUrl":"/changelog"}""");

        var result = await Service().CheckAsync();

        Assert.Null(result.Error);
        Assert.True(result.UpdateAvailable);
        Assert.Equal(UpdateService.SiteUrl + "/download/setup.exe", result.Manifest.Download);
        Assert.Equal(UpdateService.SiteUrl + "/changelog", result.Manifest.NotesUrl);
        // The query carries the version, ID, status, started and ends fields in that order. Empty
        // fields still appear, with nothing after their "=".
        Assert.Equal("?v=1.0.0&id=0123456789abcdef0123456789abcdef&status=&started=&ends=", Assert.Single(_requests).Query);
    }

    /// <summary>
    /// The second case has a valid body, so the failed status alone must be enough to give the
    /// error.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, """{"version":"latest"}""")]
    [InlineData(HttpStatusCode.InternalServerError, """{"version":"2.0.0"}""")]
    public async Task UnreadableVersionOrFailedStatusGivesAnErrorAndNoUpdate(HttpStatusCode status, string body)
    {
        (_status, _body) = (status, new StringContent(body));

        var result = await Service().CheckAsync();

        Assert.NotNull(result.Error);
        Assert.False(result.UpdateAvailable);
    }

    [Fact]
    public async Task DownloadKeepsTheServedBytesWhenTheChecksumMatches()
    {
        // The checksum is given in uppercase, so a match here shows that letter case is ignored.
        var manifest = new UpdateManifest("2.0.0", UpdateService.SiteUrl + "/download/setup.exe", null, Sha256.ToUpperInvariant());

        var path = await Service().DownloadAsync(manifest);

        Assert.Equal(Installer, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task DownloadWithAnotherChecksumThrowsAndLeavesNoFile()
    {
        // A 64-digit checksum that differs from Sha256 must fail after exactly one request.
        var manifest = new UpdateManifest("2.0.0", UpdateService.SiteUrl + "/download/setup.exe", null, new string('0', 64));

        await Assert.ThrowsAsync<UpdateException>(() => Service().DownloadAsync(manifest));

        Assert.Single(_requests);
        Assert.False(File.Exists(SavedPath));
    }

    /// <summary>
    /// One link is on another host. The other is on the site but names a .zip rather than an
    /// installer.
    /// </summary>
    [Theory]
    [InlineData("https://elsewhere.example/download/setup.exe")]
    [InlineData("{site}/download/setup.zip")]
    public async Task OffSiteOrNonInstallerLinkIsRefusedBeforeAnyRequest(string link)
    {
        var manifest = new UpdateManifest("2.0.0", link.Replace("{site}", UpdateService.SiteUrl), null, Sha256);

        await Assert.ThrowsAsync<UpdateException>(() => Service().DownloadAsync(manifest));

        Assert.Empty(_requests);
    }

    /// <summary>
    /// Traced examples: " v2.7-beta1 " is trimmed, loses its v and suffix, and gives 2.7.0, which
    /// is newer than 2.6.9. "2.7.0+build5" equals 2.7, so it is not newer. An unparsable current
    /// version such as "dev" never yields an update.
    /// </summary>
    [Theory]
    [InlineData(" v2.7-beta1 ", "2.6.9", "2.7.0", true)]
    [InlineData("3", "2.9", "3.0.0", true)]
    [InlineData("2.7.0+build5", "2.7", "2.7.0", false)]
    [InlineData("2.6.0", "2.7.0", "2.6.0", false)]
    [InlineData("latest", "1.0.0", null, false)]
    [InlineData("2.0.0", "dev", "2.0.0", false)]
    public void VersionsParseAndCompare(string candidate, string current, string? parsed, bool newer)
    {
        Assert.Equal(parsed, UpdateService.ParseVersion(candidate)?.ToString());
        Assert.Equal(newer, UpdateService.IsNewer(candidate, current));
    }
}
