namespace Gartevan.Data.Platform;

// TEMPORARY stand-in until issue 3's MachineFingerprint lands; not committed.
public sealed record MachineFingerprint(string Value)
{
    public static MachineFingerprint ReadWindows() => throw new PlatformNotSupportedException();
}
