using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalnoRia.Core.Compression;

/// <summary>
/// Picks the directory under a source tree whose immediate subdirectory names match,
/// case-insensitively, those of a directory on or above the target path.
/// </summary>
public class DirectoryMatcher
{
    /// <summary>
    /// Determines the best matching directory in the target directory
    /// </summary>
    /// <param name="source">The source directory, e.g., zipdir/Beyond Compare 2 i.e. the search subject</param>
    /// <param name="target">The target directory, e.g. BC2, BasDir, or BaseDir/Beyond Compare 2 i.e. the search candidate</param>
    public static string FindBestMatch(string source, string target)
    {
        // Both the source and target walks stop after four levels, counting the starting
        // directory, or earlier at the filesystem root.
        const int maxDepth = 4; // We want to find the root folder containing our files

        if (!Directory.Exists(source))
        {
            throw new DirectoryNotFoundException("Source not found: " + source);
        }
        if (!Directory.Exists(target))
        {
            throw new DirectoryNotFoundException("Target not found: " + target);
        }

        // If target is empty, source is the best match
        if (Directory.GetDirectories(target).Length == 0)
        {
            // With no subdirectories in the target there is nothing to compare against, so the
            // source is returned unchanged.
            return source;
        }

        // We have content of some type. Determine if we have a structure of directories that mimic the input files
        bool isDirectory = false;
        if (Directory.GetDirectories(source).Length > 0)
        {
            isDirectory = true;
        }
        else
        {
            var parentPath = Directory.GetParent(source);
            // A leaf source still counts as structured when its parent's only subdirectory is the
            // source itself.
            if (parentPath != null && Directory.GetDirectories(parentPath.FullName).Length == 1)
            {
                // This is a directory with a single subdirectory, which we can use as the source
                isDirectory = true;
            }
        }

        // Source has no real data
        if (!isDirectory)
        {
            return source;
        }

        // We have a directory structure, so we can search for the best match

        // Combine files and directories into breadcrumbs
        var pathMin = source;
        var sourceDirs = new List<DirectoryInfo>();
        var currentDir = new DirectoryInfo(source);
        for (int i = 0; i < maxDepth && currentDir is not null; currentDir = currentDir.Parent, i++)
        {
            // The path min is the path we want to coalesce to.
            // Basically, we don't want to put this directory, e.g. "extractthis/game/game", into "installhere".
            // We want to instead strip off the "game" directory so it's installed as  "extractthis/game" in "installhere/game"
            if (currentDir.FullName.Equals(pathMin, StringComparison.OrdinalIgnoreCase) || currentDir.GetDirectories().Length > 0)
            {
                // The starting directory is always kept, even as a leaf; ancestors are kept only
                // when they have subdirectories to compare.
                sourceDirs.Add(currentDir);
            }
        }

        // Get the target directories
        var targetDirs = new List<DirectoryInfo>();
        currentDir = new DirectoryInfo(target);
        for (int i = 0; i < maxDepth && currentDir is not null; currentDir = currentDir.Parent, i++)
        {
            if (currentDir.GetDirectories().Length > 0)
            {
                targetDirs.Add(currentDir);
            }
        }

        // Compare the directories from the source and target to see if they have the same names
        foreach (DirectoryInfo sourceDir in sourceDirs)
        {
            // Source levels are tried nearest first, so the deepest matching level wins over any
            // ancestor.
            var sourceDirSet = sourceDir.GetDirectories().Select(d => d.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var targetDir in targetDirs)
            {
                var targetDirSet = targetDir.GetDirectories().Select(d => d.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Name sets must be equal, not just overlap; for example {Data, Bin} matches {bin,
                // data} but not {Data, Bin, Logs}.
                if (sourceDirSet.SetEquals(targetDirSet))
                {
                    // We found a match
                    return sourceDir.FullName;
                }
            }
        }

        // We didn't find a match, so we return the original source
        return source;
    }
}
