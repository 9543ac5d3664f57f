/*
 * Opens files and folder locations through shell execution. ResolveLocationTarget falls back from
 * a missing path to its parent directory. It opens directories directly; otherwise it asks
 * explorer.exe to select the item.
 */
using System.Diagnostics;


namespace ZalnoRia.Core.Windows.Helpers;

public static class ShellHelper
{
    public static ShellTarget ResolveLocationTarget(string path)
    {
        var target = path ?? string.Empty;
        // Example: a missing file inside an existing folder resolves to that folder.
        if (!FileHelper.DirectoryOrFileExists(target) && FileHelper.DirectoryExists(target.GetDirectoryPath()))
            target = target.GetDirectoryPath();

        return FileHelper.DirectoryExists(target)
            ? new ShellTarget(target)
            : new ShellTarget("explorer.exe", "/select, \"" + target + "\"");
    }

    public static void OpenLocation(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        var target = ResolveLocationTarget(path);
        Open(target.FileName, target.Arguments);
    }

    public static void OpenFile(string path, string? arguments = null) => Open(path, arguments);

    private static void Open(string target, string? arguments)
    {
        if (string.IsNullOrWhiteSpace(target))
            return;

        var processStartInfo = new ProcessStartInfo
        {
            FileName = target,
            Arguments = arguments ?? string.Empty,
            UseShellExecute = true
        };

        // The process handle is released immediately, and the call does not wait for the process.
        Process.Start(processStartInfo)?.Dispose();
    }
}
