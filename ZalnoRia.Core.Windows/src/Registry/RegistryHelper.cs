using System.Diagnostics;

namespace ZalnoRia.Core.Windows.Registry;

public static class RegistryHelper
{
    /// <summary>
    /// Exports a key given by its full path ("HKEY_LOCAL_MACHINE\Software\…") with its subkeys to a
    /// .reg file through reg.exe, creating the file's folder first. False when reg.exe reports a
    /// failure, for example a key that doesn't exist.
    /// </summary>
    public static bool ExportKey(string keyPath, string exportFile, bool overwrite)
    {
        var folder = Path.GetDirectoryName(exportFile);
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);

        var startInfo = new ProcessStartInfo("reg.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        startInfo.ArgumentList.Add("export");
        startInfo.ArgumentList.Add(keyPath);
        startInfo.ArgumentList.Add(exportFile);
        // Without /y reg.exe would ask before replacing an existing file.
        if (overwrite)
            startInfo.ArgumentList.Add("/y");

        using var process = Process.Start(startInfo);
        if (process is null)
            return false;
        process.WaitForExit();
        return process.ExitCode == 0;
    }
}
