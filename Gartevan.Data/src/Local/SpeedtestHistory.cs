using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Gartevan.Domain.Entities;

namespace Gartevan.Data.Local;

/// <summary>
/// Each account's finished speed tests, newest first, one plain JSON file per account in <c>directory</c>. The
/// file is named by a hash of the uid, so the uid itself is not a file name. A missing file reads as no records;
/// a file that cannot be read throws, and <see cref="ClearAsync"/> removes it all the same.
/// </summary>
public sealed class SpeedtestHistory(string directory)
{
    private readonly SemaphoreSlim gate = new(1, 1);

    public async Task<IReadOnlyList<SpeedtestMeasurement>> ReadAsync(string uid, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try { return await LoadAsync(uid, cancellationToken); }
        finally { gate.Release(); }
    }

    public async Task AddAsync(string uid, SpeedtestMeasurement measurement, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            List<SpeedtestMeasurement> records = [measurement, .. await LoadAsync(uid, cancellationToken)];
            await LocalFiles.WriteAtomicAsync(PathOf(uid), JsonSerializer.SerializeToUtf8Bytes(records, LocalFiles.Json), cancellationToken);
        }
        finally { gate.Release(); }
    }

    public async Task ClearAsync(string uid, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try { File.Delete(PathOf(uid)); }
        finally { gate.Release(); }
    }

    private async Task<List<SpeedtestMeasurement>> LoadAsync(string uid, CancellationToken cancellationToken)
    {
        var data = await LocalFiles.ReadOrNullAsync(PathOf(uid), cancellationToken);
        if (data is null) return [];
        var records = JsonSerializer.Deserialize<List<SpeedtestMeasurement>>(data, LocalFiles.Json);
        return records is not null && records.All(x => x is { ServerName: not null })
            ? records : throw new InvalidDataException("Speed test history is damaged.");
    }

    /// <summary>Records belong to a signed-in account: an empty uid is refused.</summary>
    private string PathOf(string uid) => string.IsNullOrEmpty(uid)
        ? throw new ArgumentException("No account.", nameof(uid))
        : Path.Combine(directory, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(uid))) + ".json");
}
