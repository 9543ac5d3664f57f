using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using static ZalnoRia.Core.Common.IOFileExtensions;

namespace ZalnoRia.Core.Common;

public static class FileHelper
{
    /// <summary>
    /// Deletes the file if it exists on the disk.
    /// </summary>
    public static void FileDelete(this string filename)
    {
        if (string.IsNullOrWhiteSpace(filename))
            return; //just return

        var fi = new FileInfo(filename);
        if (!fi.Exists)
            return; //nothing to do

        //file is still Read Only
        if (fi.IsReadOnly)
            fi.Attributes = FileAttributes.Normal;

        fi.Delete();
    }

    /// <summary>
    /// Deletes the file if it exists on the disk with wrapped in try catch block.
    /// This function, when used to delete multiple files will pause after each delete attempt after the second.
    /// </summary>
    /// <param name="filename">The full path and filename of file to delete.</param>
    /// <returns>TRUE or FALSE. If file doesn't exist, it will also return a TRUE.</returns>
    public static bool FileSafeDelete(this string filename)
    {
        try
        {
            // A blank name or a missing file counts as success, so callers can treat true as "the
            // file is gone".
            if (string.IsNullOrWhiteSpace(filename))
                return true; //just return

            var fi = new FileInfo(filename);
            if (!fi.Exists)
                return true; //nothing to do

            //file is still Read Only
            if (fi.IsReadOnly)
                fi.Attributes = FileAttributes.Normal;

            // This check runs after the attribute reset above, so it is false only when clearing
            // the read-only flag did not take effect.
            if (!fi.IsReadOnly)
            {
                try
                {
                    fi.Delete();
                }
                catch (Exception)
                {
                    // One retry after half a second covers a file briefly held open by another
                    // process. A second failure goes to the outer catch and returns false.
                    Thread.Sleep(500); //wait and try again
                    fi.Delete();
                }
            }
            else
                return false; //still did not delete for some reason

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Opens and reads a text file.
    /// </summary>
    /// <param name="filename">The file to read all text from.</param>
    public static string ReadFileContent(this string filename)
    {
        // FileShare.ReadWrite lets the file be read while another process has it open for writing.
        using var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

        using var sr = new StreamReader(fs);
        var result = sr.ReadToEnd();
        sr.Close();
        sr.Dispose();
        fs.Dispose();

        return result;
    }

    /// <summary>
    /// Opens and reads all bytes in a file.
    /// </summary>
    /// <param name="filename">The file to read all bytes from.</param>
    public static byte[] ReadAllBytes(this string filename)
    {
        using var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

        using var br = new BinaryReader(fs);
        // The cast to int limits this to files under 2 GB.
        var bytes = br.ReadBytes((int)br.BaseStream.Length);
        br.Close();
        br.Dispose();

        return bytes;
    }

    /// <summary>
    /// Opens and reads a text file.
    /// </summary>
    /// <param name="filename">The file to read all text from.</param>
    /// <param name="content">The text content to write to the file.</param>
    public static void WriteFileContent(this string filename, string content)
    {
        // The parent folder is created first, because FileMode.Create makes the file but not its
        // folders.
        IOExtensions.GetDirectoryPath(filename).CreateDirectory();

        // FileMode.Create replaces any existing content.
        using var fs = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

        using var sw = new StreamWriter(fs);
        sw.Write(content);
        sw.Close();
        sw.Dispose();
    }

    /// <summary>
    /// Reads a file and reads all lines in the file.  It assumes each line is a key / value pair.
    /// </summary>
    /// <param name="filename">The file to read from</param>
    /// <param name="separator">The character to split the lines with.</param>
    /// <returns><see cref="Dictionary{TKey,TValue}" /></returns>
    public static Dictionary<string, string> ReadDictionaryFromFile(this string filename, char separator = ';')
    {
        var results = new Dictionary<string, string>();
        var items = File.ReadAllLines(filename);

        foreach (var item in items)
        {
            var split = item.Trim().Split(separator);
            // Only lines with exactly one separator are used. The text before the separator becomes
            // the key and the text after it the value, so "a;b" stores a => b. A repeated key
            // makes Add throw.
            if (split.Length == 2)
                results.Add(split[0], split[1]);
        }

        return results;
    }

    /// <summary>
    /// Get the size of the given directory including things like, code repositories, tfs, or share archives.
    /// </summary>
    /// <returns>File size in Bytes.</returns>
    public static long GetDirectorySize(this string fullPath, SearchOption searchOption = SearchOption.AllDirectories)
    {
        if (string.IsNullOrEmpty(fullPath) || !Directory.Exists(fullPath))
            return 0L;

        var info = new DirectoryInfo(fullPath);
        // Sums only file lengths in bytes. With AllDirectories this includes hidden tool folders
        // under the path.
        var result = info.GetFiles("*.*", searchOption).Sum(x => x.Length);
        return result;
    }

    /// <summary>
    /// Get the size of the given directory including things like, code repositories, tfs, or share archives.
    /// </summary>
    /// <returns>File size in Bytes.</returns>
    public static async Task<long> GetDirectorySizeAsync(this string fullPath) => await Task.Run(() => fullPath.GetDirectorySize());

    /// <summary>
    /// Returns true if the file <paramref name="fileName" /> exists WITHOUT a Null Check.
    /// </summary>
    /// <param name="fileName">The file to check</param>
    /// <param name="throwException">Throw an exception if the file does not exist.</param>
    /// <param name="fileNotFoundMsg">fileNotFound message to be thrown</param>
    /// <returns>TRUE if the file exists.  FALSE if the file doesn't exist or name is NULL or blank
    /// or throws an exception instead.</returns>
    public static bool FileExists([NotNullWhen(true)] this string? fileName, bool throwException = false,
        string fileNotFoundMsg = "File doesn't exist.")
    {
        var retVal = false;
        Exception? ex = null;
        if (!string.IsNullOrEmpty(fileName))
        {
            try
            {
                retVal = File.Exists(fileName);
            }
            catch (UnauthorizedAccessException)
            {
                //probably a trailing slash on the file name for a directory
                return true;
            }
            catch (Exception exception)
            {
                ex = exception;
            }
        }

        // This uses a non-short-circuit &, but both operands are plain bools, so the result is the
        // same. The original exception, if any, is kept as the inner exception.
        if (!retVal & throwException)
        {
            if (ex != null)
                throw new FileNotFoundException(fileNotFoundMsg, fileName, ex);

            throw new FileNotFoundException(fileNotFoundMsg, fileName);
        }

        return retVal;
    }

    /// <summary>
    /// Whether or not the path exists
    /// </summary>
    /// <param name="path">Folder path to check.</param>
    /// <param name="throwException">Should we throw an exception</param>
    public static bool DirectoryExists([NotNullWhen(true)] this string? path, bool throwException = false)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        try
        {
            // Directory.Exists itself returns false rather than throwing for most bad paths, so
            // the catch blocks are rarely reached.
            return Directory.Exists(path);
        }
        catch (UnauthorizedAccessException)
        {
            //probably a trailing slash on the directory name for a file
            return true;
        }
        catch (Exception)
        {
            if (throwException) throw;
            return false;
        }
    }

    /// <summary>
    /// Whether or not the path exists
    /// </summary>
    /// <param name="path">Folder path to check.</param>
    /// <returns></returns>
    public static bool DirectoryOrFileExists([NotNullWhen(true)] this string? path)
    {
        return path.DirectoryExists() || path.FileExists();
    }

    /// <summary>
    /// Recursively searches the given <paramref name="path" /> for the filename or pattern within said folder.
    /// If there is more than one file with the same name, only the first found file will be returned.
    /// </summary>
    /// <param name="path">The base path to search.</param>
    /// <param name="filenameOrPattern">The filename or pattern to find.</param>
    /// <returns>FullPath + filename</returns>
    public static string? FindFileInDirectory(this string path, string filenameOrPattern)
    {
        // An exact name under the path is checked first. For a pattern such as "*.txt", this
        // File.Exists call is false and the recursive search below runs.
        var filepath = Path.Combine(path, filenameOrPattern);
        if (filepath.FileExists())
            return filepath;

        if (path.DirectoryExists() == false)
            return null;

        // Returns null when nothing matches. The order of results is whatever the file system
        // returns.
        filepath = Directory.GetFiles(path, filenameOrPattern, SearchOption.AllDirectories).FirstOrDefault();
        return filepath;
    }

    /// <summary>
    /// If the file exists, returns the file description.
    /// </summary>
    /// <param name="filename">full path to check; if just filename then also checks within the executable folder.</param>
    /// <returns></returns>
    public static string GetFileDescription(this string filename) => filename?.GetVersionInfo()?.FileDescription ?? string.Empty;

    /// <summary>
    /// Returns whether the two files are the same.  Uses the file sizes as the basis and optionally the file
    /// creation time.
    /// </summary>
    /// <param name="filename1"></param>
    /// <param name="filename2"></param>
    /// <param name="compareDates">Also compares the file creation dates, in addition to sizes.</param>
    /// <returns></returns>
    public static bool IsSameFile(this string filename1, string filename2, bool compareDates)
    {
        var info1 = new FileInfo(filename1);
        var info2 = new FileInfo(filename2);
        // Files are treated as the same by size, and optionally by creation time, without reading
        // their contents. Two different files of equal length compare as the same.
        return info1.Exists && info2.Exists && info1.Length == info2.Length &&
               (!compareDates || info1.CreationTime == info2.CreationTime);
    }

    /// <summary>
    /// Gets the file's creation date.  Can throw an exception; <seealso cref="FileExists" />.
    /// </summary>
    /// <param name="fileName">The file to get the creation date from.</param>
    /// <param name="lastModified">instead of returning the date created, return last modified.</param>
    /// <returns>File creation date. If the file doesn't exist, then returns null.
    /// Could throw an exception while trying to get the file date info.</returns>
    public static DateTime? GetFileDate(this string fileName, bool lastModified = false)
    {
        if (!fileName.FileExists())
            return null;
        
        var fileInfo = new FileInfo(fileName);
        return lastModified ? fileInfo.LastWriteTime : fileInfo.CreationTime;
    }

    /// <summary>
    /// Gets the directory creation date.  Can throw an exception; <seealso cref="DirectoryExists" />.
    /// </summary>
    /// <param name="path">The directory path the date from.</param>
    /// <param name="lastModified">instead of returning the date created, return last modified.</param>
    /// <returns>Directory creation date. If the file doesn't exist, then returns null.
    /// Could throw an exception while trying to get the file date info.</returns>
    public static DateTime? GetDirectoryDate(this string? path, bool lastModified = false)
    {
        if (!path.DirectoryExists())
            return null;
        
        var di = new DirectoryInfo(path);
        return lastModified ? di.LastWriteTime : di.CreationTime;
    }

    
    /// <summary>
    /// Copies or moves a file from the source file location to the destination file location.
    /// Can throw an exception.
    /// </summary>
    /// <param name="source">The full path to the source file.</param>
    /// <param name="destination">The full path to the destination file.</param>
    /// <param name="move">If TRUE then the file will be moved instead of copied.</param>
    /// <param name="useOriginalCreationTime">Sets the creation time on the temp file to the original file's creation time.  Default is TRUE.</param>
    public static void CopyOrMoveFile(this string source, string destination, bool move, bool useOriginalCreationTime = true)
    {
        var fileInfo = new FileInfo(source);
        if (move)
        {
            // Moving removes any existing destination first, because MoveTo without overwrite
            // throws when the target exists.
            if (!destination.FileSafeDelete())
                throw new IOException("Could not delete the file " + destination + ".");

            fileInfo.MoveTo(destination);
        }
        else
            fileInfo.CopyTo(destination, true);
        
        // On a move, fileInfo now points at the destination. CreationTime may have been cached
        // before the move, so it reflects the source file.
        if(useOriginalCreationTime)
            destination.SetFileTime(fileInfo.CreationTime);
    }

    /// <summary>
    /// Copies a file from the source file location to the destination file location.
    /// Can throw an exception.
    /// </summary>
    /// <param name="source">The full path to the source file.</param>
    /// <param name="destination">The full path to the destination file.</param>
    /// <param name="useOriginalCreationTime">Sets the creation time on the temp file to the original file's creation time.  Default is TRUE.</param>
    public static void CopyFile(this string source, string destination, bool useOriginalCreationTime = true)
    {
        source.CopyOrMoveFile(destination, false, useOriginalCreationTime);
    }

    /// <summary>
    /// Moves a file from the source file location to the destination file location.
    /// Can throw an exception.
    /// </summary>
    /// <param name="source">The full path to the source file.</param>
    /// <param name="destination">The full path to the destination file.</param>
    /// <param name="useOriginalCreationTime">Sets the creation time on the temp file to the original file's creation time.  Default is TRUE.</param>
    public static void MoveFile(this string source, string destination, bool useOriginalCreationTime = true)
    {
        source.CopyOrMoveFile(destination, true, useOriginalCreationTime);
    }

    /// <summary>
    /// Sets the file's create and write time.  Supports retries.
    /// </summary>
    public static void SetFileTime(this string fileName, DateTime time, bool setCreationTime = true, bool setLastWriteTime = true)
    {
        // DateTime.MinValue is treated as "no time", so nothing is set.
        if(time == DateTime.MinValue)
            return;
        
        // The arguments are 5 and 100. The inline note reads them as 5 retries, 100 ms apart.
        var retry = new RetryOperation(5, 100); //100 ms of retry after an exception repeated 5 times
        retry.RetryAction(() =>
        {
            if (setCreationTime)
                File.SetCreationTime(fileName, time);

            if (setLastWriteTime)
                File.SetLastWriteTime(fileName, time);
        });
    }
    
    /// <summary>
    /// Creates a directory given a full path.
    /// </summary>
    /// <param name="path">The full directory path to create.</param>
    public static void CreateDirectory(this string path)
    {
        // A blank path or an existing folder is a no-op. CreateDirectory also builds any missing
        // parent folders.
        if (path.IsEmpty() || path.DirectoryExists())
            return;

        Directory.CreateDirectory(path);
    }
    
    /// <summary>
    /// Deletes a directory and it's files.
    /// </summary>
    /// <param name="path">The full directory path to delete.</param>
    /// <param name="throwException">If there is an exception, we can suppress and continue on if we can't delete the file.</param>
    public static void DeleteDirectory(this string path, bool throwException = true)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            if (throwException) throw new ArgumentNullException("path");
            return; //nothing to do
        }
        var dInfo = new DirectoryInfo(path);

        try
        {
            if (!dInfo.Exists)
                return; //nothing to do

            // Files are removed one by one, clearing the read-only flag first, because
            // Directory.Delete on a folder with read-only files throws.
            var dFiles = dInfo.GetFiles();
            foreach (var dFile in dFiles)
            {
                try
                {
                    if (dFile.IsReadOnly)
                        dFile.Attributes = FileAttributes.Normal;
                    dFile.Delete();
                }
                catch (Exception ex)
                {
                    // With throwException false, a failed file is logged and the loop moves on.
                    if (throwException) throw;
                    Trace.WriteLine(ex);
                }
            }

        }
        catch (Exception ex)
        {
            if (throwException) throw;
            Trace.WriteLine(ex);
            return;
        }

        try
        {
            var subDirectories = new DirectoryInfo(path).GetDirectories();
            foreach (var subDir in subDirectories)
            {
                try
                {
                    // Sub-folders are emptied and deleted depth-first before this folder, so that
                    // the final Delete works on an empty folder.
                    DeleteDirectory(subDir.FullName, throwException);
                }
                catch (Exception ex)
                {
                    if (throwException) throw;
                    Trace.WriteLine(ex);
                }
            }
        }
        catch (Exception ex)
        {
            if (throwException) throw;
            Trace.WriteLine(ex);
        }

        // Resetting the attributes to just Directory clears read-only on the folder itself before
        // it is deleted.
        try
        {
            dInfo.Attributes = FileAttributes.Directory;
            dInfo.Delete();
        }
        catch (Exception ex)
        {
            if (throwException) throw;
            Trace.WriteLine(ex);
        }
    }

    /// <summary>
    /// Deletes the contents of a directory but not the directory itself.
    /// </summary>
    /// <param name="path">Full path of the directory to delete its contents.</param>
    /// <param name="throwException">Throws an exception whenever it encounters one.</param>
    public static void DeleteDirectoryContents(this string path, bool throwException = false)
    {
        // A missing path throws here, whatever throwException is set to.
        var subDirs = Directory.GetDirectories(path);
        foreach (var subDir in subDirs)
        {
            try
            {
                // Sub-folders are deleted recursively with their contents. Files at the top level
                // are removed afterwards, and the folder at path is kept.
                Directory.Delete(subDir, true);
            }
            catch (Exception ex)
            {
                if (throwException) throw;
                Trace.WriteLine(ex);
            }
        }

        var files = Directory.GetFiles(path);
        foreach (var subFile in files)
        {
            try
            {
                subFile.FileDelete();
            }
            catch (Exception ex)
            {
                if (throwException) throw;
                Trace.WriteLine(ex);
            }
        }
    }
    
    /// <summary>
    /// Safely set the EnableRaisingEvents property on the FileWatcher.  This works around a possible exception thrown
    /// later by the BeginInit on the FileWatcher.
    /// 
    /// Caution: if the path is being held open by another memory object
    /// (for example, running the .exe directly outside of visual studio or toggling FileWatcher off immediately after on).
    /// </summary>
    /// <param name="fw">The <see cref="FileSystemWatcher"/> being used with a path.</param>
    /// <param name="enable">TRUE or FALSE to Enable Raising Events.</param>
    public static void EnableRaisingEventsSafe(this FileSystemWatcher fw, bool enable)
    {
        // Turning on raising events for a path that does not exist throws, so a missing folder
        // returns without changing the current setting.
        if (!fw.Path.DirectoryExists())
            return;

        try
        {
            fw.EnableRaisingEvents = enable;
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
        }
    }
    
    /// <summary>
    /// Tries to open a file, but with retries.
    /// </summary>
    /// <param name="filePath">Path to the file to open.</param>
    /// <param name="retryDuration">How many milliseconds to retry for.</param>
    /// <returns>TRUE if the file could be opened for reading within the time allotted. FALSE otherwise.</returns>        
    public static bool TryOpenFileWithReadAccess(this string filePath, int retryDuration = 3000)
    {
        var stopwatch = Stopwatch.StartNew();
        // Retries every 100 ms until retryDuration milliseconds have passed. Errors other than
        // IOException, such as access denied, are thrown straight away.
        while (stopwatch.ElapsedMilliseconds < retryDuration)
        {
            try
            {
                // FileShare.None succeeds only when no other handle is open on the file, so this
                // also detects a file that is still being written.
                using var test = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
                return true;
            }
            catch (IOException)
            {
                Thread.Sleep(100);
            }
        }

        return false;
    }
}
