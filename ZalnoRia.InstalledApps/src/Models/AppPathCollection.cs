using ZalnoRia.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalnoRia.InstalledApps.Models
{
    /// <summary>
    /// Extends the list class to manage AppPath items.
    /// </summary>
    [Serializable]
    public class AppPathCollection : List<AppPath>
    {
        public AppPathCollection() : base() { }

        public AppPathCollection(List<AppPath> list) : base(list) { }

        /// <summary>
        /// Adds a range of AppPath items to the list, avoiding duplicates.
        /// </summary>
        /// <param name="list">A list of AppPath items to be added to the list.</param>
        public void AddRange(List<AppPath> list)
        {
            foreach (var appPath in list ?? [])
            {
                // Null items and items without a Files dictionary are skipped without error, and
                // so is a null list.
                if (appPath?.Files is null) { continue; }

                var current = this.FirstOrDefault(x => x.AppFolder.EqualsX(appPath.AppFolder));
                if (current is null)
                {
                    // The new folder is added even if every incoming file turns out to be null, so
                    // it can stay in the list with no files.
                    current = new() { AppFolder = appPath.AppFolder };
                    base.Add(current);
                }

                foreach (var incoming in appPath.Files)
                {
                    if (incoming.Value is null) { continue; }

                    if (!current.Files.TryGetValue(incoming.Key, out var existing))
                    {
                        // A clone is stored, so later merges into this entry never change the
                        // caller's AppPath objects.
                        current.Files.Add(incoming.Key, incoming.Value.Clone());
                        continue;
                    }

                    // A file already known under this folder is not added a second time. The
                    // incoming entry's evidence is merged into the stored one instead.
                    existing.MergeEvidenceFrom(incoming.Value);
                }
            }
        }

        /// <summary>
        /// Adds a range of AppPathFile items to the list.
        /// </summary>
        /// <param name="list">A list of AppPathFile items to be added to the list.</param>
        public void AddRange(List<AppPathFile> list)
        {
            foreach (var item in list ?? [])
            {
                this.Add(item);
            }
        }

        /// <summary>
        /// Adds a new AppPathFile item to the list, creating a list for the app folder if it doesn't exist.
        /// This method prevents the addition of invalid entries and avoids duplicate files within the same app folder.
        /// </summary>
        /// <param name="appPathItem">The AppPathFile item to be added.</param>
        /// <returns>Returns true if a new item was successfully added to the list; otherwise, false.</returns>
        public bool Add(AppPathFile appPathItem)
        {
            try
            {
                // Input cannot be empty, and the app folder must be valid.
                if (appPathItem is null) { return false; }
                if (!InstalledAppPropertiesExtension.IsValidInstallFolder(appPathItem.AppFolder)) { return false; }

                // There is not any AppFolder in the list, create it.
                var appFolder = this.FirstOrDefault(x => x.AppFolder.EqualsX(appPathItem.AppFolder));
                if (appFolder is null)
                {
                    // The new folder is built from this item, so the item counts as added and the
                    // method returns true.
                    appFolder = new(appPathItem);
                    base.Add(appFolder);
                    return true;
                }

                // The dictionary is created case-insensitive, so file names that differ only in
                // letter case count as one file.
                appFolder.Files ??= new Dictionary<string, AppPathFile>(StringComparer.OrdinalIgnoreCase);
                if (!appFolder.Files.TryGetValue(appPathItem.FileName, out var existing))
                {
                    appFolder.Files.Add(appPathItem.FileName, appPathItem);
                    return true;
                }

                // A duplicate only adds evidence to the stored entry. The return value stays false
                // because no new item was added.
                existing?.MergeEvidenceFrom(appPathItem);
                return false;
            }
            catch (Exception ex)
            {
                // The failing item's fields are put into the message for diagnosis, and the
                // original exception is kept as the inner exception.
                throw new CoreException($"Error in {nameof(AppPathCollection)}.{nameof(this.Add)}(shortcutFileName={appPathItem?.ShortcutName}, fileName={appPathItem?.FileName}, arguments={appPathItem?.Arguments}, appFolder={appPathItem?.AppFolder}, workingDirectory{appPathItem?.WorkingDirectory}): {ex.Message}", ex);
            }
        }

        public bool Add(string shortcutFileName, string fileName, string arguments, string appFolder, string workingDirectory = null, AppPathSource source = AppPathSource.Unknown)
        {
            AppPathFile item;
            try
            {
                // A trailing backslash and then a trailing semicolon are removed, so "C:\App\;"
                // becomes "C:\App\" rather than "C:\App". The semicolon must come last for the
                // backslash to be removed too.
                var appFolderNorm = appFolder?.TrimEnd('\\').TrimEnd(';');
                if (!InstalledAppPropertiesExtension.IsValidInstallFolder(appFolderNorm)) { return false; }

                item = new AppPathFile(appFolderNorm, shortcutFileName, fileName, arguments, workingDirectory, source);
                // The folder is checked a second time by Add(AppPathFile) once the item is built.
                if (!item.IsValidExecutable) { return false; }
            }
            catch (Exception ex)
            {
                throw new CoreException($"Error in {nameof(AppPathCollection)}.{nameof(this.Add)}(shortcutFileName={shortcutFileName}, fileName={fileName}, arguments={arguments}, appFolder={appFolder}, workingDirectory{workingDirectory}): {ex.Message}", ex);
            }

            return this.Add(item);
        }

        /// <summary>
        /// An empty shortcut name and a null working directory are passed for entries that have no
        /// shortcut.
        /// </summary>
        public bool Add(string fileName, string arguments, string appFolder, AppPathSource source = AppPathSource.Unknown) => this.Add(string.Empty, fileName, arguments, appFolder, null, source);

        /// <summary>
        /// The install folder is taken from the file's own directory. A null result is rejected by
        /// the folder check.
        /// </summary>
        public bool Add(string fileName, string arguments, AppPathSource source = AppPathSource.Unknown) => this.Add(fileName, arguments, Path.GetDirectoryName(fileName), source);

        public bool Remove(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) { return false; }

            // Only the first folder whose dictionary contains the key is changed.
            var appPath = this.FirstOrDefault(x => x.Files.ContainsKey(fileName));
            if (appPath is null) { return false; }

            var retr = appPath.Files.Remove(fileName);

            // A folder left with no files is removed from the list, so an empty folder never stays
            // behind after a removal.
            if (appPath.Files.Count == 0)
            {
                this.Remove(appPath);
            }

            return retr;
        }

        public bool RemoveByShortcutPath(string shortcutPath)
        {
            if (string.IsNullOrWhiteSpace(shortcutPath)) { return false; }

            bool found = false;
            for (int i = 0; i < this.Count; i++)
            {
                AppPath appPath = this[i];
                // Keys are collected into a list first, because the dictionary cannot be changed
                // while it is being enumerated.
                var files = appPath.Files.Where(x => shortcutPath.EqualsX(x.Value?.ShortcutPath)).Select(x => x.Key).ToList();
                foreach (var filePath in files)
                {
                    appPath.Files.Remove(filePath);
                    found = true;
                }

                if (appPath.Files.Count == 0)
                {
                    this.RemoveAt(i);
                    // Stepping back cancels the loop increment, so the folder that moved into slot
                    // i is not skipped.
                    i--; // Adjust index after removal
                }
            }
            return found;
        }

        public bool RemoveNotExists()
        {
            bool retr = false;
            int j = 0;
            while (j < this.Count)
            {
                var appPath = this[j];
                if (!FileHelper.DirectoryExists(appPath.AppFolder, false))
                {
                    this.RemoveAt(j);
                    // Stepping back cancels the increment at the end of the loop, so the folder
                    // that moved into slot j is checked next.
                    j--; // Adjust index after removal
                    retr = true;
                }
                else
                {
                    // Iterate through a snapshot to prevent InvalidOperationException:
                    // the dictionary cannot be modified while enumerating it.
                    var orphanEntries = appPath.Files
                        .Where(x => !FileHelper.FileExists(x.Value.FileName, false, "File doesn't exist."))
                        .ToList();
                    foreach (var entry in orphanEntries)
                    {
                        // This goes through Remove(string), which looks the key up across all
                        // folders and drops a folder once it has no files left.
                        if (this.Remove(entry.Key))
                        {
                            retr = true;
                        }
                    }

                    // Removing the folder's last file also removes the folder, which shifts the
                    // next folder into slot j. Stepping back here cancels the increment below, so
                    // that shifted folder is still checked.
                    if (orphanEntries.Count > 0 && (j >= this.Count || !ReferenceEquals(this[j], appPath)))
                    {
                        j--; // Adjust index when the folder was removed with its last file
                    }
                }

                j++;
            }

            return retr;
        }

        public void OrderByVersionAndFileSize()
        {
            foreach (var appPath in this)
            {
                // Order by source first so the picked dictionary entry is deterministic regardless
                // of hash order. Ties fall through to file version and file size.
                // OrderByDescending is stable, so truly identical ties keep insertion order.
                appPath.Files = appPath.Files.OrderByDescending(x => x.Value.AppPathSource)
                    .ThenByDescending(x => x.Value.FileFullVersion)
                    .ThenByDescending(x => x.Value.FileSize)
                    .ToDictionary(t => t.Key, t => t.Value, StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
