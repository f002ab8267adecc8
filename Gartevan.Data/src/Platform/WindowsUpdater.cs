using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Gartevan.Data.Platform;

public enum UpdateOutcome { Available, Latest, Disabled, Cancelled, NetworkFailure, Protocol, ValidationFailure }

public enum UpdateDisposition { Optional, Mandatory }

/// <summary>One installer as the signed feed describes it.</summary>
public sealed record UpdatePackage(string Version, string Build, DateTimeOffset PublishedAt, string ReleaseNotes, long Length, Uri Url, string Sha256);

/// <summary>
/// A release the user may install. VerifiedClaims are what this client checked; UnverifiedAssurances
/// are the publisher's own statements, shown as such.
/// </summary>
public sealed record UpdateSelection(UpdatePackage Package, IReadOnlyList<string> VerifiedClaims, IReadOnlyList<string> UnverifiedAssurances, UpdateDisposition Disposition, bool ContinuationTrusted, Uri? ManualUri);

public sealed record UpdateCheckResult(UpdateOutcome Outcome, UpdateSelection? Selection);

/// <summary>Pauses whatever must not run while the installer replaces the app (VPN, account).</summary>
public interface IUpdateInstallationGate
{
    Task<IAsyncDisposable> AcquireAsync(CancellationToken ct);
}

/// <summary>The build of the running app and how builds compare (dotted numbers).</summary>
public static class WindowsBuild
{
    public static string Raw { get; } = Assembly.GetEntryAssembly() is { } entry
        ? entry.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? entry.GetName().Version?.ToString() ?? "0"
        : "0";

    /// <summary>True when the running build is this build or later; a build that cannot be read counts as not newer.</summary>
    public static bool IsSameOrNewer(string build) => !IsNewer(build, Raw);

    public static bool IsNewer(string build, string current) =>
        Parse(build) is { } candidate && Parse(current) is { } running && candidate > running;

    internal static Version? Parse(string build) =>
        Version.TryParse(build.Contains('.') ? build : build + ".0", out var version) ? version : null;
}

/// <summary>
/// Checks the signed feed when the user asks, downloads the approved package, and stages it only
/// after its length, SHA-256 and signer are verified and the installation gate is held.
/// </summary>
public sealed class WindowsUpdater : IDisposable
{
    private static readonly string SkipPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BYDvpn", "Windows", "update-skipped.json");
    private readonly WindowsUpdateTrust trust;
    private readonly WindowsUpdatePublisherVerifier publisher;
    private readonly WindowsSetupInstaller installer;
    private readonly IUpdateInstallationGate? gate;
    private readonly HttpClient http;
    private readonly bool ownsHttp;
    private readonly string currentBuild;
    private UpdateSelection? approved;
    private StagedUpdate? staged;

    public WindowsUpdater(WindowsUpdateTrust trust, WindowsUpdatePublisherVerifier publisher, WindowsSetupInstaller installer, IUpdateInstallationGate? gate = null, HttpClient? http = null, string? currentBuild = null)
    {
        this.trust = trust;
        this.publisher = publisher;
        this.installer = installer;
        this.gate = gate;
        ownsHttp = http is null;
        // Redirects are not followed, so nothing is fetched from a host outside the trusted list.
        this.http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };
        this.currentBuild = currentBuild ?? WindowsBuild.Raw;
    }

    /// <summary>False while any trust value is missing: then nothing is checked or installed.</summary>
    public bool Enabled => trust.Configured;

    public async Task<UpdateCheckResult> CheckWithUserApprovalAsync(CancellationToken ct)
    {
        approved = null;
        if (!Enabled) return new(UpdateOutcome.Disabled, null);
        byte[] body;
        try { body = await http.GetByteArrayAsync(trust.Feed, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return new(UpdateOutcome.Cancelled, null); }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException) { return new(UpdateOutcome.NetworkFailure, null); }
        byte[] manifest, signature;
        try
        {
            var envelope = JsonNode.Parse(body)!.AsObject();
            manifest = Convert.FromBase64String((string)envelope["manifest"]!);
            signature = Convert.FromBase64String((string)envelope["signature"]!);
        }
        catch (Exception error) when (error is JsonException or FormatException or InvalidOperationException or NullReferenceException)
        {
            return new(UpdateOutcome.Protocol, null);
        }
        // Nothing in the manifest is read before its signature is verified.
        if (!trust.VerifyFeed(manifest, signature)) return new(UpdateOutcome.ValidationFailure, null);
        UpdatePackage package;
        UpdateDisposition disposition;
        IReadOnlyList<string> assurances;
        Uri? manual;
        try
        {
            var fields = JsonNode.Parse(manifest)!.AsObject();
            package = new((string)fields["version"]!, (string)fields["build"]!, DateTimeOffset.Parse((string)fields["published_at"]!, System.Globalization.CultureInfo.InvariantCulture),
                (string?)fields["release_notes"] ?? "", (long)fields["length"]!, new Uri((string)fields["url"]!, UriKind.Absolute), ((string)fields["sha256"]!).ToLowerInvariant());
            disposition = (string?)fields["disposition"] switch { "mandatory" => UpdateDisposition.Mandatory, "optional" or null => UpdateDisposition.Optional, _ => throw new FormatException() };
            assurances = fields["assurances"]?.AsArray().Select(x => (string)x!).ToArray() ?? [];
            manual = fields["manual_url"] is { } link ? new Uri((string)link!, UriKind.Absolute) : null;
            if (package.Length <= 0 || package.Sha256.Length != 64 || !package.Sha256.All(Uri.IsHexDigit) || WindowsBuild.Parse(package.Build) is null) throw new FormatException();
        }
        catch (Exception error) when (error is JsonException or FormatException or InvalidOperationException or NullReferenceException or ArgumentException)
        {
            return new(UpdateOutcome.Protocol, null);
        }
        if (!trust.Allows(package.Url)) return new(UpdateOutcome.ValidationFailure, null);
        // A build that is not newer than this one, or one the user chose to skip, is never offered.
        if (!WindowsBuild.IsNewer(package.Build, currentBuild) || IsSkipped(package)) return new(UpdateOutcome.Latest, null);
        approved = new(package, ["feed 签名", "发布主机", "版本高于当前构建"], assurances, disposition, manual is not null && trust.Allows(manual), manual);
        return new(UpdateOutcome.Available, approved);
    }

    /// <summary>
    /// Downloads the approved package; a wrong length or hash, or a signer other than the approved
    /// publisher, throws and leaves nothing staged. A newer package is returned with the
    /// installation gate held.
    /// </summary>
    public async Task<StagedUpdate> StageApprovedUpdateAsync(IProgress<long> progress, CancellationToken ct)
    {
        var package = (approved ?? throw new InvalidOperationException("No update was approved.")).Package;
        ReleaseStaged();
        var directory = Path.Combine(Path.GetTempPath(), "BYDvpn-update");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, package.Sha256 + ".exe");
        var partial = path + ".partial";
        try
        {
            using (var response = await http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var target = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                long total = 0;
                for (int read; (read = await source.ReadAsync(buffer, ct)) > 0;)
                {
                    total += read;
                    if (total > package.Length) throw new InvalidDataException("The update package is longer than its signed length.");
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    progress.Report(total);
                }
            }
            File.Move(partial, path, true);
        }
        finally { File.Delete(partial); }
        // The package stays open without write sharing from the hash check until the installer
        // starts, so what runs is what was checked.
        var locked = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(locked, ct));
            if (locked.Length != package.Length || hash != package.Sha256) throw new InvalidDataException("The update package does not match its signed hash.");
            publisher.Verify(path, trust.PublisherSpkiSha256);
            IAsyncDisposable? lease = null;
            if (WindowsBuild.IsNewer(package.Build, currentBuild))
                lease = await (gate ?? throw new InvalidOperationException("No installation gate was given.")).AcquireAsync(ct);
            return staged = new StagedUpdate(package, path, locked, installer, lease);
        }
        catch
        {
            await locked.DisposeAsync();
            File.Delete(path);
            throw;
        }
    }

    /// <summary>Records a release the user will not be offered again.</summary>
    public void SkipVersion(string version, string build)
    {
        ReleaseStaged();
        Directory.CreateDirectory(Path.GetDirectoryName(SkipPath)!);
        File.WriteAllText(SkipPath, new JsonObject { ["version"] = version, ["build"] = build }.ToJsonString());
    }

    private static bool IsSkipped(UpdatePackage package)
    {
        try
        {
            var skipped = JsonNode.Parse(File.ReadAllText(SkipPath))!.AsObject();
            return (string?)skipped["version"] == package.Version && (string?)skipped["build"] == package.Build;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or NullReferenceException) { return false; }
    }

    private void ReleaseStaged()
    {
        staged?.Release();
        staged = null;
    }

    public void Dispose()
    {
        // A staged update that was not installed gives the gate back.
        ReleaseStaged();
        if (ownsHttp) http.Dispose();
    }
}

/// <summary>A verified installer, ready to run while the installation gate is held.</summary>
public sealed class StagedUpdate
{
    private readonly string path;
    private readonly FileStream locked;
    private readonly WindowsSetupInstaller installer;
    private IAsyncDisposable? lease;

    internal StagedUpdate(UpdatePackage package, string path, FileStream locked, WindowsSetupInstaller installer, IAsyncDisposable? lease)
    {
        Package = package;
        this.path = path;
        this.locked = locked;
        this.installer = installer;
        this.lease = lease;
    }

    public UpdatePackage Package { get; }

    /// <summary>Starts the installer and, when asked, ends this process so the installer can replace it.</summary>
    public void InstallAndRestart(bool exitCurrentProcess)
    {
        if (lease is null) throw new InvalidOperationException("The installation gate is not held.");
        try { installer.Start(path); }
        catch
        {
            Release();
            throw;
        }
        if (exitCurrentProcess) Environment.Exit(0);
    }

    internal void Release()
    {
        locked.Dispose();
        if (lease is { } held) _ = held.DisposeAsync().AsTask();
        lease = null;
    }
}
