/*
 * Tests for the shared model rules: matching versions up to a chosen part, ordering and resolving
 * packages for a host's architectures, naming downloaded installers, and joining install switches.
 * Each test builds plain model objects and asserts the computed result.
 */
using FENDANIA.Models.Shared;
using ZalnoRia.Core.Common.IO;

namespace QuickInstaller.Tests.Models;

[TestClass]
public class SharedModelRulesTests
{
    [TestMethod]
    [DataRow(VersionSeparationType.None, null, "2.0", true)]
    [DataRow(VersionSeparationType.Major, "1.2", "1.9.9", true)]
    [DataRow(VersionSeparationType.Minor, "1.2.3", "1.2.9", true)]
    [DataRow(VersionSeparationType.Minor, "1.2", "1.3", false)]
    [DataRow(VersionSeparationType.Minor, "App 1.2", null, false)]
    [DataRow(VersionSeparationType.Revision, "1.2.3", "1.2.3.0", true)]
    [DataRow(VersionSeparationType.Revision, "1.2.3.1", "1.2.3.2", false)]
    public void VersionSeparation_ComparesUpToItsPart(VersionSeparationType separation, string? version, string? other, bool match)
        => separation.IsVersionTypeMatch(version, other).ShouldBe(match);

    /// <summary>
    /// Each package gets a fresh Guid, so packages with equal fields stay distinct in the ordering
    /// assertions.
    /// </summary>
    private static SWInstaller Package(InstallPlatformType platforms, string version = "1.0", short lcid = 1033, bool beta = false)
        => new() { PackageUid = Guid.NewGuid(), Platforms = platforms, AppDisplayVersion = version, DisplayLCID = lcid, IsBeta = beta };

    [TestMethod]
    public void ArchitecturePolicy_PrefersTheNativeExactLanguageStableNewestPackage()
    {
        // The host is native Arm64 and can also run x64 and x86 packages.
        var arm64Host = new PackageArchitecturePolicy(new ArchitectureCapabilities(CpuArch.Arm64, [CpuArch.Arm64, CpuArch.X64, CpuArch.X86]));
        var x64Only = Package(InstallPlatformType.x64);
        var arm64German = Package(InstallPlatformType.Arm64, lcid: 1031);
        var arm64 = Package(InstallPlatformType.Arm64, "1.0");
        var arm64Newer = Package(InstallPlatformType.Arm64, "1.1");
        var arm64Beta = Package(InstallPlatformType.Arm64, "2.0", beta: true);
        var anyCpu = Package(InstallPlatformType.AnyCpu);
        var arm32 = Package(InstallPlatformType.Arm32);

        // In the expected order, native Arm64 packages in the requested language 1033 come first,
        // newest stable before older, then the beta. The 1031 package follows, then AnyCpu, then
        // x64. The Arm32 package is left out because the host does not list that architecture.
        arm64Host.Order([x64Only, arm32, anyCpu, arm64German, arm64, arm64Beta, arm64Newer], [1033])
            .ShouldBe([arm64Newer, arm64, arm64Beta, arm64German, anyCpu, x64Only]);

        PackageArchitecturePolicy.GetPackageName(InstallPlatformType.x86_x64).ShouldBe("x64/x86");
        // For a package offering both x86 and x64, an existing x86 install resolves to X86.
        arm64Host.ResolveUpdate(InstallPlatformType.x86_x64, InstallPlatformType.x86).ShouldBe(CpuArch.X86);
        arm64Host.ResolveUpdate(InstallPlatformType.x64, InstallPlatformType.Unknown).ShouldBeNull(); // unknown install on Arm64: AnyCPU only
        // A policy cannot be built from AnyCpu, which names no architecture.
        Should.Throw<ArgumentOutOfRangeException>(() => new PackageArchitecturePolicy(InstallPlatformType.AnyCpu));
    }

    [TestMethod]
    public void The_download_file_name_takes_the_extension_of_the_installer_file_alone()
    {
        var package = Package(InstallPlatformType.x64, "2.1");
        package.AppName = "Tool";
        package.InstallerFile = "files/v2.1/Tool.msi";
        // The extension comes from the file name alone. The dot in the folder v2.1 must not count,
        // so an installer without an extension gets none.
        Path.GetFileName(package.GetDownloadFileName("downloads")).ShouldBe("Tool_2.1_x64.msi");
        package.InstallerFile = "files/v2.1/setup";
        Path.GetFileName(package.GetDownloadFileName("downloads")).ShouldBe("Tool_2.1_x64");
        // The same rule holds for a backslash path whose folder name holds a dot.
        ZalnoRia.Core.IOExtensions.GetExtension(@"c:\v1.2\setup").ShouldBe(string.Empty);
    }

    [TestMethod]
    public void InstallSwitch_CombinesScopeAndSilentSwitches()
    {
        var options = new InstallPackageOptions { SwitchLM = "/ALLUSERS", SwitchCU = "/CURRENTUSER", SilentSwitch = "/S", UpdateSilentSwitch = "/S /UPDATE" };

        // The scope switch comes first, then the silent switch. An update swaps in
        // UpdateSilentSwitch, and a non-silent call gives the scope switch alone.
        options.GetInstallSwitch(isSilent: true, isCurrentUser: false, isUpdate: false).ShouldBe("/ALLUSERS /S");
        options.GetInstallSwitch(isSilent: true, isCurrentUser: true, isUpdate: true).ShouldBe("/CURRENTUSER /S /UPDATE");
        options.GetInstallSwitch(isSilent: false, isCurrentUser: true, isUpdate: false).ShouldBe("/CURRENTUSER");
        // A bare "/" switch is dropped, so the result is empty.
        new InstallPackageOptions { SwitchLM = "/" }.GetInstallSwitch(false, false, false).ShouldBe(string.Empty);

        options.IsAttendedOnly = true; // the wire name of IsSilentDisabled
        // With the flag set, a silent request yields an empty string, scope switch included.
        options.GetInstallSwitch(true, false, false).ShouldBe(string.Empty);
    }
}
