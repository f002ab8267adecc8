namespace Gartevan.Domain.Entities;

/// <summary>
/// Derives what a "node error" means from consecutive tunnel-liveness probes. Pure: the caller
/// owns one instance per VPN session and feeds it the outcome of each probe.
/// </summary>
public sealed class TunnelHealthState(int rejectedThreshold, int unreachableThreshold)
{
    private int rejected;
    private int unreachable;

    /// <summary>Forgets accumulated evidence. Call when the session restarts against a fresh config.</summary>
    public void Reset()
    {
        rejected = 0;
        unreachable = 0;
    }

    public TunnelHealthVerdict Observe(string probeClass, string nodeState)
    {
        switch (probeClass)
        {
            case "success":
                Reset();
                // A retired node is reported only after a successful probe, since the counters
                // were cleared first.
                return nodeState == "retired"
                    ? TunnelHealthVerdict.NodeRetired
                    : TunnelHealthVerdict.KeepConnected;
            case "rejected":
                // Only consecutive failures of one kind count: a rejection clears the unreachable
                // streak and vice versa.
                unreachable = 0;
                // A threshold of 1 or less fails on the first rejection; the counter keeps rising
                // past the threshold, so every further rejection repeats the verdict.
                return ++rejected >= rejectedThreshold
                    ? TunnelHealthVerdict.CredentialInvalid
                    : TunnelHealthVerdict.KeepConnected;
            // Handshake failures count toward the same streak as unreachable probes.
            case "handshake_failed":
            case "unreachable":
                rejected = 0;
                return ++unreachable >= unreachableThreshold
                    ? TunnelHealthVerdict.NodeUnreachable
                    : TunnelHealthVerdict.KeepConnected;
            default:
                // Unrecognised probe classes neither add nor clear evidence.
                return TunnelHealthVerdict.KeepConnected;
        }
    }
}
