/*
 * Key names for sharing choices passed from the installer: whether they were presented, plus the
 * analytics consent policy version, copy version, locale, grant and presented flag, with the
 * expected copy locale.
 */
namespace FENDANIA.App.UI.Diagnostics;

public static class InstallerSharingChoiceHandoff
{
    public const string PresentedKey = "InstallerSharingChoicesPresented";
    public const string AnalyticsPolicyVersionKey = "AnalyticsConsentInstallerPolicyVersion";
    public const string AnalyticsCopyVersionKey = "AnalyticsConsentInstallerCopyVersion";
    public const string AnalyticsLocaleKey = "AnalyticsConsentInstallerLocale";
    public const string AnalyticsGrantedKey = "AnalyticsConsentInstallerGranted";
    public const string AnalyticsPresentedKey = "AnalyticsConsentInstallerPresented";
    public const string CurrentCopyLocale = "en-US";
}
