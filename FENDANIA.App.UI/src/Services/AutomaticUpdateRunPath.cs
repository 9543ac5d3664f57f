using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

public static class AutomaticUpdateRunPath
{
    public const string ExecutableName = "QuickInstaller.exe";

    public const string RetiredExecutableName = "QuickInstaller.ScheduledUpdateCoordinator.exe";

    public static string FromApplicationDirectory(string applicationDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationDirectory);
        return Path.GetFullPath(Path.Combine(applicationDirectory, ExecutableName));
    }

    /// <summary>
    /// Installed always gets QuickInstaller.exe in the given directory and ignores
    /// applicationExecutablePath, though that path must still be non-blank.
    /// </summary>
    public static string ForEdition(
        ScheduledEdition edition,
        string applicationDirectory,
        string applicationExecutablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationExecutablePath);
        var directory = Path.GetFullPath(applicationDirectory);
        var executable = Path.GetFullPath(applicationExecutablePath);
        if (edition == ScheduledEdition.Installed)
        {
            return FromApplicationDirectory(directory);
        }

        if (edition != ScheduledEdition.Portable)
        {
            throw new ArgumentOutOfRangeException(nameof(edition));
        }

        // For Portable, the running executable must be named QuickInstaller.exe (case-insensitive) and
        // sit directly in the application directory. A subfolder or a renamed copy throws.
        if (!Path.GetFileName(executable).Equals(
                ExecutableName,
                StringComparison.OrdinalIgnoreCase)
            || !Path.GetDirectoryName(executable)!.Equals(
                Path.TrimEndingDirectorySeparator(directory),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Automatic updates must target the current QuickInstaller executable and folder.");
        }

        return executable;
    }
}
