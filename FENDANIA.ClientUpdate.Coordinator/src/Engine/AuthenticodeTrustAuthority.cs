/*
 * Decides whether a file is signed by the same publisher as the running coordinator. Create reads
 * the coordinator's own signer thumbprint once, and only if Windows validates the coordinator's
 * signature. IsTrusted then has Windows validate the file's signature and compares the file's
 * signer thumbprint with the stored one, ignoring case. Both steps rely on IsSignatureValid, which
 * calls WinVerifyTrust, and SignerThumbprint, which reads the signer certificate.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace FENDANIA.ClientUpdate.Coordinator;

/// <summary>
/// Trusts a file whose Authenticode signature Windows verifies (WinVerifyTrust) and whose signer
/// is the one that signed this coordinator. Without Windows, or when the coordinator itself is
/// unsigned, nothing is trusted.
/// </summary>
public sealed partial class AuthenticodeTrustAuthority
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    /// <summary>
    /// This is null when the process isn't on Windows, has no process path, fails validation or has
    /// an unreadable certificate, and then every IsTrusted call fails.
    /// </summary>
    private readonly string? _signerThumbprint;

    private AuthenticodeTrustAuthority(string? signerThumbprint) => _signerThumbprint = signerThumbprint;

    public static AuthenticodeTrustAuthority Create()
        => new(OperatingSystem.IsWindows() && Environment.ProcessPath is { } self && IsSignatureValid(self) ? SignerThumbprint(self) : null);

    public bool IsTrusted(string file, out string? reason)
    {
        // The checks run in order and the first that fails gives the reason. A file whose signer
        // can't be read gets a null thumbprint, so it ends up as "another publisher".
        reason = !OperatingSystem.IsWindows() ? "Authenticode signatures can only be verified on Windows."
            : _signerThumbprint is null ? "The coordinator isn't signed, so no signer is trusted."
            : !IsSignatureValid(file) ? "The Authenticode signature isn't valid."
            : !string.Equals(SignerThumbprint(file), _signerThumbprint, StringComparison.OrdinalIgnoreCase) ? "The file is signed by another publisher."
            : null;
        return reason is null;
    }

    /// <summary>
    /// Returns null instead of throwing when no signer certificate can be read from the file.
    /// </summary>
    private static string? SignerThumbprint(string file)
    {
        try
        {
#pragma warning disable SYSLIB0057 // the signer of an Authenticode-signed file
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
#pragma warning restore SYSLIB0057
            return certificate.Thumbprint;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    private static bool IsSignatureValid(string file)
    {
        // Both blocks are unmanaged and are freed in the finally. The path must stay allocated
        // until WinVerifyTrust returns, because the file info points at it.
        var path = Marshal.StringToHGlobalUni(file);
        var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            // The size fields are taken from the managed layouts, so the native call receives
            // structures of the expected size.
            Marshal.StructureToPtr(new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path }, fileInfo, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2, // no UI
                dwUnionChoice = 1, // a file
                pFile = fileInfo,
                dwProvFlags = 0x80, // check revocation of the chain, not the root
            };
            // Only a zero result counts as valid; any other return code is a failure.
            return WinVerifyTrust(-1, GenericVerifyV2, ref data) == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(path);
        }
    }

    /// <summary>
    /// The fields must stay in the order declared, because the native function reads them in
    /// sequential layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [LibraryImport("wintrust.dll")]
    private static partial int WinVerifyTrust(nint window, in Guid action, ref WinTrustData data);
}
