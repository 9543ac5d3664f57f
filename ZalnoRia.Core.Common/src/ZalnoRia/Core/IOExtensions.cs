using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace ZalnoRia.Core;

public static class IOExtensions
{
    /// <summary>
    /// Windows attributes for cloud or offline placeholder files; reading them can trigger a
    /// download.
    /// </summary>
    private const int FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x400000;
    private const int FILE_ATTRIBUTE_OFFLINE = 0x1000;
    private const int FILE_ATTRIBUTE_RECALL_ON_OPEN = 0x40000;

    /// <summary>
    /// Both separators are accepted so paths in either style can be split.
    /// </summary>
    public static readonly char[] PathSeparators = { '\\', '/' };

    /// <summary>
    /// Returns a full path from the file path argument, or combined with the additional combinePath 
    /// argument value.
    /// </summary>
    /// <param name="filePath"> Path of file or directory to evaluate. </param>
    /// <param name="combinePath"> Additional path to combine with path extracted from filePath. </param>
    /// <returns></returns>
    public static string GetPath(this string filePath, string combinePath = "")
    {
        if (string.IsNullOrWhiteSpace(filePath))
            filePath = ".";

        filePath = !string.IsNullOrWhiteSpace(combinePath)
            ? Path.Combine(filePath, combinePath)
            : filePath;
        return Path.GetFullPath(filePath);
    }

    /// <summary>
    /// Gets the directory level of the path provided without the trailing slash.
    /// Will handle both / and \ slashes.
    /// This is a very simple string level piece that doesn't validate or QC the path in any way
    /// It simply finds the last path separator and returns the path prior to that.
    /// </summary>
    /// <param name="filePath">
    /// A path with file or path as string value.
    /// </param>
    /// <returns>Path as string.</returns>
    public static string GetDirectoryPath(this string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return filePath;

        // Trailing separators are trimmed first, so "c:\a\b\" gives "c:\a", the same as "c:\a\b".
        filePath = filePath.TrimEnd(PathSeparators);

        int at = filePath.LastIndexOfAny(PathSeparators);
        // A name with no separator has no folder part and gives null, not an empty string.
        if (at == -1)
            return null;

        return filePath.Substring(0, at);
    }

    /// <summary>
    /// Returns just the filename and extension of a full path with embedded path.
    /// Will also handle a plain path or file name as input - 
    /// return the path or filename unmodified (unless excludeExtension is set to true).
    /// </summary>
    /// <param name="filePath"> Path to extract the file name from. </param>
    /// <param name="excludeExtension">Whether to return filename without extension.</param>
    /// <returns></returns>
    public static string GetFileName(this string filePath, bool excludeExtension = false)
    {
        if (string.IsNullOrEmpty(filePath))
            return filePath;


        filePath = filePath.TrimEnd(PathSeparators);

        int at = filePath.LastIndexOfAny(PathSeparators);
        string file = (at != -1) ? filePath.Substring(at + 1) : filePath;

        // "a.tar.gz" becomes "a.tar"; a name with no dot is kept as is.
        if (excludeExtension)
            file = file.GetBeforeLastString(".") ?? file;

        return file;
    }

    /// <summary>
    /// Check whether a file is locked or not.
    /// </summary>
    /// <param name="filePath"> Path to the file. </param>
    /// <returns></returns>
    public static bool IsFileLocked(this string filePath)
    {
        try
        {
            // FileShare.None asks for exclusive access, so any other open handle causes an
            // IOException. A missing file also throws FileNotFoundException, which derives from
            // IOException, so it is reported as locked.
            using (Stream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                stream.Close();
        }
        catch (IOException)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Checks the filesize of a file and returns the value in long type.
    /// <para>Note: returns 0 if file is not found.</para>
    /// </summary>
    /// <param name="filePath">Path of the file to retrieve the file size from.</param>
    /// <returns></returns>
    public static long GetFileSize(this string filePath)
    {
        return filePath.FileExists(false, "File doesn't exist.")
            ? new FileInfo(filePath).Length
            : 0;
    }


    /// <summary>
    /// Gets the extension from the filename using the common . separator.
    /// </summary>
    /// <param name="filePath"></param>
    /// <param name="includePeriod">Include the . in the extension value.</param>
    /// <returns> Parsed extension from a file path. </returns>
    public static string GetExtension(this string filePath, bool includePeriod = true)
    {
        if (string.IsNullOrEmpty(filePath))
            return string.Empty;

        // Only a dot after the last folder separator counts, so "c:\v1.2\file" has no extension.
        int at = filePath.LastIndexOf('.');
        if (at > filePath.LastIndexOfAny(['\\', '/']))
        {
            if (!includePeriod) at++;
            return filePath.Substring(at);
        }

        return string.Empty;
    }

    /// <summary>
    /// Path.HasExtensions extensions that no-op against null/whitespace strings 
    /// </summary>
    /// <param name="path"></param>
    /// <returns>boolean</returns>
    public static bool HasExtension(this string path)
    {
        if (!string.IsNullOrEmpty(path))
            return Path.HasExtension(path);

        return false;
    }

    public static bool HasExtension(this string path, string ext)
    {
        if (!string.IsNullOrEmpty(path) && Path.HasExtension(path))
        {
            string testExt = Path.GetExtension(path);
            // Matching the extension uses EqualsX; ext must include the dot, as Path.GetExtension
            // returns it, e.g. ".txt".
            if (testExt == null)
                return false;

            return testExt.EqualsX(ext);
        }

        return false;
    }

    public static bool HasAnyExtension(this string path, List<string> extentions)
    {
        if (!string.IsNullOrEmpty(path) && Path.HasExtension(path))
        {
            return extentions.Any(ext => Path.GetExtension(path).EqualsX(ext));
        }

        return false;
    }

    /// <summary>
    /// Returns a file listing with relative paths.
    /// </summary>
    /// <param name="fullPath">The file to convert.</param>
    /// <param name="dirPath">The path on which to base the relative path</param>
    /// <returns>
    /// A relative path. If the relativeTo argument does not match the file() path, the method returns file.
    /// </returns>
    public static string GetRelativePath(this string fullPath, string dirPath)
    {
        if (string.IsNullOrEmpty(fullPath) || string.IsNullOrEmpty(dirPath))
            return fullPath;

        // StartsWithX is called with false; the extra character in the Substring skips the
        // separator after dirPath, so "c:\a\b.txt" against "c:\a" gives "b.txt".
        if (!fullPath.StartsWithX(dirPath, false))
            return fullPath;

        // If fullPath equals dirPath exactly, the start index is past the end and Substring
        // throws.
        return fullPath.Substring(dirPath.Length + 1);
    }

    /// <summary>
    /// Extension method for returning a display version of size that can be provided in the
    /// ToFileSize function.
    /// <remarks>
    /// Formats the numbers and rounds them down and returns a string like '117 Kb'.
    /// Image sizes vary widely ranging from &lt; 1K to 2-10 MBs. 
    /// </remarks>
    /// </summary>
    /// <param name="size">The len of the file.</param>
    /// <returns></returns>
    public static string ToFileSize(this int size) => ToFileSize(Convert.ToUInt64(size));

    /// <summary>
    /// Extension method for returning a display version of size that can be provided in the
    /// ToFileSize function.
    /// <remarks>
    /// Formats the numbers and rounds them down and returns a string like '117 Kb'.
    /// Image sizes vary widely ranging from &lt; 1K to 2-10 MBs. 
    /// </remarks>
    /// </summary>
    /// <param name="size">The len of the file.</param>
    /// <returns></returns>
    public static string ToFileSize(this long size) => ToFileSize(Convert.ToUInt64(size));

    /// <summary>
    /// Extension method for returning a display version of size that can be provided in the
    /// ToFileSize function.
    /// <remarks>
    /// Formats the numbers and rounds them down and returns a string like '117 Kb'.
    /// Image sizes vary widely ranging from &lt; 1K to 2-10 MBs. 
    /// </remarks>
    /// </summary>
    /// <param name="size">The len of the file.</param>
    /// <returns></returns>
    public static string ToFileSize(this ulong size)
    {
        // Each tier divides by a power of 1024, e.g. 1536 gives "1.50 KB" and 5,242,880 gives
        // "5.00 MB"; invariant culture keeps the dot as the decimal mark.
        if (size < 1024)                          return ((double)size).ToString("F0", CultureInfo.InvariantCulture) + " bytes";
        if (size < Math.Pow(1024, 2))             return ((double)size / 1024).ToString("F2", CultureInfo.InvariantCulture) + " KB";
        if (size < Math.Pow(1024, 3))             return (size / Math.Pow(1024, 2)).ToString("F2", CultureInfo.InvariantCulture) + " MB";
        if (size < Math.Pow(1024, 4))             return (size / Math.Pow(1024, 3)).ToString("F2", CultureInfo.InvariantCulture) + " GB";
        if (size < Math.Pow(1024, 5))             return (size / Math.Pow(1024, 4)).ToString("F2", CultureInfo.InvariantCulture) + " TB";
        // Anything from 1024^5 up to just under 1024^6 falls to the PB line below.
        if (size >= Math.Pow(1024, 6))            return (size / Math.Pow(1024, 6)).ToString("F2", CultureInfo.InvariantCulture) + " EB";
                                                  return (size / Math.Pow(1024, 5)).ToString("F2", CultureInfo.InvariantCulture) + " PB";
    }

    /// <summary>
    /// Applies a new path to only the file name portion of a fully qualified file. The file must be fully qualified with path information.
    /// </summary>
    /// <param name="filePath">path to change.</param>
    /// <param name="newPath">The new path instead of the original path. Do not embed a trailing slash when adding a new path.</param>
    /// <returns></returns>
    public static string ChangeFilePath(this string filePath, string newPath)
    {
        // Only a backslash is treated as a separator here, so forward-slash paths are not split.
        string filename = filePath.GetAfterLastString(@"\");
        return newPath + @"\" + filename;
    }

    /// <summary>
    /// Sets the extension for an existing filename with single new extension parameter.. Filename can be full qualified with path or a simple filename.
    /// <para>Automatically adds the .</para>
    /// </summary>
    /// <param name="filePath"> Path to file.</param>
    /// <param name="newExt"> New extension to be applied to the file. Can be specified with or without the . in the extension. </param>
    /// <returns></returns>
    public static string ChangeFileExtension(this string filePath, string newExt)
    {
        if (string.IsNullOrEmpty(filePath))
            return string.Empty;

        //set the new file extension....
        newExt = newExt.Trim().Trim('.');  // clean up leading and trailing .

        return Path.ChangeExtension(filePath, newExt);
    }

    /// <summary>
    /// Returns an updated path value if the file is an .exe file to return an ".exe" extension as the result value.
    /// </summary>
    /// <param name="filePath">Path to the file to resolve.</param>
    /// <returns></returns>
    public static string GetExecutable(this string filePath)
    {
        // A ".dll" path is swapped for the matching ".exe" only if that file exists; otherwise the
        // input comes back unchanged.
        if (filePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            var newPath = Path.ChangeExtension(filePath, ".exe");
            if (newPath.FileExists())
                filePath = newPath;
        }

        return filePath;
    }


    /// <summary>
    /// Appends a value to an existing file's name that includes the detected extension. Useful for appending content to a file
    /// while preserving the path and the extension. This isn't suitable for any path manipulation like URLs.
    /// </summary>
    /// <param name="filePath">Path to append the filename to.</param>
    /// <param name="partToAppendWithExt">The filename that's being added.</param>
    /// <returns></returns>
    public static string AppendFileName(this string filePath, string partToAppendWithExt)
    {
        // partToAppendWithExt must carry its own extension, since the original one is dropped:
        // "c:\a\x.txt" with "_1.log" gives "c:\a\x_1.log".
        return Path.GetDirectoryName(filePath) + @"\" + Path.GetFileNameWithoutExtension(filePath) + partToAppendWithExt;
    }


    /// <summary>
    /// Prefixes a value to an existing file name, inserting the prefix before the actual filename, but after the path.
    /// </summary>
    /// <param name="filePath">The path to prefix the name to.</param>
    /// <param name="partToPrefix">The name that's being added to the path.</param>
    /// <param name="extension">Extension to append. If omitted the extension is the one from the original file. Value can be with or without dot.</param>
    /// <returns></returns>
    public static string PrefixFileName(this string filePath, string partToPrefix, string extension)
    {
        var dir = Path.GetDirectoryName(filePath);
        if (string.IsNullOrEmpty(extension))
            extension = Path.GetExtension(filePath);
        else if (!extension.StartsWith("."))
            extension = "." + extension;
        // A non-empty extension without a leading dot gets one before it is joined to the name.
        return dir + @"\" + partToPrefix + Path.GetFileNameWithoutExtension(filePath) + extension;
    }

    /// <summary>
    /// Checks whether passed in file attributes file attributes, combined with 0x400000,  (FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS), 0x1000 (FILE_ATTRIBUTE_OFFLINE) and 0x40000 (FILE_ATTRIBUTE_RECALL_ON_OPEN)
    /// <para>To check any given file for Online only status use: </para>
    /// <para><see cref="System.IO.File.GetAttributes(string)"/>.<see cref="IsOffline(System.IO.FileAttributes)"/>()</para>
    /// </summary>
    /// <param name="fileAttributes">the fileAttributes of a file, e.g. IO.FileSystemInfo.Attributes.</param>
    /// <returns></returns>
    public static bool IsOffline(this int fileAttributes)
    {
        // True if any one of the three placeholder bits is set.
        return (fileAttributes & FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) != 0 ||
               (fileAttributes & FILE_ATTRIBUTE_RECALL_ON_OPEN) != 0 || 
               (fileAttributes & FILE_ATTRIBUTE_OFFLINE) != 0;
    }

    /// <summary>
    /// Checks whether passed in file attributes file attributes, combined with 0x400000,  (FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS), 0x1000 (FILE_ATTRIBUTE_OFFLINE) and 0x40000 (FILE_ATTRIBUTE_RECALL_ON_OPEN)
    /// <para>To check any given file for Online only status use: </para>
    /// <para><see cref="System.IO.File.GetAttributes(string)"/>.<see cref="IsOffline(System.IO.FileAttributes)"/>()</para>
    /// </summary>
    /// <param name="fileAttributes">the fileAttributes of a file, e.g. IO.FileSystemInfo.Attributes.</param>
    /// <returns></returns>
    public static bool IsOffline(this FileAttributes fileAttributes)
    {
        return IsOffline((int)fileAttributes);
    }


    #region FileSearch

    /// <summary>
    /// Recursive search that skips excluded, system and hidden folders, offline and zero-length
    /// files, and anything isValidFileFunc rejects. On cancellation it returns the files collected
    /// so far.
    /// </summary>
    public static List<string> SearchDirectory(
                                                    this string directory, 
                                                    string searchPattern, 
                                                    List<string> excludedList, 
                                                    Func<string, bool> isValidFileFunc,
                                                    CancellationToken ct)
    {
        if (excludedList.ContainsPatterns(directory))
            return new List<string>();

        var list = new List<string>();

        if (ct.IsCancellationRequested)
            return list;

        var dir = new DirectoryInfo(directory);

        // skip any system or hidden folders 
        if (!dir.Exists || (dir.Attributes & FileAttributes.System) != 0 || (dir.Attributes & FileAttributes.Hidden) != 0)
            return list;

        // Access errors in one folder are logged and the folder's subfolders are still searched.
        try
        {
            // Take a snapshot of the file system.
            var files = dir.GetFiles(searchPattern);

            // Add files - ignore zero length files that appear to be blocked by Windows
            foreach (var fi in files)
            {
                if (fi.Attributes.IsOffline())
                    continue;

                var len = fi.Length;
                // Zero-length files are treated as still being written or blocked and are left
                // out.
                if (len == 0)
                    continue; // skip zero length files

                if (excludedList.ContainsX(fi.FullName))
                    continue;

                var res = isValidFileFunc(fi.FullName);
                if (res)
                {
                    if (ct.IsCancellationRequested)
                        return list;

                    // Add the full filepath
                    list.Add(fi.FullName);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine(ex);
        }
        
        // Each subfolder is searched in its own recursive call, so its own file errors are caught
        // there and do not stop its siblings.
        try
        {
            foreach (var subDir in dir.GetDirectories().ToList().Where(x => (x.Attributes & FileAttributes.System) == 0 && (x.Attributes & FileAttributes.Hidden) == 0).ToList())
            {
                if (ct.IsCancellationRequested)
                    return list;

                if (!excludedList.ContainsPatterns(subDir.FullName))
                    list.AddRange(SearchDirectory(subDir.FullName, searchPattern, excludedList, isValidFileFunc, ct));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine(ex);
        }

        return list;
    }
    #endregion

    /// <summary>The name with each character that a file name can't hold replaced.</summary>
    public static string ReplaceIllegalFileNameChars(this string fileName, char replacement)
        => string.Concat(fileName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? replacement : c));

    /// <summary>The program of a command line, without its arguments or icon index.</summary>
    public static string? GetFilePath(this string? command) => command.GetFilePath(out _);

    /// <summary>
    /// Splits a command line as Windows stores it ("\"C:\App\uninst.exe\" /S", "C:\App\app.exe,0",
    /// "MsiExec.exe /X{…}") into the program and its arguments; with mustExist, null when the
    /// program isn't an existing file.
    /// </summary>
    public static string? GetFilePath(this string? command, out string? arguments, bool mustExist = false)
    {
        arguments = null;
        if (string.IsNullOrWhiteSpace(command))
            return null;

        var text = Environment.ExpandEnvironmentVariables(command.Trim());
        string path, rest;
        if (text[0] == '"')
        {
            var closing = text.IndexOf('"', 1);
            path = closing > 0 ? text[1..closing] : text.Trim('"');
            rest = closing > 0 ? text[(closing + 1)..] : string.Empty;
        }
        else
        {
            var exeEnd = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            var end = exeEnd >= 0 ? exeEnd + 4 : text.IndexOf(',') is var comma and >= 0 ? comma : text.Length;
            path = text[..end];
            rest = text[end..];
        }

        // An icon index (",0") is no argument.
        rest = System.Text.RegularExpressions.Regex.Replace(rest, @"^\s*,\s*-?\d+", string.Empty).Trim();
        arguments = rest.Length == 0 ? null : rest;
        path = path.Trim();
        return mustExist && !File.Exists(path) ? null : path;
    }
}
