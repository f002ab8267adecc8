/*
 * Bundles speedtest time, byte and packet limits, an expiry and the server list.
 */
using System;
using System.Collections.Generic;

namespace Gartevan.Domain.Entities;

public sealed record SpeedtestBatch(
    int DownloadSeconds,
    int UploadSeconds,
    long MaxBytes,
    int LossPackets,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<SpeedtestServer> Servers)
{
    /// <summary>
    /// A fixed string replaces the generated member dump, so printing shows no servers or tokens.
    /// </summary>
    public override string ToString() => "SpeedtestBatch(redacted)";
}
