namespace Gartevan.Domain.Entities;

/// <summary>
/// One pulse of the speedtest as it runs.
/// </summary>
public sealed record SpeedtestProgress(
    string Phase, double? Mbps, long Bytes, SpeedtestStage Stage = SpeedtestStage.Unknown, string? ServerName = null)
{
    /// <summary>
    /// Keeps three-part deconstruction working, leaving out Stage and ServerName.
    /// </summary>
    public void Deconstruct(out string phase, out double? mbps, out long bytes)
    {
        phase = Phase;
        mbps = Mbps;
        bytes = Bytes;
    }
}
