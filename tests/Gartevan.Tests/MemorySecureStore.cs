/*
 * Keeps secure-store items as byte arrays in a concurrent dictionary, so tests can seed, inspect
 * and share stored bytes directly. Reading a missing name gives null, writes replace, and deleting
 * a missing name does nothing.
 */
using System.Collections.Concurrent;
using Gartevan.Data.Local;

namespace Gartevan.Tests;

/// <summary>An ISecureStore kept in memory, for tests of the code above the store.</summary>
public sealed class MemorySecureStore : ISecureStore
{
    public ConcurrentDictionary<string, byte[]> Items { get; } = new();

    public Task<byte[]?> ReadAsync(string name, CancellationToken cancellationToken = default) =>
        Task.FromResult(Items.TryGetValue(name, out var data) ? data : null);

    public Task WriteAsync(string name, byte[] data, CancellationToken cancellationToken = default)
    {
        Items[name] = data;
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string name, CancellationToken cancellationToken = default)
    {
        Items.TryRemove(name, out _);
        return Task.CompletedTask;
    }
}
