/*
 * Tests for directory matching and archive extraction, each run under a fresh temporary root.
 * CreateRoot makes a random folder under the temp path before every test, and DeleteRoot removes
 * it with its contents afterwards, so Folder paths never collide between tests. The extraction
 * test first copies a 7za executable to the path the repository reports. It then checks that what
 * sits beneath the folder holding the archive's exe lands directly in the destination.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging.Abstractions;
using ZalnoRia.Core.Compression;

namespace QuickInstaller.Tests.Compression;

[TestClass]
public class SevenZipRepositoryTests
{
    /// <summary>
    /// Set by CreateRoot before every test; the null-forgiving default is there only for nullable
    /// analysis.
    /// </summary>
    private string _root = null!;

    [TestInitialize]
    public void CreateRoot() => Directory.CreateDirectory(_root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));

    [TestCleanup]
    public void DeleteRoot() => Directory.Delete(_root, true);

    /// <summary>
    /// Creates the nested folder if it is missing and returns its full path. Calling it again for
    /// an existing folder yields the same path, which the second Folder("zip") call below relies
    /// on.
    /// </summary>
    private string Folder(params string[] parts) => Directory.CreateDirectory(Path.Combine([_root, .. parts])).FullName;

    [TestMethod]
    public void FindBestMatch_PicksTheSourceLevelWhoseSubfoldersMatchTheTarget()
    {
        var source = Folder("zip", "App");
        Folder("zip", "App", "bin");
        Folder("zip", "App", "Data");
        var target = Folder("install", "App");
        Folder("install", "App", "BIN");
        Folder("install", "App", "data");

        // The subfolder names differ only in case (bin/BIN, Data/data), yet the source still
        // matches, so the comparison ignores case.
        DirectoryMatcher.FindBestMatch(source, target).ShouldBe(source);
        DirectoryMatcher.FindBestMatch(Folder("zip"), target).ShouldBe(Folder("zip")); // {App} matches the target's parent
        DirectoryMatcher.FindBestMatch(source, Folder("empty")).ShouldBe(source); // nothing to compare against
        // A missing source folder throws rather than falling back to the source path.
        Should.Throw<DirectoryNotFoundException>(() => DirectoryMatcher.FindBestMatch(Path.Combine(_root, "none"), target));
    }

    [TestMethod]
    public void ArchiveIsExtractedWithSevenZip_FromItsFolderHoldingTheExe()
    {
        var repository = new SevenZipRepository(NullLogger.Instance, Folder("temp"));
        // 7za.exe is Windows-only: the 7zip-bin package's 7za for this machine goes where the repository looks.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "7z", "7za"), repository.CmdUtilityPath, true);
        // The copied file may lack the execute bit, so it is set for the owner before the
        // repository runs it.
        File.SetUnixFileMode(repository.CmdUtilityPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var archive = Path.Combine(_root, "app.zip");
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("App/app.exe").Open()))
                    writer.Write("binary");
                using (var writer = new StreamWriter(zip.CreateEntry("App/readme.txt").Open()))
                    writer.Write("text");
            }
            var destination = Folder("dest");

            // The entries sit under App/, yet the expected files appear straight in the
            // destination, so the App level is stripped on the way out.
            repository.ExtractToDirectory(archive, "*", destination);

            File.ReadAllText(Path.Combine(destination, "app.exe")).ShouldBe("binary");
            File.ReadAllText(Path.Combine(destination, "readme.txt")).ShouldBe("text");
            // Exactly two entries means no App subfolder or other file was created.
            Directory.GetFileSystemEntries(destination).Length.ShouldBe(2);

            // An archive whose exe sits at its top level is taken from the top.
            var flat = Path.Combine(_root, "flat.zip");
            using (var zip = ZipFile.Open(flat, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("tool.exe").Open()))
                writer.Write("tool");
            repository.ExtractToDirectory(flat, "*", Folder("flat"));
            File.ReadAllText(Path.Combine(_root, "flat", "tool.exe")).ShouldBe("tool");

            var rar = Path.Combine(_root, "app.rar");
            File.WriteAllText(rar, "not an archive");
            // A file with an archive extension but text content must surface as an exception
            // rather than as an empty extraction.
            Should.Throw<Exception>(() => repository.ExtractToDirectory(rar, "*", destination));
        }
        finally
        {
            // The finally removes the copied executable even when an assertion above fails.
            File.Delete(repository.CmdUtilityPath);
        }
    }
}
