/*
 * Tests installed-application discovery. They cover reading an MSIX manifest and mapping it to an
 * InstalledApp, choosing a product's executable among scanned folders, and building uninstall
 * commands. They also cover wildcard name blacklists, scanning folders for portable programs, and
 * loading the app-paths cache from JSON. Each test gets a fresh temporary root. Fake executables
 * come from BinaryPlatformDetectorTests.BuildPe, so the scans see a valid x64 PE header.
 */
using QuickInstaller.Tests.Core;
using ZalnoRia.Core.Common.InstallPackage;
using ZalnoRia.InstalledApps.Models;
using ZalnoRia.InstalledApps.Services;

namespace QuickInstaller.Tests.InstalledApps;

[TestClass]
public class InstalledAppsTests
{
    /// <summary>
    /// A random folder under the temp path, made before each test and deleted with its contents
    /// afterwards.
    /// </summary>
    private string _root = null!;

    [TestInitialize]
    public void CreateRoot() => Directory.CreateDirectory(_root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));

    [TestCleanup]
    public void DeleteRoot() => Directory.Delete(_root, true);

    [TestMethod]
    public void MsixManifest_GivesNamesLanguageEntryAndLogo()
    {
        File.WriteAllText(Path.Combine(_root, "AppxManifest.xml"), """
            <Package xmlns="http://schemas.microsoft.com/appx/manifest/foundation/windows10"
                     xmlns:uap="http://schemas.microsoft.com/appx/manifest/uap/windows10">
              <Properties>
                <DisplayName>Contoso Notes</DisplayName>
                <PublisherDisplayName>Contoso</PublisherDisplayName>
                <Logo>Assets\StoreLogo.png</Logo>
              </Properties>
              <Resources><Resource Language="de-DE" /><Resource uap:Scale="200" /></Resources>
              <Applications>
                <Application Id="Helper" Executable="helper.exe"><uap:VisualElements AppListEntry="none" /></Application>
                <Application Id="Notes" Executable="notes.exe"><uap:VisualElements Description="Take notes" /></Application>
              </Applications>
            </Package>
            """);
        // Only scale-qualified logo files exist, not StoreLogo.png itself, so resolving the logo
        // has to choose among these variants.
        var assets = Directory.CreateDirectory(Path.Combine(_root, "Assets")).FullName;
        foreach (var logo in new[] { "StoreLogo.scale-100.png", "StoreLogo.scale-200.png", "StoreLogo.scale-400_contrast-black.png" })
            File.WriteAllText(Path.Combine(assets, logo), "");

        var manifest = MsixPackageParser.TryReadManifest(_root);
        manifest.ShouldNotBeNull();
        // The first application has AppListEntry none, so the second one's executable becomes the
        // primary one.
        manifest.PrimaryExecutableRelativePath.ShouldBe("notes.exe");
        // 1031 is the LCID of de-DE, the first resource's language; the scale-only resource
        // carries no language.
        manifest.Language.ShouldBe(1031);
        // The manifest keeps the XML's backslash, so it is converted to the host's separator
        // first. The scale-200 file is expected over the 100 and contrast variants.
        MsixPackageParser.ResolveMsixLogoPath(_root, manifest.LogoRelativePath.Replace('\\', Path.DirectorySeparatorChar))
            .ShouldBe(Path.Combine(assets, "StoreLogo.scale-200.png"));

        // One string is an ms-resource reference, yet the mapped DisplayName still comes from the
        // manifest.
        var package = new MsixPackageInfo("Contoso.Notes_1.2.0.0_x64__abc", "Contoso.Notes_abc", "Contoso.Notes", "1.2.0.0", "X64",
            false, false, true, "@{Contoso.Notes?ms-resource://Title}", "", "", MsixOrigin.Sideloaded, _root);
        var app = MsixPackageParser.MapToInstalledApp(package, manifest);
        app.DisplayName.ShouldBe("Contoso Notes");
        app.Publisher.ShouldBe("Contoso");
        app.Comments.ShouldBe("Take notes");
        app.Platform.ShouldBe(PlatformType.x64);
        // The same package flagged as a framework maps to null.
        MsixPackageParser.MapToInstalledApp(package with { IsFramework = true }, manifest).ShouldBeNull();
        MsixPackageParser.TryReadManifest(Path.Combine(_root, "missing")).ShouldBeNull();
    }

    /// <summary>
    /// Builds an AppPath whose Files dictionary is keyed by full path, with every file sharing the
    /// folder and company.
    /// </summary>
    private static AppPath Folder(string folder, params (string File, string Product, string Version)[] files)
    {
        var path = new AppPath { AppFolder = folder };
        foreach (var (file, product, version) in files)
            path.Files[Path.Combine(folder, file)] = new AppPathFile
            {
                FileName = Path.Combine(folder, file), ProductName = product, CompanyName = "Contoso",
                FileFullVersion = Version.Parse(version), AppFolder = folder,
            };
        return path;
    }

    [TestMethod]
    public void ExecutableMatching_PicksTheProductsOwnExecutable()
    {
        var editorFolder = Path.Combine(_root, "Editor");
        // The Editor folder holds the product's exe and an updater from the same company; Old
        // holds an older editor.exe.
        AppPath[] paths =
        [
            Folder(editorFolder, ("editor.exe", "Contoso Editor", "2.1.0.0"), ("updater.exe", "Contoso Updater", "2.1.0.0")),
            Folder(Path.Combine(_root, "Old"), ("editor.exe", "Contoso Editor", "1.0.0.0")),
        ];

        var exact = AppPathCandidateSelector.Select(paths, "Editor", new Version(2, 1, 0, 0), "Contoso", "", fileExists: _ => true);
        exact!.Executable.ShouldBe(Path.Combine(editorFolder, "editor.exe"));
        exact.Confidence.ShouldBe(ExecutableAssociationConfidence.Trusted);

        // A version that no candidate has still yields the executable, but at VerifiedExecutable
        // with Differs.
        var otherVersion = AppPathCandidateSelector.Select(paths, "Editor", new Version(2, 5, 0, 0), "Contoso", "", fileExists: _ => true);
        otherVersion!.Confidence.ShouldBe(ExecutableAssociationConfidence.VerifiedExecutable);
        otherVersion.VersionAgreement.ShouldBe(AppPathVersionAgreement.Differs);

        AppPathCandidateSelector.Select(paths, "Editor Pro", null, "Contoso", "", fileExists: _ => true).ShouldBeNull(); // no exact name without an anchor
        // Passing editorFolder as an extra argument anchors the search, so a name with no exact
        // match still returns the editor.
        AppPathCandidateSelector.Select(paths, "Editor Pro", null, "Contoso", "", editorFolder, fileExists: _ => true)!
            .Executable.ShouldBe(Path.Combine(editorFolder, "editor.exe"));
        // When fileExists reports every file missing, no candidate remains.
        AppPathCandidateSelector.Select(paths, "Editor", null, "Contoso", "", fileExists: _ => false).ShouldBeNull();
    }

    [TestMethod]
    public void UninstallCommand_RemovesTheProductQuietly()
    {
        // WindowsInstaller set to 1, together with an MsiExec /I command, marks this entry as an
        // MSI product.
        var msi = new InstalledApp { DisplayName = "Contoso Editor", UninstallString = "MsiExec.exe /I{6F1A3C9E-0000-4000-8000-000000000001}", WindowsInstaller = 1 };

        // For uninstall, /I becomes /X. Asking for quiet adds /qn /norestart and reports silent as
        // true; without it only /X is given and silent is false.
        msi.GetUninstallExecInfo(UninstallMode.Uninstall, true, null, false, out var arguments, out var silent).ShouldBe("MsiExec.exe");
        arguments.ShouldBe("/X{6F1A3C9E-0000-4000-8000-000000000001} /qn /norestart");
        silent.ShouldBeTrue();
        msi.GetUninstallExecInfo(UninstallMode.Uninstall, false, null, false, out arguments, out silent);
        arguments.ShouldBe("/X{6F1A3C9E-0000-4000-8000-000000000001}");
        silent.ShouldBeFalse();

        var exe = new InstalledApp
        {
            DisplayName = "Tool", UninstallString = "\"C:\\Program Files\\Tool\\uninst.exe\" /remove",
            QuietUninstallString = "\"C:\\Program Files\\Tool\\uninst.exe\" /remove /silent",
        };
        // The quoted path is split off as the returned executable, and with quiet requested the
        // arguments come from QuietUninstallString.
        exe.GetUninstallExecInfo(UninstallMode.Uninstall, true, null, false, out arguments, out silent).ShouldBe("C:\\Program Files\\Tool\\uninst.exe");
        arguments.ShouldBe("/remove /silent");
        // With a switch passed, the arguments come from UninstallString rather than the quiet
        // string, with /S added.
        exe.GetUninstallExecInfo(UninstallMode.Uninstall, true, "/S", false, out arguments, out _);
        arguments.ShouldBe("/remove /S"); // the catalog's switch is added to the registered ones
        // Modify on an entry with no modify command returns an empty executable.
        exe.GetUninstallExecInfo(UninstallMode.Modify, false, null, false, out _, out _).ShouldBe(string.Empty);
    }

    [TestMethod]
    public void Blacklist_MatchesExactNamesPrefixesAndSuffixes()
    {
        // A trailing * matches a prefix, a leading * matches a suffix, and an entry with no *
        // matches only the whole name.
        string[] blacklist = ["Microsoft Visual C++*", "*Language Pack", "Java Auto Updater"];
        // The name's case differs from the pattern, so matching ignores case.
        AppNameBlacklist.IsBlacklisted("microsoft visual c++ 2015 Redistributable (x64)", blacklist).ShouldBeTrue();
        AppNameBlacklist.IsBlacklisted("Office Language Pack", blacklist).ShouldBeTrue();
        AppNameBlacklist.IsBlacklisted("Java Auto Updater", blacklist).ShouldBeTrue();
        AppNameBlacklist.IsBlacklisted("Java Auto Updater 2", blacklist).ShouldBeFalse();
        // An empty name isn't blacklisted, even by a lone *.
        AppNameBlacklist.IsBlacklisted("", ["*"]).ShouldBeFalse();
    }

    [TestMethod]
    public void PortableScan_ListsTheFoldersProgramsButNotSetups()
    {
        var tool = Directory.CreateDirectory(Path.Combine(_root, "Tool")).FullName;
        File.WriteAllBytes(Path.Combine(tool, "tool.exe"), BinaryPlatformDetectorTests.BuildPe(0x8664, true, null));
        // Both exe files are valid PE images, so tool-setup.exe is left out on its name, not its
        // content.
        File.WriteAllBytes(Path.Combine(tool, "tool-setup.exe"), BinaryPlatformDetectorTests.BuildPe(0x8664, true, null));
        File.WriteAllText(Path.Combine(tool, "readme.txt"), "");
        var repository = new PortableAppsRepository(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);

        var apps = repository.GetPortableAppsFromFolder(_root);

        apps.Select(app => app.InstallExecutable).ShouldBe([Path.Combine(tool, "tool.exe")]);
        // x64 comes from the 0x8664 machine that BuildPe writes.
        apps[0].Platform.ShouldBe(PlatformType.x64);
        // The pattern tool* removes the only found app from the next scan.
        repository.BlackListAppNames = ["tool*"];
        repository.GetPortableAppsFromFolder(_root).ShouldBeEmpty();
    }

    [TestMethod]
    public void PortableScan_LeavesOutTheUsersExcludedFolders()
    {
        foreach (var name in new[] { "Keep", "Skip" })
        {
            var folder = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
            File.WriteAllBytes(Path.Combine(folder, name.ToLowerInvariant() + ".exe"), BinaryPlatformDetectorTests.BuildPe(0x8664, true, null));
        }
        // ExcludedList holds full folder paths, and the exe in Skip is left out of the result.
        var repository = new PortableAppsRepository(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance)
        {
            ExcludedList = [Path.Combine(_root, "Skip")]
        };

        repository.GetPortableAppsFromFolder(_root).Select(app => app.InstallExecutable).ShouldBe([Path.Combine(_root, "Keep", "keep.exe")]);
    }

    [TestMethod]
    public void AppPathsCache_GivesBackEachFoldersFiles()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "Tool")).FullName;
        var exe = Path.Combine(folder, "tool.exe");
        File.WriteAllBytes(exe, BinaryPlatformDetectorTests.BuildPe(0x8664, true, null));
        // CacheFileName points into the test root, so the service reads the file written just
        // below.
        var service = new AppPathsService(Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance) { CacheFileName = Path.Combine(_root, "AppPaths.json") };
        // As the service writes its cache after a refresh.
        File.WriteAllText(service.CacheFileName, System.Text.Json.JsonSerializer.Serialize(new AppPathCollection
        {
            new AppPath(new AppPathFile(folder, Path.Combine(_root, "Tool.lnk"), exe, "", folder, AppPathSource.DesktopLink))
        }));

        // GetCache returns true once the cache file loads.
        service.GetCache().ShouldBeTrue();

        // Only the shortcut's target exe is in Files, keyed by its path.
        service.AppPathsList.Single().Files.Keys.ShouldBe([exe]);
        // The upper-cased key finds the same entry, so the Files dictionary compares keys without
        // case.
        service.AppPathsList[0].Files[exe.ToUpperInvariant()].AppPathSource.ShouldBe(AppPathSource.DesktopLink);
    }
}
