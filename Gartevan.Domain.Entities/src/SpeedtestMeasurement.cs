namespace Gartevan.Domain.Entities;

/// <summary>
/// One completed speedtest result.
/// </summary>
public sealed record SpeedtestMeasurement(
    DateTimeOffset At,
    string ServerName,
    bool ThroughVpn,
    double DownloadMbps,
    double? UploadMbps,
    double LatencyMs,
    double JitterMs,
    double? LossPercent,
    long TransferredBytes,
    bool DownloadLowerBound,
    bool UploadLowerBound);
