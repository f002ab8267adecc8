using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Gartevan.Data.Local;

/// <summary>
/// Per-user protected blobs, one file per name in <c>directory</c>, encrypted with DPAPI in the current
/// user's scope: another Windows account, or the same data copied to another machine, cannot read them.
/// A read fails with CryptographicException when DPAPI cannot unprotect the blob (for instance after the
/// user's credentials were reset) and with InvalidDataException when the file is not one of this store's.
/// Writes are atomic. DPAPI exists only on Windows; elsewhere a read or write of an existing blob throws.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSecureStore(string directory) : ISecureStore
{
    // A short header marks the store's own files, so a truncated or foreign file is told apart from a blob
    // DPAPI refuses.
    private static readonly byte[] Header = "GSS1"u8.ToArray();

    public async Task<byte[]?> ReadAsync(string name, CancellationToken cancellationToken = default)
    {
        var stored = await LocalFiles.ReadOrNullAsync(PathOf(name), cancellationToken);
        if (stored is null) return null;
        if (stored.Length <= Header.Length || !stored.AsSpan(0, Header.Length).SequenceEqual(Header))
            throw new InvalidDataException("Secure store file is damaged: " + name);
        return ProtectedData.Unprotect(stored[Header.Length..], null, DataProtectionScope.CurrentUser);
    }

    public Task WriteAsync(string name, byte[] data, CancellationToken cancellationToken = default)
    {
        var path = PathOf(name);
        var protectedData = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        return LocalFiles.WriteAtomicAsync(path, [.. Header, .. protectedData], cancellationToken);
    }

    public Task DeleteAsync(string name, CancellationToken cancellationToken = default)
    {
        File.Delete(PathOf(name));
        return Task.CompletedTask;
    }

    /// <summary>Names are plain file names (letters, digits, '-', '_', '.'); anything else is refused.</summary>
    private string PathOf(string name)
    {
        if (string.IsNullOrEmpty(name) || name[0] == '.' || name.Length > 100
            || !name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.'))
            throw new ArgumentException("Invalid secure store name.", nameof(name));
        return Path.Combine(directory, name + ".bin");
    }
}
