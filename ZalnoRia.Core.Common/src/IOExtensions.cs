using System.IO;

public static class IOExtensions
{
    public static readonly char[] PathSeparators = { '\\', '/' };

    /// <summary>
    /// Returns filePath as absolute path, relative to CWD, if it is not already.<para>
    /// If combinePath is given, it is handled as directory and trailing part (file/folder) of filePath will be kept.
    /// </para>
    /// </summary>
    public static string GetPath(this string filePath, string combinePath = "")
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            filePath = string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(filePath) && !string.IsNullOrWhiteSpace(combinePath))
        {
            filePath = Path.Combine(combinePath, filePath.GetFileName());
        }
        else if (!string.IsNullOrWhiteSpace(combinePath))
        {
            filePath = combinePath;
        }

        // A blank filePath with no combinePath is the current folder.
        return Path.GetFullPath(filePath.Length == 0 ? "." : filePath);
    }

    public static string? GetDirectoryPath(this string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return filePath;
        }

        // Trailing separators are trimmed first, so "a\b\" gives "a", the same as "a\b".
        filePath = filePath.TrimEnd(PathSeparators);
        var lastIndex = filePath.LastIndexOfAny(PathSeparators);
        if (lastIndex == -1)
        {
            // A name with no separator has no directory part and returns null, not an empty
            // string.
            return null;
        }

        return filePath.Substring(0, lastIndex);
    }

    public static string GetFileName(this string filePath, bool excludeExtension = false)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return filePath;
        }
        
        filePath = filePath.TrimEnd(PathSeparators);
        var lastIndex = filePath.LastIndexOfAny(PathSeparators);
        var fileName = lastIndex != -1
            ? filePath.Substring(lastIndex + 1)
            : filePath;

        if (excludeExtension)
        {
            // Only the text after the last dot is removed, so "a.tar.gz" gives "a.tar".
            fileName = fileName.GetBeforeLastString(".") ?? fileName;
        }

        return fileName;
    }
    
    /// <summary>
    /// Returns true, if file is locked;
    /// https://github.com/dotnet/runtime/issues/26625.
    /// </summary>
    public static bool IsFileLocked(this string filePath)
    {
        // Opening with FileShare.None fails with IOException when another handle is open on the
        // file, and that failure is read as locked.
        try
        {
            using Stream inputStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
            inputStream.Close();
        }
        catch (IOException)
        {
            // Only IOException counts as locked; a missing file raises FileNotFoundException,
            // which derives from IOException, so a nonexistent path also returns true.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns filePath file size in bytes.
    /// </summary>
    public static long GetFileSize(this string filePath)
    {
        if (!FileHelper.FileExists(filePath))
        {
            return 0;
        }

        return new FileInfo(filePath).Length;
    }

    /// <summary>
    /// Returns the filePath point (.) and extension - for example (.txt)
    /// Call example: Console.WriteLine("TestFileName" + fileName.GetExtension(includePeriod:false));
    /// </summary>
    public static string GetExtension(this string filePath, bool includePeriod = true)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return string.Empty;
        }

        // Only a dot after the last folder separator counts, so a dot in a folder name is no
        // extension.
        int dotIndex = filePath.LastIndexOf('.');
        if (dotIndex > filePath.LastIndexOfAny(['\\', '/']))
        {
            if (!includePeriod)
            {
                dotIndex++;
            }
            return filePath.Substring(dotIndex);
        }

        return string.Empty;
    }
    
    /// <summary>
    /// Returns true, if path has extension.
    /// </summary>
    public static bool HasExtension(this string path)
    {
        return !string.IsNullOrEmpty(path) && Path.HasExtension(path);
    }
    
    /// <summary>
    /// Returns the relative path from the directory path.
    /// </summary>
    /// <param name="fullPath">The standard full path.</param>
    /// <param name="dirPath">The standard path to a directory.</param>
    /// <returns>This string with the directory part relative to the specified directory.</returns>
    public static string GetRelativePath(this string fullPath, string dirPath)
    {
        if (string.IsNullOrEmpty(fullPath)
            || string.IsNullOrEmpty(dirPath)
            || !fullPath.StartsWithX(dirPath))
            return fullPath;
        // The +1 drops the separator after dirPath, so dirPath must not end with a separator or
        // the first character of the remainder is lost.
        return fullPath.Substring(dirPath.Length + 1);
    }

    /// <summary>
    /// Returns the human-readable file size for an arbitrary, 64-bit file size.<p/>
    /// The format is #.## XX, where XX is B (bytes), KB, MB, GB, TB, PB, or EB
    /// Call example: Console.WriteLine("Your file size is " + fileSize.ToFileSize());
    /// </summary>
    public static string ToFileSize(this int size)
    {
        // Convert.ToUInt64 throws OverflowException for a negative size, so negative input never
        // reaches the formatter.
        return ToFileSize(Convert.ToUInt64(size));
    }
    
    /// <summary>
    /// Returns the human-readable file size for an arbitrary, 64-bit file size.<p/>
    /// The format is #.## XX, where XX is B (bytes), KB, MB, GB, TB, PB, or EB
    /// Call example: Console.WriteLine("Your file size is " + fileSize.ToFileSize());
    /// </summary>
    public static string ToFileSize(this long size)
    {
        // Negative values throw OverflowException here as well, not a formatted string.
        return ToFileSize(Convert.ToUInt64(size));
    }

    /// <summary>
    /// Returns the human-readable file size for an arbitrary, 64-bit file size.<p/>
    /// The format is #.## XX, where XX is B (bytes), KB, MB, GB, TB, PB, or EB
    /// Call example: Console.WriteLine("Your file size is " + fileSize.ToFileSize());
    /// </summary>
    public static string ToFileSize(this ulong size)
    {
        if (size < 1024)
        {
            // Sizes below 1024 are shown as whole bytes, so 512 gives "512 bytes" rather than
            // "512.00 B".
            return size.ToString("F0") + " bytes";
        }
        else if (size < Math.Pow(1024, 2))
        {
            // Each step divides by the next power of 1024, so 1536 gives "1.50 KB" and 1048576
            // gives "1.00 MB".
            return (size / 1024d).ToString("F2") + " KB";
        }
        else if (size < Math.Pow(1024, 3))
        {
            return (size / Math.Pow(1024, 2)).ToString("F2") + " MB";
        }
        else if (size < Math.Pow(1024, 4))
        {
            return (size / Math.Pow(1024, 3)).ToString("F2") + " GB";
        }
        else if (size < Math.Pow(1024, 5))
        {
            return (size / Math.Pow(1024, 4)).ToString("F2") + " TB";
        }
        else if (size < Math.Pow(1024, 6))
        {
            return (size / Math.Pow(1024, 5)).ToString("F2") + " PB";
        }
        else
        {
            return (size / Math.Pow(1024, 6)).ToString("F2") + " EB";
        }
    }
    
    /// <summary>
    /// Returns file full path with only its changed from original location.
    /// </summary>
    /// <param name="filePath">Original file path.</param>
    /// <param name="newPath">New directory path.</param>
    public static string ChangeFilePath(this string filePath, string newPath)
    {
        // Only backslash is treated as a separator here, unlike the other helpers, which accept
        // both.
        var fileName = filePath.GetAfterLastString(@"\");
        return newPath + "\\" + fileName;
    }
    
    /// <summary>
    /// Returns the file's name with a new file extension.
    /// </summary>
    /// <param name="filePath">filePath.</param>
    /// <param name="newExt">If extension empty - will be removed; with or without a leading dot.</param>
    /// <returns>The file's name with a modified extension.</returns>
    public static string ChangeFileExtension(this string filePath, string newExt)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return string.Empty;
        }
        
        // Dots and spaces are stripped so ".txt" and "txt" behave alike; an empty result leaves a
        // trailing dot in Path.ChangeExtension.
        newExt = newExt.Trim().Trim('.');
        return Path.ChangeExtension(filePath, newExt);
    }
    
    /// <summary>
    /// Returns the file's name with a new file extension.
    /// </summary>
    /// <param name="filePath">filePath.</param>
    /// <returns>The file's name with dll extension changed to exe extension.</returns>
    public static string GetExecutable(this string filePath)
    {
        if (filePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            var exePath = Path.ChangeExtension(filePath, ".exe");
            if (FileHelper.FileExists(exePath))
            {
                filePath = exePath; //We don't need the file to be a .NET, just get an executable
            }
        }
        
        return filePath;
    }
    
    /// <summary>
    /// Returns the file's name with appended specified string. It keeps same extension as before.
    /// </summary>
    /// <param name="filePath">filePath.</param>
    /// <param name="partToAppendWithExt">String to add to end of file name.</param>
    public static string AppendFileName(this string filePath, string partToAppendWithExt)
    {
        // The appended part must carry its own extension, because the original extension is
        // dropped.
        return Path.GetDirectoryName(filePath) + "\\" + Path.GetFileNameWithoutExtension(filePath) + partToAppendWithExt;
    }
    
    /// <summary>
    /// Returns the file's name with appended specified string.
    /// </summary>
    /// <param name="filePath">filePath.</param>
    /// <param name="partToPrefix">String to place at beginning of file name.</param>
    /// <param name="extension">New extension; if empty, the original extension is kept.</param>
    public static string PrefixFileName(this string filePath, string partToPrefix, string extension)
    {
        var filePathDir = Path.GetDirectoryName(filePath);
        if (string.IsNullOrEmpty(extension))
        {
            extension = Path.GetExtension(filePath);
        }

        return filePathDir + "\\" + partToPrefix + Path.GetFileNameWithoutExtension(filePath) + extension;
    }
    
    /// <summary>
    /// Returns true, if file attributes are not representing a local file.
    /// </summary>
    public static bool IsOffline(this int fileAttributes)
    {
        const int FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x00400000;
        const int FILE_ATTRIBUTE_OFFLINE = 0x00001000;
        const int FILE_ATTRIBUTE_RECALL_ON_OPEN  = 0x00040000;

        // Any one of the three recall or offline bits is enough, because reading such a file can
        // trigger a download from remote storage.
        return (fileAttributes & FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) != 0 || (fileAttributes & FILE_ATTRIBUTE_RECALL_ON_OPEN) != 0 || (fileAttributes & FILE_ATTRIBUTE_OFFLINE) != 0;
    }
    
    /// <summary>
    /// Returns true, if file attributes are not representing a local file.
    /// </summary>
    public static bool IsOffline(this FileAttributes fileAttributes)
    {
        return ((int)fileAttributes).IsOffline();
    }
    
    public static List<string> SearchDirectory(this string directory, string searchPattern, List<string> excludedList, Func<string, bool> isValidFileFunc, CancellationToken ct)
    {
        // An excluded root returns at once, before any disk access.
        if (excludedList.ContainsPatterns(directory))
        {
            return new List<string>(0);
        }

        var foundFiles = new List<string>();
        
        if (ct.IsCancellationRequested)
        {
            return foundFiles;
        }
        
        var dinfo = new DirectoryInfo(directory);
        // Hidden and system folders are skipped, whether they are the root or a subfolder.
        if (!dinfo.Exists
            || ((dinfo.Attributes & FileAttributes.System) != 0)
            || ((dinfo.Attributes & FileAttributes.Hidden) != 0))
        {
            return foundFiles;
        }

        try
        {
            var files = dinfo.GetFiles(searchPattern).ToList();
            foreach (var file in files)
            {
                // Offline and empty files are skipped before the caller's filter runs, so
                // isValidFileFunc never sees them.
                if(file.Attributes.IsOffline()
                   || file.Length == 0
                   || excludedList.ContainsX(file.FullName)
                   || !isValidFileFunc(file.FullName))
                {
                    continue;
                }

                // Cancellation is checked once per accepted file and returns what has been found
                // so far, not an empty list.
                if (ct.IsCancellationRequested)
                {
                    return foundFiles;
                }

                foundFiles.Add(file.FullName);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine(ex);
        }

        try
        {
            var dinfos = dinfo.GetDirectories().ToList().Where(x =>
                (x.Attributes & FileAttributes.System) == 0
                && (x.Attributes & FileAttributes.Hidden) == 0).ToList();
            foreach (var dInfo in dinfos)
            {
                if (ct.IsCancellationRequested)
                {
                    return foundFiles;
                }
                
                if (excludedList.ContainsPatterns(dInfo.FullName))
                {
                    continue;
                }
            
                // Recursion depth follows folder depth, and each level collects into its own list
                // before merging.
                foundFiles.AddRange(SearchDirectory(dInfo.FullName, searchPattern, excludedList, isValidFileFunc, ct));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine(ex);
        }

        return foundFiles;
    }
}
