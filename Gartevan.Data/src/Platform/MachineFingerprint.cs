using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Gartevan.Data.Platform;

/// <summary>
/// Identifies this Windows machine to the service (device sign-in, a new device account, the one-trial-per-machine
/// rule), apart from the per-install <see cref="DeviceIdentity"/>. <see cref="Value"/> is a SHA-256 hex digest of the
/// identifiers read, so the identifiers themselves never leave the machine; the UI treats it as opaque.
/// </summary>
public sealed record MachineFingerprint(string Value)
{
    /// <summary>
    /// Reads the Windows installation id (HKLM\SOFTWARE\Microsoft\Cryptography MachineGuid) and the firmware's
    /// maker, product and board (HKLM\HARDWARE\DESCRIPTION\System\BIOS). Throws when the installation id cannot
    /// be read; on other systems the registry is not there and the read throws.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static MachineFingerprint ReadWindows()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var cryptography = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machineGuid = cryptography?.GetValue("MachineGuid") as string;
        if (string.IsNullOrWhiteSpace(machineGuid)) throw new InvalidOperationException("Windows machine id unavailable.");
        using var bios = machine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        var text = new StringBuilder("machine-guid=").Append(machineGuid.Trim().ToLowerInvariant());
        foreach (var name in new[] { "SystemManufacturer", "SystemProductName", "BaseBoardManufacturer", "BaseBoardProduct" })
            text.Append('\n').Append(name).Append('=').Append((bios?.GetValue(name) as string)?.Trim());
        return new MachineFingerprint(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()))));
    }

    public override string ToString() => Value;
}
