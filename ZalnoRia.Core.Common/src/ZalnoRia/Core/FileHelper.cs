using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static ZalnoRia.Core.Common.IOFileExtensions;

namespace ZalnoRia.Core;

/// <summary>
/// File and folder helpers written as string extensions; most treat a null or blank path as a no-op
/// or as "not found" rather than throwing.
/// </summary>
public static class FileHelper
{
    /// <summary>
    /// Deletes the file if it exists and clears a read-only flag first, since deleting a read-only
    /// file fails; any other failure propagates to the caller.
    /// </summary>
    public static void FileDelete(this string filename)
    {
        if (string.IsNullOrWhiteSpace(filename))
            return;

        var fi = new FileInfo(filename);
        if (!fi.Exists)
            return;

        if (fi.IsReadOnly)
            fi.Attributes = FileAttributes.Normal;

        fi.Delete();
    }

    /// <summary>
    /// Returns true when the file is gone afterwards, including when the name is blank or the file
    /// never existed; failures are traced and reported as false, never thrown.
    /// </summary>
    public static bool FileSafeDelete(this string filename)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(filename))
                return true;

            var fi = new FileInfo(filename);
            if (!fi.Exists)
                return true;

            // remove readonly if it is set
            if (fi.IsReadOnly)
                fi.Attributes = FileAttributes.Normal;

            if (!fi.IsReadOnly)
            {
                try
                {
                    fi.Delete();
                }
                catch (Exception)
                {
                    // A single retry after half a second covers a file briefly held open by
                    // another process; a second failure falls to the outer catch and returns
                    // false.
                    Thread.Sleep(500);
                    fi.Delete();
                }
            }
            else
                return false;
            
            return true;
        }
        catch (Exception e)
        {
            System.Diagnostics.Trace.WriteLine($"*** Error deleting file: {filename}\n{e}");
            return false;
        }
    }

    public static bool TruncateFile(this string filename)
    {
        try
        {
            // Sharing read, write and delete lets the file be emptied while other processes still
            // hold it open.
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                fs.Position = 0;
                fs.SetLength(0);
                // Flushing with true pushes the new zero length through to disk before the stream
                // closes.
                fs.Flush(true);
            }

            return true;
        }
        catch (Exception e)
        {
            System.Diagnostics.Trace.WriteLine($"*** Error truncating file: {filename}\n{e}");
            return false;
        }
    }

    /// <summary>
    /// Returns a file stream suitable for reading the file.
    /// </summary>
    /// <param name="filename">Filename to read.</param>
    /// <returns></returns>
    public static FileStream OpenReadStream(this string filename)
    {
        // FileShare.ReadWrite lets the file open even while another process is writing to it.
        return new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    }

    /// <summary>
    /// Reads the content of a file as a string, allowing other processes to write to the same file.
    /// </summary>
    /// <param name="filename">Filename to read.</param>
    public static string ReadFileContent(this string filename)
    {
        using (var fstream = OpenReadStream(filename))
        using (var sr = new StreamReader(fstream))
        {
            string content = sr.ReadToEnd();
            sr.Close();
            sr.Dispose();
            fstream.Dispose();
            return content;
        }
    }

    public static byte[] ReadAllBytes(this string filename)
    {
        using (var fstream = OpenReadStream(filename))
        using (var br = new BinaryReader(fstream))
        {
            // The cast to int limits this to files under 2 GB; a longer length overflows the cast.
            byte[] result = br.ReadBytes((int)br.BaseStream.Length);

            br.Close();
            br.Dispose();

            return result;
        }
    }

    /// <summary>
    /// Writes content to a file specified based on Stream. Use this version to allow out of process
    /// shared applications to write to the same file.
    /// </summary>
    /// <param name="filename">Filename to write to.</param>
    /// <param name="content">Value to write into the file.</param>
    public static void WriteFileContent(this string filename, string content)
    {
        // Creates the parent folder first; a bare file name gives a null directory, which
        // CreateDirectory skips.
        CreateDirectory(filename.GetDirectoryPath());

        if (File.Exists(filename))
        {
            var attributes = File.GetAttributes(filename);
            // Only the read-only bit is removed, so the file's other attributes are kept.
            if (attributes.HasFlag(FileAttributes.ReadOnly))
                File.SetAttributes(filename, attributes & ~FileAttributes.ReadOnly);
        }

        using (var fstream = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
        {
            // OpenOrCreate does not truncate, so the length is reset here; without it a shorter
            // text would leave the old tail in the file.
            fstream.SetLength(0);
            using (var sw = new StreamWriter(fstream))
            {
                sw.Write(content);
                sw.Close();
                sw.Dispose();
            }
        }
    }

    /// <summary>
    /// Reads a dictionary from a file. File must have KeyValue pair keys
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="separator"></param>
    /// <returns></returns>
    public static Dictionary<string, string> ReadDictionaryFromFile(this string filename, char separator = ';')
    {
        var dict = new Dictionary<string, string>();
        var list = File.ReadAllLines(filename);
        foreach (var s in list)
        {
            // Each line must split into exactly two tokens; other lines, including blank ones, are
            // skipped.
            var tokens = s.Trim().Split(separator);
            if (tokens.Length == 2)
            {
                // The first token becomes the key and the second the value, so "a;b" maps a to b.
                // A duplicate key makes Add throw.
                dict.Add(tokens[0], tokens[1]);
            }
        }

        return dict;
    }

    public static long GetDirectorySize(this string fullPath, SearchOption searchOption = SearchOption.AllDirectories)
    {
        if (string.IsNullOrEmpty(fullPath) || !Directory.Exists(fullPath))
            return 0L;

        var dir = new DirectoryInfo(fullPath);

        // Returns 0 for a missing or empty path. In the default recursive mode, one unreadable
        // subfolder makes GetFiles throw for the whole call.
        return dir.GetFiles("*.*", searchOption).Sum(x => x.Length);
    }

    public static async Task<long> GetDirectorySizeAsync(this string fullPath)
    {
        return await Task.Run(() => GetDirectorySize(fullPath));
    }

    /// <summary>
    /// With throwException false this only reports existence. With it true, a missing file is
    /// checked once more after 100 ms and then throws FileNotFoundException.
    /// </summary>
    public static bool FileExists([NotNullWhen(true)] this string fileName, bool throwException = false, string fileNotFoundMsg = "File doesn't exist.")
    {
        bool exists = false;
        Exception innerException = null;
        if (!string.IsNullOrEmpty(fileName))
        {
            try
            {
                exists = File.Exists(fileName);
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied is taken to mean the file exists but cannot be inspected, so true
                // is returned.
                return true;
            }
            catch (Exception e)
            {
                innerException = e;
            }

            if (!exists && innerException == null && throwException)
            {
                Thread.Sleep(100);
                exists = File.Exists(fileName);
            }
        }

        if (!exists && throwException)
        {
            if (innerException != null)
                throw new FileNotFoundException(fileNotFoundMsg, fileName, innerException);

            throw new FileNotFoundException(fileNotFoundMsg, fileName);
        }

        return exists;
    }

    /// <summary>
    /// Access denied counts as existing; other errors are rethrown only when throwException is set.
    /// </summary>
    public static bool DirectoryExists([NotNullWhen(true)] this string path, bool throwException = false)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        try
        {
            return Directory.Exists(path);
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
        catch (Exception)
        {
            if (throwException) throw;
            return false;
        }
    }

    /// <summary>
    /// Checks the the provided path exists as a directory or file
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static bool DirectoryOrFileExists([NotNullWhen(true)] this string path)
    {
        return DirectoryExists(path) || FileExists(path);
    }

    /// <summary>
    /// Tries the name directly under the folder first, then searches all subfolders. Returns the
    /// first match or null.
    /// </summary>
    public static string FindFileInDirectory(this string path, string filenameOrPattern)
    {
        var filePath = Path.Combine(path, filenameOrPattern);
        if (FileExists(filePath))
            return filePath;

        if (DirectoryExists(path))
        {
            return Directory.GetFiles(path, filenameOrPattern, SearchOption.AllDirectories).FirstOrDefault();
        }

        return null;
    } 


    #region Version

    /// <summary>
    /// Returns the file description from the version information of a specified file, or an empty string if it isn't available.
    /// </summary>
    /// <param name="filename">The filename to retrieve information for.</param>
    public static string GetFileDescription(this string filename)
    {
        // Null-conditional calls make a null name or missing version info give an empty string.
        return filename?.GetVersionInfo()?.FileDescription ?? string.Empty;
    }

    #endregion


    /// <summary>
    /// Use to compare if two files are the same. The fastest comparison operation is file length. If the file length is equal,
    /// then the optional comparisons can be made.
    /// </summary>
    /// <param name="filename1"></param>
    /// <param name="filename2"></param>
    /// <param name="compareDates"></param>
    /// <returns></returns>
    public static bool IsSameFile(this string filename1, string filename2, bool compareDates)
    {
        var fi1 = new FileInfo(filename1);
        var fi2 = new FileInfo(filename2);

        if (!fi1.Exists || !fi2.Exists || fi1.Length != fi2.Length)
            return false;

        if (compareDates && fi1.CreationTime != fi2.CreationTime)
            return false;

        return true;
    }

    /// <summary>
    /// Returns creation or last modified date of the file.
    /// </summary>
    /// <param name="fileName"> The path of the file to query. </param>
    /// <param name="lastModified">Set to true to get the last modified date. The default value of "false" will return the creation date.</param>
    /// <returns></returns>
    public static DateTime? GetFileDate(this string fileName, bool lastModified = false)
    {
        // Returns null when the file is missing or the name is blank.
        if (!fileName.FileExists(false, "File doesn't exist."))
            return null;

        var fi = new FileInfo(fileName);
        return !lastModified ? fi.CreationTime : fi.LastWriteTime;
    }

    /// <summary>
    /// Returns creation or last modified date of the directory.
    /// </summary>
    /// <param name="path"> The path to query. </param>
    /// <param name="lastModified"> Set to true to get the last modified date. The default value of "false" will return the creation date.</param>
    /// <returns></returns>
    public static DateTime? GetDirectoryDate(this string path, bool lastModified = false)
    {
        if (!path.DirectoryExists(false))
            return null;

        var di = new DirectoryInfo(path);
        return !lastModified ? di.CreationTime : di.LastWriteTime;
    }


    /// <summary>
    /// Copies or moves a file from source to destination.
    /// <para>Note: If moving, the destination file, is deleted before the move takes place.</para>
    /// </summary>
    /// <param name="source"> The source file to be copied or moved. </param>
    /// <param name="destination"> The destination file. </param>
    /// <param name="move"> Whether to move or copy the file. </param>
    /// <param name="useOriginalCreationTime">Whether to use the original creation time.</param>
    /// <exception cref="IOException"> Thrown when the destination file could not be deleted, e.g. it is being used by another process. </exception>
    public static
        void CopyOrMoveFile(this string source, string destination, bool move, bool useOriginalCreationTime = true)
    {
        var source_info = new FileInfo(source);

        if (move)
        {
            // The destination is cleared first because MoveTo fails if the target exists. A
            // missing destination counts as deleted.
            if (!FileSafeDelete(destination))
                throw new IOException($@"Could not delete the file {destination}.");
            source_info.MoveTo(destination);
        }
        else
        {
            // The true argument overwrites an existing destination.
            source_info.CopyTo(destination, true);
        }

        if (useOriginalCreationTime)
            destination.SetFileTime(source_info.CreationTime);
    }

    /// <summary>
    /// Copies a file from <paramref name="source"/> to <paramref name="destination"/>.
    /// </summary>
    /// <param name="source">The source file to copy.</param>
    /// <param name="destination">The destination of the file copy.</param>
    /// <param name="useOriginalCreationTime">Whether to use the original creation time. Default is true.</param>
    public static void CopyFile(this string source, string destination, bool useOriginalCreationTime = true)
    {
        CopyOrMoveFile(source, destination, false, useOriginalCreationTime);
    }

    /// <summary>
    /// Moves a file from <paramref name="source"/> to <paramref name="destination"/>. 
    /// <para>Note: the destination file, is deleted before the move takes place.</para>
    /// </summary>
    /// <param name="source">The source of the file to move.</param>
    /// <param name="destination">The destination of the file move.</param>
    /// <param name="useOriginalCreationTime">Whether to use the original creation time. Default is true.</param>
    public static void MoveFile(this string source, string destination, bool useOriginalCreationTime = true)
    {
        CopyOrMoveFile(source, destination, true, useOriginalCreationTime);
    }

    /// <summary>
    /// Set creationTime parameter of the file.
    /// </summary>
    /// <param name="fileName"> Name of the file. </param>
    /// <param name="time"> DateTime object to be used as a creation time. </param>
    /// <param name="setCreationTime">Set FileCreationTime attribute of the file.</param>
    /// <param name="setLastWriteTime">Set FileLastWrite attribute of the file.</param>
    public static void SetFileTime(this string fileName, DateTime time, bool setCreationTime = true, bool setLastWriteTime = true)
    {
        // DateTime.MinValue means "no time given" and leaves the file unchanged.
        if (time == DateTime.MinValue)
            return;

        // Setting times can fail briefly while another process holds the file; RetryOperation(5,
        // 100) repeats the action.
        var ro = new RetryOperation(5, 100);
        
        ro.RetryAction(() =>
        {
            if (setCreationTime)
                File.SetCreationTime(fileName, time);
            
            if (setLastWriteTime)
                File.SetLastWriteTime(fileName, time);
        });
    }

    public static void CreateDirectory(this string path)
    {
        if (!path.IsEmpty() && !path.DirectoryExists())
            Directory.CreateDirectory(path);
    }

    /// <summary>
    /// Delete a directory and any files within it.
    /// </summary>
    /// <param name="path"> The name of the directory to remove. </param>
    /// <param name="throwException"></param>
    /// <returns></returns>
    public static bool DeleteDirectory(this string path, bool throwException = true)
    {
        var all = true;
        if (string.IsNullOrWhiteSpace(path))
        {
            if (!throwException)
                return false;

            throw new ArgumentNullException(nameof(path));
        }

        var dir = new DirectoryInfo(path);
        try
        {
            if (!dir.Exists)
                return false;

            // Delete any files in this directory 
            foreach (var fi in dir.GetFiles())
            {
                try
                {
                    if (fi.IsReadOnly)
                        fi.Attributes = FileAttributes.Normal;
                    fi.Delete();
                }
                catch (Exception e)
                {
                    all = false;
                    if (throwException)
                        throw;
                    System.Diagnostics.Trace.WriteLine(e);
                }
            }

        }
        catch (Exception e)
        {
            if (throwException)
                throw;
            System.Diagnostics.Trace.WriteLine(e);
            return false;
        }

        try
        {
            // Delete any sub directories (recursive) 
            foreach (var subDir in dir.GetDirectories())
            {
                try
                {
                    // Every subfolder is attempted even after an earlier one fails; all records
                    // whether each of them succeeded.
                    all = DeleteDirectory(subDir.FullName, throwException) && all;
                }
                catch (Exception e)
                {
                    all = false;
                    if (throwException)
                        throw;

                    System.Diagnostics.Trace.WriteLine(e);
                }
            }
        }
        catch (Exception e)
        {
            all = false;
            if (throwException)
                throw;
            System.Diagnostics.Trace.WriteLine(e);
        }

        // Remove the directory.
        try
        {
            dir.Attributes = FileAttributes.Directory;
            dir.Delete();
        }
        catch (Exception e)
        {
            if (throwException)
                throw;
            System.Diagnostics.Trace.WriteLine(e);
            return false;
        }

        return all;
    }

    /// <summary>
    /// remove all files in a folder.
    /// </summary>
    /// <param name="path">Directory to remove all content from.</param>
    /// <param name="throwException">Throw an exception if problems arise.</param>
    public static void DeleteDirectoryContents(this string path, bool throwException = false)
    {
        foreach (var folder in Directory.GetDirectories(path))
            try
            {
                Directory.Delete(folder, true);
            }
            catch (Exception e)
            {
                if (throwException)
                    throw;
                System.Diagnostics.Trace.WriteLine(e);
            }

        foreach (var file in Directory.GetFiles(path))
            try
            {
                file.FileDelete();
            }
            catch (Exception e)
            {
                if (throwException)
                    throw;
                System.Diagnostics.Trace.WriteLine(e);
            }
    }

    /// <summary>
    /// Extension method for FileSystemWatcher to help avoid invalid Directory excpetions being raised
    /// when using enableEvents to true on FileSystemWatcher.
    /// </summary>
    /// <param name="fw"></param>
    /// <param name="enable"></param>
    public static void EnableRaisingEventsSafe(this FileSystemWatcher fw, bool enable)
    {
        // Turning on events for a folder that does not exist throws, so this returns without
        // changing the setting.
        if (!fw.Path.DirectoryExists())
            return;

        try
        {
            fw.EnableRaisingEvents = enable;
        }
        catch (Exception e)
        {
            System.Diagnostics.Trace.WriteLine(e);
        }
    }

    /// <summary>
    /// Tries to open a file with read access using File.Open, allowing sharing for writing.
    /// Useful for freshly dropped content on a file system where the copy/write operation may 
    /// not have completed.
    /// </summary>
    /// <param name="filePath">Name of the file to check for locking</param>
    /// <param name="retryDuration">in msec to retry</param>
    /// <returns></returns>
    public static bool TryOpenFileWithReadAccess(this string filePath, int retryDuration = 3000)
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        while (timer.ElapsedMilliseconds < retryDuration)
        {
            try
            {
                // open and close again immediately. We only need to check if we can
                using (File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    return true;
            }
            catch (IOException)
            {
                Thread.Sleep(100);
                // file is still being written or couldn't open
            }
        }

        return false;
    }
}
