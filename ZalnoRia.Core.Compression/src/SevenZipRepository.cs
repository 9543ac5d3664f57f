using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.IO.Compression;

namespace ZalnoRia.Core.Compression;

/// <summary>
/// Executes the 7zip utility to extract files from a compressed archive.
/// </summary>
/// <remarks>
/// Reads 7zip's console output to determine if the extraction was successful.
/// </remarks>
public class SevenZipRepository
{
    private readonly string _applicationPath;
    private readonly ILogger _logger;
    private readonly string _tempExtractDirectory;

    /// <summary>
    /// Initializes a new instance of the <see cref="SevenZipRepository"/> class.
    /// </summary>
    /// <param name="logger">ILogger object for outputting log messages</param>
    /// <param name="tempExtractDirectory">Optional. A string containing the location of a temporary folder where the archive will be extracted.</param>
    public SevenZipRepository(ILogger logger, string tempExtractDirectory)
    {
        // The 7-Zip path is resolved relative to the assembly that called this constructor, so the
        // bundled 7z folder must sit beside that assembly.
        _applicationPath = Path.GetDirectoryName(
            Assembly.GetCallingAssembly().Location
        );

        _logger = logger;
        if (string.IsNullOrEmpty(tempExtractDirectory))
        {
            // The fallback folder is wiped and recreated here; a caller-supplied folder is used as
            // given and is not created.
            tempExtractDirectory = $"{Path.GetTempPath()}ExtractTemp";
            DeleteDirectory(tempExtractDirectory, true);
            Directory.CreateDirectory(tempExtractDirectory);
        }
        _tempExtractDirectory = tempExtractDirectory;
    }

    /// <summary>
    /// 7zip executable.
    /// </summary>
    public string CmdUtilityPath => _applicationPath + "\\7z\\7za.exe";

    /// <summary>
    /// Extracts an archive to a directory.
    /// </summary>
    /// <param name="zipFile">The path and file name of the archive file to extract.</param>
    /// <param name="extractFromPath">The path within the archive from which to extract (partial paths, and file wildcards are allowed).</param>
    /// <param name="extractToPath">The path to where the archive will be extracted.</param>
    /// <param name="unzipPassword">Optional. The password to use when opening the archive.</param>
    /// <param name="ct">Optional. Cancellation token</param>
    /// <exception cref="FileNotFoundException">Thrown when <see cref="zipFile"/> does not exist.</exception>
    /// <exception cref="DirectoryNotFoundException">Thrown when <see cref="extractToPath"/> does not exist.</exception>
    /// <exception cref="InvalidOperationException">Thrown when 7zip could not be started.</exception>
    /// <exception cref="IOException">No files extracted.</exception>
    /// <exception cref="OperationCanceledException">During the process, the cancellation token was raised.</exception>
    public void ExtractToDirectory(
        string zipFile,
        string extractFromPath,
        string extractToPath,
        string? unzipPassword = null,
        CancellationToken ct = default)
    {
        // The executable is checked before each call, so a missing 7za.exe fails early with a
        // clear path.
        if (!File.Exists(CmdUtilityPath))
            throw new FileNotFoundException($"Cannot find the 7zip executable: {CmdUtilityPath}", CmdUtilityPath);

        if (!File.Exists(zipFile))
            throw new FileNotFoundException($"Cannot find the file to extract: {zipFile}", zipFile);

        if (!Directory.Exists(extractToPath))
            throw new DirectoryNotFoundException($"Cannot find the directory to extract: {extractToPath}");

        // A null or empty path extracts the whole archive.
        bool isNamedPath = !string.IsNullOrEmpty(extractFromPath);
        bool isGlobAllExtractPath = extractFromPath == "*";

        string tempArchiveDir = _tempExtractDirectory;

        DeleteDirectory(_tempExtractDirectory, true);
        ct.ThrowIfCancellationRequested();

        Directory.CreateDirectory(tempArchiveDir);

        // File list
        string commandLine = $"x -aoa \"{zipFile}\" -o\"{tempArchiveDir}\"";
        // The logged command line and the real argument list are built side by side so the
        // password shows as *** in logs and only reaches the process.
        var arguments = new List<string> { "x", "-aoa", zipFile, $"-o{tempArchiveDir}" };

        if (!string.IsNullOrEmpty(unzipPassword))
        {
            commandLine += " -p***";
            arguments.Add($"-p{unzipPassword}");
        }

        // Extraction is limited to the named folder inside the archive; "*" means everything, so
        // no filter is added.
        if (!isGlobAllExtractPath && !string.IsNullOrEmpty(extractFromPath))
        {
            commandLine += $" \"{extractFromPath}\\*\"";
            arguments.Add($"{extractFromPath}\\*");
        }

        // Start the 7-zip process
        var info = new ProcessStartInfo(CmdUtilityPath)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
        };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);

        // Both streams are redirected so 7-Zip's file count and error text can be read after exit.
        info.RedirectStandardError = true;
        info.RedirectStandardOutput = true;

        _logger.LogDebug($"Executing 7zip with args: {commandLine}");
        using (var process = Process.Start(info))
        {
            if (process is null)
                throw new InvalidOperationException($"Could not start 7-Zip: {CmdUtilityPath} Args: {commandLine}");

            var stdErrTask = process.StandardError.ReadToEndAsync();
            var stdOutTask = process.StandardOutput.ReadToEndAsync();

            // Wait for 7-zip to finish. Poll every second so we can handle cancellation if requested
            if (ct != CancellationToken.None)
            {
                // Polling once a second lets a cancelled token stop the wait, though the 7-Zip
                // process is left running.
                while (!process.WaitForExit(1000))
                {
                    ct.ThrowIfCancellationRequested();
                }
            }
            else
            {
                process.WaitForExit();
                ct.ThrowIfCancellationRequested();
            }

            // Handle the exit code. Can't get exceptions to bubble up from the Process class
            if (!HandleExitCode(process.ExitCode))
            {
                // Streams are read while 7-Zip runs, so a full pipe buffer cannot block it.
                string errOut = stdErrTask.Result
                    .Replace("ERROR:", string.Empty)
                    .Trim();

                if (!string.IsNullOrWhiteSpace(errOut))
                {
                    _logger.LogError($"Error extracting file: Exit Code={process.ExitCode} Args: {commandLine}");
                    throw new Exception(errOut);
                }
                // A non-zero exit with no error text is only logged, and the move step still runs.
                _logger.LogWarning($"Error extracting file: Exit Code={process.ExitCode} Args: {commandLine}\nError output:\n{errOut}");
            }
            else
            {
                // Determine if 7 zip actually said it extracted some files. Files: X will be the var
                // 0 files might mean there were no files archived, OR 7zip wasn't able to read this archive
                var stdOutLines = stdOutTask.Result.Split('\n', StringSplitOptions.TrimEntries);
                _logger.LogDebug(string.Join('\n', stdOutLines));
                string? stdOutFileCountLine = stdOutLines.FirstOrDefault(x => x.StartsWith("Files:"));
                if (stdOutFileCountLine is not null)
                {
                    // 7-Zip reports a line like "Files: 12"; parse failure leaves 0, which
                    // triggers the fallback below.
                    _ = int.TryParse(stdOutFileCountLine.Substring(6).Trim(), out var extractedFiles);
                    if (extractedFiles == 0)
                    {
                        // Some zip files have issues, but we can still use .net to decompress them without the need for a password.
                        // Try to decompress using .net if the file is a zip file.
                        var info2 = new FileInfo(zipFile);
                        // For zip files the built-in ZipFile reader is used as a fallback; it has
                        // no password support, so this path only works for unencrypted archives.
                        if (info2.Extension.ToLower().Equals(".zip"))
                        {
                            using var archive = ZipFile.OpenRead(zipFile);
                            // The fallback extracts the whole archive, ignoring any folder filter
                            // applied to 7-Zip.
                            archive.ExtractToDirectory(tempArchiveDir);
                        }
                        else
                        {
                            throw new IOException($"No files extracted from zip file: {zipFile}");
                        }
                    }
                }
            }

            // Move extracted contents from ToDir to the installTo directory.
            if (!isNamedPath)
            {
                // We can't live-move data as we'll get an exception saying:
                // Cannot create a file when that file already exists: \\?\D:\EMUS\RetroBat\roms\X360\completely\Completely\Completely.exe.

                // Allow the 7za archive extraction process override the directory match attempt
                var source = tempArchiveDir;
                // A single top-level folder in the temp folder is stepped into, so the archive's
                // wrapper folder is not repeated at the destination.
                var dirInfo = new DirectoryInfo(source);
                // Get either 1 or 2 directories
                var di = dirInfo.GetFileSystemInfos();
                // There are two directories typically. What we want is the first directory, which is the source
                if (di.Length == 1 && dirInfo.GetDirectories().Length == 1)
                {
                    source = di[0].FullName;
                }

                // We want to match the structure of the source to the target
                extractToPath = DirectoryMatcher.FindBestMatch(extractToPath, source);
                // Files are moved one at a time rather than moving whole folders, since moving
                // onto existing folders raises "file already exists".
                MoveFolderContents(source, extractToPath);
            }
            else
            {
                string source = tempArchiveDir;
                if (isGlobAllExtractPath)
                {
                    // Navigate the folder structure to find the proper directory which will be our source
                    var dirInfo = new DirectoryInfo(tempArchiveDir);
                    // The default is empty, so the temp folder itself is the source.
                    extractFromPath = string.Empty;
                    // Validate there's some content we care about, i.e. an exe
                    if (dirInfo.GetFiles("*.exe").Length == 0)
                    {
                        // No content found, so look one level deeper.
                        foreach (var dir in dirInfo.GetDirectories())
                        {
                            // Only the first child folder holding an .exe is chosen; deeper levels
                            // are not searched.
                            if (dir.GetFiles("*.exe").Length > 0)
                            {
                                // Found content
                                extractFromPath = dir.Name;
                                break;
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(extractFromPath))
                {
                    source = Path.Combine(source, extractFromPath);
                }
                // We want to match the structure of the source to the target
                extractToPath = DirectoryMatcher.FindBestMatch(extractToPath, source);
                MoveFolderContents(source, extractToPath);
            }
        }
    }

    /// <summary>
    /// Deletes a folder tree recursively; with throwException false, failures are traced and
    /// reported as false instead.
    /// </summary>
    private static bool DeleteDirectory(string path, bool throwException = true)
    {
        var result = true;
        if (string.IsNullOrWhiteSpace(path))
        {
            if (throwException)
            { throw new ArgumentNullException(nameof(path)); }
            return false;
        }

        var dir = new DirectoryInfo(path);
        // If we have files, get rid of them
        try
        {
            // A missing folder returns false without throwing, even when throwException is true.
            if (!dir.Exists) return false;

            foreach (var file in dir.GetFiles())
            {
                try
                {
                    if (file.IsReadOnly)
                        file.Attributes = FileAttributes.Normal;
                    file.Delete();
                }
                catch (Exception e)
                {
                    result = false;
                    if (throwException) throw;

                    Trace.WriteLine(e);
                }
            }
        }
        catch (Exception e)
        {
            if (throwException) throw;
            Trace.WriteLine(e);
            return false;
        }

        // If we have directories, get rid of them
        try
        {
            foreach (var dirChild in dir.GetDirectories())
            {
                try
                {
                    // Once one child fails, short-circuiting means later children are no longer
                    // attempted.
                    result = result && DeleteDirectory(dirChild.FullName, throwException);
                }
                catch (Exception e)
                {
                    result = false;
                    if (throwException) throw;
                    Trace.WriteLine(e);
                }
            }
        }
        catch (Exception e)
        {
            result = false;
            if (throwException) throw;
            Trace.WriteLine(e);
        }

        // The attributes are reset so a read-only folder can still be deleted; this final delete
        // throws if anything is left, whatever throwException says.
        dir.Attributes = FileAttributes.Directory;
        dir.Delete();
        return result;
    }

    /// <summary>
    /// Only exit code 0 counts as success; 7-Zip warnings (code 1) are treated as failure.
    /// </summary>
    private static bool HandleExitCode(int exitCode)
    {
        return exitCode == 0;
    }

    /// <summary>
    /// Merges the source into dest, overwriting files with the same name and creating missing
    /// subfolders; the now-empty source folders are left in place.
    /// </summary>
    private void MoveFolderContents(string source, string dest)
    {
        var di = new DirectoryInfo(source);

        var files = di.GetFiles();
        foreach (var fi in files)
        {
            var destFilePath = Path.Combine(dest, fi.Name);

            // The existing file is deleted first, since MoveTo without overwrite throws when the
            // target exists.
            if (File.Exists(destFilePath))
                File.Delete(destFilePath);

            fi.MoveTo(destFilePath);
        }

        var dirs = di.GetDirectories();
        foreach (var sourceSubDi in dirs)
        {
            var destSubDiPath = Path.Combine(dest, sourceSubDi.Name);

            if (!Directory.Exists(destSubDiPath))
                Directory.CreateDirectory(destSubDiPath);

            MoveFolderContents(sourceSubDi.FullName, destSubDiPath);
        }
    }
}
