/*
 * Describes one speedtest endpoint: its URLs, token and optional UDP host, port and key.
 */
using System;

namespace Gartevan.Domain.Entities;

public sealed record SpeedtestServer(
    string Id,
    string Name,
    string Region,
    string CountryCode,
    Uri DownloadUrl,
    Uri UploadUrl,
    Uri PingUrl,
    string Token,
    string? UdpHost,
    int? UdpPort,
    string? UdpKey)
{
    /// <summary>
    /// A fixed string replaces the generated member dump, so the token and UDP key are not printed.
    /// </summary>
    public override string ToString() => "SpeedtestServer(redacted)";
}
