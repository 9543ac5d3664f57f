using System;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.FileIO;

namespace FENDANIA.App.UI.Operations;

/// <summary>
/// Describes a deterministic portable app removal result.
/// </summary>
public sealed record PortableRemovalResult(
    bool Succeeded,
    PortableRemovalFailure Failure,
    Exception? Exception = null)
{
    /// <summary>Represents a successful removal.</summary>
    public static PortableRemovalResult Success { get; } =
        new(Succeeded: true, Failure: PortableRemovalFailure.None);
}

/// <summary>
/// Removes a portable application executable and removes its install directory
/// only when that directory is left empty.
/// </summary>
public sealed class PortableAppRemoval
{
    private readonly IPortableRecycleBin _recycleBin;

    /// <summary>
    /// Initializes removal with the Windows Recycle Bin.
    /// </summary>
    public PortableAppRemoval()
        : this(new WindowsShellPortableRecycleBin())
    {
    }

    internal PortableAppRemoval(IPortableRecycleBin recycleBin)
        => _recycleBin = recycleBin ?? throw new ArgumentNullException(nameof(recycleBin));

    /// <summary>
    /// Removes <paramref name="executable"/> and then preserves or removes only an empty directory.
    /// </summary>
    /// <param name="executable">The executable filename reported by installed-app discovery.</param>
    /// <param name="installLocation">The discovered install directory, if any.</param>
    /// <param name="disposition">The recoverability requested by the install record.</param>
    /// <returns>The removal outcome.</returns>
    public PortableRemovalResult Remove(
        string? executable,
        string? installLocation,
        PortableRemovalDisposition disposition)
    {
        // A blank or missing executable is reported as not found rather than thrown, so callers
        // get one result type for every outcome.
        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
        {
            return new(
                Succeeded: false,
                Failure: PortableRemovalFailure.ExecutableNotFound);
        }

        try
        {
            // Any disposition other than RecycleBin deletes permanently.
            if (disposition == PortableRemovalDisposition.RecycleBin)
                _recycleBin.RecycleFile(executable);
            else
                File.Delete(executable);
        }
        catch (Exception ex)
        {
            // The folder is left untouched when the executable could not be removed.
            return new(
                Succeeded: false,
                Failure: PortableRemovalFailure.ExecutableRemovalFailed,
                Exception: ex);
        }

        // A missing or blank install location still counts as success, because the executable
        // itself is gone.
        if (string.IsNullOrWhiteSpace(installLocation) || !Directory.Exists(installLocation))
            return PortableRemovalResult.Success;

        try
        {
            // The folder is kept whenever anything remains in it, including hidden files and
            // subfolders, so only an empty directory is ever removed.
            if (Directory.EnumerateFileSystemEntries(installLocation).Any())
                return PortableRemovalResult.Success;

            if (disposition == PortableRemovalDisposition.RecycleBin)
                _recycleBin.RecycleDirectory(installLocation);
            else
                Directory.Delete(installLocation);
        }
        catch (Exception ex)
        {
            // By this point the executable is already removed; this failure reports only the
            // folder step.
            return new(
                Succeeded: false,
                Failure: PortableRemovalFailure.InstallFolderRemovalFailed,
                Exception: ex);
        }

        return PortableRemovalResult.Success;
    }

    /// <summary>
    /// Uses Visual Basic's shell-backed file operations so Windows owns Recycle Bin compatibility.
    /// </summary>
    private sealed class WindowsShellPortableRecycleBin : IPortableRecycleBin
    {
        /// <summary>
        /// Errors may show a shell dialog; a user cancel is raised as an exception so it lands in
        /// the caller's catch.
        /// </summary>
        public void RecycleFile(string path)
            => FileSystem.DeleteFile(
                path,
                UIOption.OnlyErrorDialogs,
                RecycleOption.SendToRecycleBin,
                UICancelOption.ThrowException);

        public void RecycleDirectory(string path)
            => FileSystem.DeleteDirectory(
                path,
                UIOption.OnlyErrorDialogs,
                RecycleOption.SendToRecycleBin,
                UICancelOption.ThrowException);
    }
}
