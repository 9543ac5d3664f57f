/*
 * The tests check that the package record keeps the values it is built with, and that the
 * provider's enumeration never throws into the caller, whether the OS version check skips WinRT,
 * the WinRT enumeration fails and yields an empty result, or it returns packages.
 */
using ZalnoRia.Core.Common.InstallPackage;
using ZalnoRia.InstalledApps.Services;
using Shouldly;

namespace Tests.Desktop.Services;

[TestClass]
public class MsixPackageManagerProviderTests
{
    [TestMethod]
    public void MsixPackageInfo_HoldsProvidedValues()
    {
        // The record is built directly from sample values, so no WinRT call runs;
        // RegistrationScope is passed explicitly rather than left at its Unknown default.
        MsixPackageInfo info = new(
            FullName: "Microsoft.WindowsCalculator_10.0.0.0_x64__8wekyb3d8bbwe",
            FamilyName: "Microsoft.WindowsCalculator_8wekyb3d8bbwe",
            Name: "Microsoft.WindowsCalculator",
            Version: "10.0.0.0",
            Architecture: "X64",
            IsFramework: false,
            IsResourcePackage: false,
            HasVisibleApp: true,
            DisplayName: "Calculator",
            Publisher: "CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US",
            Description: "Calculator app",
            Origin: MsixOrigin.MicrosoftStore,
            InstallLocation: @"C:\Program Files\WindowsApps\Microsoft.WindowsCalculator_10.0.0.0_x64__8wekyb3d8bbwe",
            RegistrationScope: MsixRegistrationScope.AllUsersProvisioned);

        info.HasVisibleApp.ShouldBeTrue();
        info.Origin.ShouldBe(MsixOrigin.MicrosoftStore);
        info.RegistrationScope.ShouldBe(MsixRegistrationScope.AllUsersProvisioned);
    }

    [TestMethod]
    public void GetPackages_NeverThrows()
    {
        // On non-Windows / CI sandboxes the WinRT call may be unavailable; the provider must
        // swallow (never propagate) so the resolver still emits the built-in Win32 catalog.
        MsixPackageManagerProvider provider = new();
        // ToList consumes the whole result, so an exception raised while iterating would also
        // surface inside the action.
        Action act = () => _ = provider.GetPackages().ToList();
        Should.NotThrow(act);
    }
}
