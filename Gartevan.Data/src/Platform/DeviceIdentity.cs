/*
 * Gives one device id per install: the first call reads it from the secure store, or makes and
 * stores a new one, and later calls return the cached value without waiting.
 */
using System.Text;
using Gartevan.Data.Local;

namespace Gartevan.Data.Platform;

/// <summary>A stable per-install device id, made once and kept in the secure store.</summary>
public sealed class DeviceIdentity(ISecureStore store)
{
    private const string Name = "device-id";
    private readonly SemaphoreSlim gate = new(1, 1);
    private string? id;

    public async Task<string> GetAsync(CancellationToken cancellationToken = default)
    {
        if (id is { } known) return known;
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Checked again under the gate because another caller may have loaded or made the id
            // while this one waited; without this check a second id could be written.
            if (id is not null) return id;
            var stored = await store.ReadAsync(Name, cancellationToken);
            if (stored is { Length: > 0 }) return id = Encoding.UTF8.GetString(stored);
            var made = Guid.NewGuid().ToString("N");
            await store.WriteAsync(Name, Encoding.UTF8.GetBytes(made), cancellationToken);
            return id = made;
        }
        finally { gate.Release(); }
    }
}
