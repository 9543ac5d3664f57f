/*
 * Tests the order of evidence InstalledArchitectureClassifier uses: a known package architecture
 * first, then the executable's header, then architecture words in the name or uninstall arguments,
 * and last the 32-bit Program Files hint. Words that disagree give Unknown. It also tests finding
 * the one executable in a folder and resolving an icon-style path.
 */
using QuickInstaller.Tests.Core;
using ZalnoRia.Core.Windows;

namespace QuickInstaller.Tests.Windows;

[TestClass]
public class InstalledArchitectureClassifierTests
{
    [TestMethod]
    [DataRow("App (x64)", null, false, ObservedArchitecture.X64)]
    [DataRow("App", "/S --arch=arm64", false, ObservedArchitecture.Arm64)]
    [DataRow("App x64 and arm64", null, false, ObservedArchitecture.Unknown)] // words disagree
    [DataRow("App", null, true, ObservedArchitecture.X86)] // only the 32-bit location hint
    [DataRow("App x64", null, true, ObservedArchitecture.X64)] // a word beats the location hint
    public void WithoutExecutable_NameWordsThenLocationDecide(string name, string? uninstallArguments, bool x86Location, ObservedArchitecture expected)
        => InstalledArchitectureClassifier.Classify(new(null, null, name, uninstallArguments, PreferProgramFilesX86: x86Location)).ShouldBe(expected);

    [TestMethod]
    public void PackageArchitectureThenExecutableHeader_WinOverNameWords()
    {
        // A known package architecture wins even though the name says x64.
        InstalledArchitectureClassifier.Classify(new(ObservedArchitecture.Arm64, null, "App x64")).ShouldBe(ObservedArchitecture.Arm64);

        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        try
        {
            var exe = Path.Combine(folder, "app.exe");
            // The PE image comes from BinaryPlatformDetectorTests.BuildPe and is classified as
            // AnyCpu below, even though the name says x64.
            File.WriteAllBytes(exe, BinaryPlatformDetectorTests.BuildPe(0x014C, false, 0x1)); // .NET AnyCPU
            // An empty uninstaller beside the app; FindUniqueExecutable still returns app.exe, so
            // this file does not count as a second candidate.
            File.WriteAllText(Path.Combine(folder, "unins000.exe"), "");

            InstalledArchitectureClassifier.FindUniqueExecutable(folder).ShouldBe(exe);
            // The quotes and the trailing ",0" are removed, and the relative name is resolved
            // against the install folder.
            InstalledArchitectureClassifier.ResolveExecutablePath("\"app.exe\",0", folder).ShouldBe(exe);
            InstalledArchitectureClassifier.Classify(new(null, exe, "App x64")).ShouldBe(ObservedArchitecture.AnyCpu);
            // An executable that cannot be read gives Unknown rather than falling back to the x64
            // word in the name.
            InstalledArchitectureClassifier.Classify(new(null, Path.Combine(folder, "unins000.exe"), "App x64")).ShouldBe(ObservedArchitecture.Unknown);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
