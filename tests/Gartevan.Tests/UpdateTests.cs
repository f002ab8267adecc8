/*
 * Runs WindowsUpdater against an in-memory HTTP handler. Publish builds a JSON manifest, signs it
 * with the test's P-256 key and stores the feed and installer bytes under their URLs. Updater
 * builds a trust configuration for that key, and each test checks whether a release is offered,
 * refused or staged. Served logs every requested URL, so a test can show that no request was made.
 * xUnit creates the class per test, so signer, served and requested are fresh each time.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Gartevan.Data.Platform;

namespace Gartevan.Tests;

public sealed class UpdateTests
{
    const string Feed = "https://updates.example/feed.json";
    const string Package = "https://updates.example/setup-2.0.0.1.exe";
    static readonly byte[] Installer = Encoding.ASCII.GetBytes("MZ installer bytes");
    /// <summary>
    /// Publish signs with this key by default and Updater trusts its SubjectPublicKeyInfo, so a
    /// feed signed by any other key fails the check.
    /// </summary>
    readonly ECDsa signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Maps URL to response body; any URL not present is answered 404 by Served.
    /// </summary>
    readonly Dictionary<string, byte[]> served = [];
    readonly List<string> requested = [];

    WindowsUpdater Updater(string publisherSpki = "", string feedKey = "")
    {
        // An empty argument selects the default: 64 'a' characters for the publisher value, or the
        // base64 SPKI of signer for the feed key. The host list admits only updates.example for
        // packages.
        var trust = new WindowsUpdateTrust(Feed, publisherSpki.Length > 0 ? publisherSpki : new string('a', 64),
            feedKey.Length > 0 ? feedKey : Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo()), ["updates.example"]);
        return new WindowsUpdater(trust, new WindowsUpdatePublisherVerifier(), new WindowsSetupInstaller(), null, new HttpClient(new Served(served, requested)), "2.0.0.0");
    }

    void Publish(string build = "2.0.0.1", string url = Package, string? sha256 = null, ECDsa? key = null)
    {
        // sha256 defaults to the lowercase hex SHA-256 of Installer, so the served package matches
        // unless a test overrides it.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["version"] = "2.0", ["build"] = build, ["published_at"] = "2026-12-01T08:00:00Z", ["release_notes"] = "修复",
            ["length"] = Installer.Length, ["url"] = url, ["sha256"] = sha256 ?? Convert.ToHexStringLower(SHA256.HashData(Installer)),
            ["disposition"] = "mandatory", ["assurances"] = new[] { "已扫描" }, ["manual_url"] = "https://updates.example/manual",
        });
        // DER-encoded ECDSA over SHA-256 of the exact manifest bytes. The feed carries those same
        // bytes base64-encoded, so the signature covers precisely what is served.
        var signature = (key ?? signer).SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        served[Feed] = JsonSerializer.SerializeToUtf8Bytes(new { manifest = Convert.ToBase64String(manifest), signature = Convert.ToBase64String(signature) });
        // The installer is always stored under Package, even when url points elsewhere, so a
        // refused host is the only thing that differs.
        served[Package] = Installer;
    }

    [Fact]
    public async Task ASignedNewerReleaseIsOfferedWithWhatWasChecked()
    {
        Publish();
        using var updater = Updater();
        var result = await updater.CheckWithUserApprovalAsync(CancellationToken.None);
        Assert.Equal(UpdateOutcome.Available, result.Outcome);
        var selection = result.Selection!;
        Assert.Equal(("2.0.0.1", Installer.Length), (selection.Package.Build, selection.Package.Length));
        Assert.Equal(UpdateDisposition.Mandatory, selection.Disposition);
        // The feed signature is listed among the checked claims, while the manifest's assurances
        // come back separately as unverified.
        Assert.Contains("feed 签名", selection.VerifiedClaims);
        Assert.Equal(["已扫描"], selection.UnverifiedAssurances);
        Assert.True(selection.ContinuationTrusted);
    }

    [Fact]
    public async Task FeedsThatCannotBeTrustedOfferNothing()
    {
        // Signed by another key.
        Publish(key: ECDsa.Create(ECCurve.NamedCurves.nistP256));
        // A foreign signature yields ValidationFailure with no selection, and record equality
        // compares both fields.
        using (var updater = Updater()) Assert.Equal(new UpdateCheckResult(UpdateOutcome.ValidationFailure, null), await updater.CheckWithUserApprovalAsync(CancellationToken.None));
        // Correctly signed, but the package lives on a host outside the list.
        Publish(url: "https://mirror.example/setup.exe");
        using (var updater = Updater()) Assert.Equal(UpdateOutcome.ValidationFailure, (await updater.CheckWithUserApprovalAsync(CancellationToken.None)).Outcome);
        // Not newer than the running build.
        Publish(build: "2.0.0.0");
        // A build equal to the running one reports Latest, not Available.
        using (var updater = Updater()) Assert.Equal(new UpdateCheckResult(UpdateOutcome.Latest, null), await updater.CheckWithUserApprovalAsync(CancellationToken.None));
        // A manifest that is a number instead of a base64 string is a protocol error, not a
        // validation failure.
        served[Feed] = "{\"manifest\":1}"u8.ToArray();
        using (var updater = Updater()) Assert.Equal(UpdateOutcome.Protocol, (await updater.CheckWithUserApprovalAsync(CancellationToken.None)).Outcome);
    }

    [Fact]
    public async Task TheShippedEmptyTrustLeavesUpdatesOff()
    {
        Publish();
        // Built with empty trust values and no running-build argument. It reports disabled,
        // returns Disabled from the check and throws on staging.
        using var shipped = new WindowsUpdater(new WindowsUpdateTrust("", "", "", ["updates.example"]), new WindowsUpdatePublisherVerifier(), new WindowsSetupInstaller(), null, new HttpClient(new Served(served, requested)));
        Assert.False(shipped.Enabled);
        Assert.Equal(new UpdateCheckResult(UpdateOutcome.Disabled, null), await shipped.CheckWithUserApprovalAsync(CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => shipped.StageApprovedUpdateAsync(new Progress<long>(), CancellationToken.None));
        // A key that is not P-256 does not count as configured either.
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        using (var updater = Updater(feedKey: Convert.ToBase64String(p384.ExportSubjectPublicKeyInfo()))) Assert.False(updater.Enabled);
        // No HTTP request was made anywhere in this test, including by the check on the disabled
        // updater.
        Assert.Empty(requested);
    }

    [Fact]
    public async Task APackageWhoseHashDiffersFromTheSignedOneIsNotStaged()
    {
        Publish(sha256: new string('0', 64));
        using var updater = Updater();
        // The check still offers the release with a mismatched hash. Staging, which fetches the
        // package, throws InvalidDataException.
        Assert.Equal(UpdateOutcome.Available, (await updater.CheckWithUserApprovalAsync(CancellationToken.None)).Outcome);
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.StageApprovedUpdateAsync(new Progress<long>(), CancellationToken.None));
        // No installer named after the claimed hash is left in the temp update folder.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "BYDvpn-update", new string('0', 64) + ".exe")));
    }

    sealed class Served(Dictionary<string, byte[]> served, List<string> requested) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Every request URL is logged before lookup, including those answered 404.
            requested.Add(request.RequestUri!.AbsoluteUri);
            return Task.FromResult(served.TryGetValue(request.RequestUri.AbsoluteUri, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
