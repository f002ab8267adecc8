using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Gartevan.Data.Platform;

/// <summary>
/// Checks a downloaded installer's Authenticode signature with Windows (WinVerifyTrust) and that
/// its signer's public key is the approved publisher's (SHA-256 of the SubjectPublicKeyInfo).
/// </summary>
public sealed class WindowsUpdatePublisherVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public void Verify(string path, string publisherSpkiSha256)
    {
        // Other systems fail instead of skipping the check.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Installer signatures are checked by Windows.");
        var status = WinVerifyTrustFile(path);
        // Any nonzero status fails; it is shown as eight hex digits.
        if (status != 0) throw new InvalidDataException($"The installer signature is not valid (0x{status:X8}).");
#pragma warning disable SYSLIB0057
        // Reads the signature's signer certificate. The obsolete-API warning is silenced only
        // around this call.
        using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
        // The key is hashed, not the certificate, so a reissued certificate with the same key
        // still matches. The expected value must be lowercase hex with no separators.
        var signerSpkiSha256 = Convert.ToHexStringLower(SHA256.HashData(signer.PublicKey.ExportSubjectPublicKeyInfo()));
        if (signerSpkiSha256 != publisherSpkiSha256) throw new InvalidDataException("The installer is not signed by the approved publisher.");
    }

    private static int WinVerifyTrustFile(string path)
    {
        // The path string is copied to unmanaged memory and freed in finally, together with the
        // struct.
        var file = new WintrustFileInfo { Size = Marshal.SizeOf<WintrustFileInfo>(), Path = Marshal.StringToCoTaskMemUni(path) };
        var filePointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WintrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(file, filePointer, false);
            var data = new WintrustData
            {
                Size = Marshal.SizeOf<WintrustData>(),
                UiChoice = 2, // WTD_UI_NONE
                RevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
                UnionChoice = 1, // WTD_CHOICE_FILE
                File = filePointer,
                StateAction = 1, // WTD_STATEACTION_VERIFY
            };
            var action = GenericVerifyV2;
            // The verify result is returned. The close call that follows only releases state kept
            // in StateData, and its own result is ignored.
            var result = WinVerifyTrust(-1, ref action, ref data);
            data.StateAction = 2; // WTD_STATEACTION_CLOSE
            WinVerifyTrust(-1, ref action, ref data);
            return result;
        }
        finally
        {
            Marshal.FreeCoTaskMem(filePointer);
            Marshal.FreeCoTaskMem(file.Path);
        }
    }

    /// <summary>
    /// Field order and sizes must match the native WINTRUST_FILE_INFO, since Size is taken from
    /// this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustFileInfo
    {
        public int Size;
        public nint Path;
        public nint Handle;
        public nint KnownSubject;
    }

    /// <summary>
    /// Must match the native WINTRUST_DATA layout field for field; a wrong Size makes the call
    /// fail.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public int Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public nint File;
        public int StateAction;
        public nint StateData;
        public nint UrlReference;
        public int ProviderFlags;
        public int UiContext;
        public nint SignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref WintrustData data);
}
