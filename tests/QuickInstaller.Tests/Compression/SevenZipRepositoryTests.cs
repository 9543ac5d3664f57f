using System.IO.Compression;
using Microsoft.Extensions.Logging.Abstractions;
using ZalnoRia.Core.Compression;

namespace QuickInstaller.Tests.Compression;

[TestClass]
public class SevenZipRepositoryTests
{
    private string _root = null!;

    [TestInitialize]
    public void CreateRoot() => Directory.CreateDirectory(_root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));

    [TestCleanup]
    public void DeleteRoot() => Directory.Delete(_root, true);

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

        DirectoryMatcher.FindBestMatch(source, target).ShouldBe(source);
        DirectoryMatcher.FindBestMatch(Folder("zip"), target).ShouldBe(Folder("zip")); // {App} matches the target's parent
        DirectoryMatcher.FindBestMatch(source, Folder("empty")).ShouldBe(source); // nothing to compare against
        Should.Throw<DirectoryNotFoundException>(() => DirectoryMatcher.FindBestMatch(Path.Combine(_root, "none"), target));
    }

    [TestMethod]
    public void ZipThatSevenZipReadsNoFilesFrom_IsExtractedWithZipFile()
    {
        var repository = new SevenZipRepository(NullLogger.Instance, Folder("temp"));
        // 7za.exe is Windows-only: a script at the path the repository runs reports no files
        // extracted, as 7-Zip does for archives it can't read, which sends a .zip to ZipFile.
        File.WriteAllText(repository.CmdUtilityPath, "#!/bin/sh\necho 'Files: 0'\n");
        File.SetUnixFileMode(repository.CmdUtilityPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var archive = Path.Combine(_root, "app.zip");
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("App/app.exe").Open()))
                    writer.Write("binary");
                zip.CreateEntry("App/readme.txt").Open().Dispose();
            }
            var destination = Folder("dest");

            repository.ExtractToDirectory(archive, "*", destination);

            File.ReadAllText(Path.Combine(destination, "app.exe")).ShouldBe("binary");
            File.Exists(Path.Combine(destination, "readme.txt")).ShouldBeTrue();

            var rar = Path.Combine(_root, "app.rar");
            File.WriteAllText(rar, "not a zip");
            Should.Throw<IOException>(() => repository.ExtractToDirectory(rar, "*", destination));
        }
        finally
        {
            File.Delete(repository.CmdUtilityPath);
        }
    }
}
