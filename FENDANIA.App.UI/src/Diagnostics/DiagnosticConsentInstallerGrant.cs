namespace FENDANIA.App.UI.Diagnostics;

/// <summary>Vendor-signed, specific offer presented by the installer for this policy version.</summary>
public static class DiagnosticConsentInstallerGrant
{
    /// <summary>
    /// Keys read from the installer's hand-off; the locale is checked against CurrentCopyLocale.
    /// </summary>
    public const string PolicyVersionKey = "DiagnosticConsentInstallerPolicyVersion";
    public const string CopyVersionKey = "DiagnosticConsentInstallerCopyVersion";
    public const string LocaleKey = "DiagnosticConsentInstallerLocale";
    public const string GrantedKey = "DiagnosticConsentInstallerGranted";
    public const string CurrentCopyLocale = "en-US";
}
