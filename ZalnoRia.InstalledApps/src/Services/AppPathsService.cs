/*
 * Gathers executables Windows knows of into an AppPathCollection and keeps it in a JSON cache
 * file. GetCache loads the file. GetAppPathsList builds a registry-only list on demand when the
 * current one is empty. RefreshAppPathsAsync lets one refresh run at a time: it builds on the
 * thread pool, swaps in the new list, writes the cache and raises AppPathsDirty. Build walks HKLM
 * and then HKCU, but only on Windows, and background builds also parse .lnk files with the nested
 * ShellLink reader. Every candidate goes through TryAdd, which keeps only rooted executable paths.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ZalnoRia.Core;
using ZalnoRia.InstalledApps.Models;

namespace ZalnoRia.InstalledApps.Services;

/// <summary>
/// Collects the executables Windows knows of, with the evidence that names them: App Paths and
/// open-with registrations and the Run key (an ordinary refresh), plus the desktop, Start menu and
/// pinned-taskbar shortcuts (a background refresh). The collection is kept in a JSON cache file.
/// </summary>
public sealed class AppPathsService(ILogger logger) : IAppPathsService
{
    private const string AppPathsKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApplicationsKey = @"Software\Classes\Applications";

    // AppPath.Files has no public setter: each cached folder's files are read into the dictionary it makes.
    private static readonly JsonSerializerOptions CacheReadOptions = new() { PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate };

    /// <summary>
    /// One slot, so a second refresh waits until the first has swapped in its list and released the
    /// gate.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Replaced with a freshly built collection rather than edited in place.
    /// </summary>
    private AppPathCollection _appPathsList = [];
    private bool _disposed;

    public event EventHandler? AppPathsDirty;

    public string CacheFileName { get; set; } = Path.Combine(Path.GetTempPath(), "AppPaths.json");

    public AppPathCollection AppPathsList => _appPathsList;

    public bool GetCache()
    {
        // A missing file returns false with no log. An unreadable or malformed file logs a
        // warning, returns false and leaves the current list as it was.
        if (!File.Exists(CacheFileName))
            return false;

        try
        {
            // A JSON literal null gives an empty collection, and the call still reports true.
            _appPathsList = JsonSerializer.Deserialize<AppPathCollection>(File.ReadAllText(CacheFileName), CacheReadOptions) ?? [];
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            logger.LogWarning(ex, "The App Paths cache {CacheFile} could not be read.", CacheFileName);
            return false;
        }
    }

    public AppPathCollection GetAppPathsList()
    {
        // An empty list also covers a cache or build that found nothing, so such calls rebuild
        // every time.
        if (_appPathsList.Count == 0)
            _appPathsList = Build(AppPathsRefreshPriority.Ordinary);
        return _appPathsList;
    }

    public async Task RefreshAppPathsAsync(AppPathsRefreshPriority priority = AppPathsRefreshPriority.Ordinary)
    {
        await _refreshGate.WaitAsync();
        try
        {
            var list = await Task.Run(() => Build(priority));
            // Dispose during the build throws the result away, so no cache write or event follows.
            if (_disposed)
                return;

            _appPathsList = list;
            SaveCache(list);
            // Raised only after both the in-memory list and the cache file hold the new result.
            AppPathsDirty?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _refreshGate.Dispose();
    }

    private void SaveCache(AppPathCollection list)
    {
        try
        {
            // GetFullPath gives a bare name such as AppPaths.json a directory, resolved against
            // the current directory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(CacheFileName))!);
            File.WriteAllText(CacheFileName, JsonSerializer.Serialize(list));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "The App Paths cache {CacheFile} could not be written.", CacheFileName);
        }
    }

    private AppPathCollection Build(AppPathsRefreshPriority priority)
    {
        var list = new AppPathCollection();
        if (OperatingSystem.IsWindows())
        {
            // Per hive, all three registry sources are read, machine-wide before per-user.
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                AddAppPathsRegistry(list, hive);
                AddCommands(list, hive, RunKey, AppPathSource.RunRegistry);
                AddOpenWithHandlers(list, hive);
            }
        }

        if (priority == AppPathsRefreshPriority.Background)
        {
            // Only background builds scan shortcuts, covering the per-user and common desktop and
            // Start menu folders.
            AddShortcuts(list, AppPathSource.DesktopLink, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory);
            AddShortcuts(list, AppPathSource.StartMenuLink, Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.CommonStartMenu);
            var pinned = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");
            AddShortcuts(list, AppPathSource.PinnedTaskbar, [pinned]);
        }

        return list;
    }

    private void TryAdd(AppPathCollection list, string? shortcut, string? command, string? workingDirectory, AppPathSource source)
    {
        // The command line is split into an executable and its arguments. Bare names such as
        // notepad.exe fail the rooted check and are dropped.
        var executable = command.GetFilePath(out var arguments);
        if (string.IsNullOrWhiteSpace(executable) || !Path.IsPathRooted(executable))
            return;

        try
        {
            // Null shortcut and arguments become empty strings. If the collection refuses the
            // entry with CoreException, it is logged at debug level and skipped.
            list.Add(shortcut ?? string.Empty, executable, arguments ?? string.Empty, Path.GetDirectoryName(executable) ?? string.Empty, workingDirectory, source);
        }
        catch (CoreException ex)
        {
            logger.LogDebug(ex, "App path {Executable} was passed over.", executable);
        }
    }

    /// <summary>Each App Paths entry names an executable by its default value.</summary>
    private void AddAppPathsRegistry(AppPathCollection list, RegistryKey hive)
    {
        using var appPaths = hive.OpenSubKey(AppPathsKey);
        // A missing key yields no names, so nothing is added.
        foreach (var name in appPaths?.GetSubKeyNames() ?? [])
        {
            using var entry = appPaths!.OpenSubKey(name);
            // The default value names the executable, and the optional Path value becomes the
            // working directory.
            TryAdd(list, null, entry?.GetValue(null) as string, entry?.GetValue("Path") as string, AppPathSource.AppPathsRegistry);
        }
    }

    private void AddCommands(AppPathCollection list, RegistryKey hive, string keyPath, AppPathSource source)
    {
        using var key = hive.OpenSubKey(keyPath);
        // Each value is taken as a command line. A non-string value becomes null and is rejected
        // by TryAdd.
        foreach (var name in key?.GetValueNames() ?? [])
            TryAdd(list, null, key!.GetValue(name) as string, null, source);
    }

    /// <summary>Programs registered to open files: Applications\&lt;exe&gt;\shell\open\command.</summary>
    private void AddOpenWithHandlers(AppPathCollection list, RegistryKey hive)
    {
        using var applications = hive.OpenSubKey(ApplicationsKey);
        foreach (var name in applications?.GetSubKeyNames() ?? [])
        {
            // For example, the default value of Applications\app.exe\shell\open\command.
            using var command = applications!.OpenSubKey(name + @"\shell\open\command");
            TryAdd(list, null, command?.GetValue(null) as string, null, AppPathSource.OpenWithHandler);
        }
    }

    private void AddShortcuts(AppPathCollection list, AppPathSource source, params Environment.SpecialFolder[] folders)
        => AddShortcuts(list, source, folders.Select(Environment.GetFolderPath).ToArray());

    private void AddShortcuts(AppPathCollection list, AppPathSource source, string[] folders)
    {
        foreach (var folder in folders.Where(Directory.Exists))
        {
            // IgnoreInaccessible skips unreadable subfolders instead of ending the whole
            // enumeration.
            var links = Directory.EnumerateFiles(folder, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true });
            foreach (var link in links)
            {
                if (ShellLink.TryRead(link, out var target, out var arguments, out var workingDirectory))
                    TryAdd(list, link, $"\"{target}\" {arguments}", workingDirectory, source);
            }
        }
    }

    /// <summary>
    /// Reads the target, arguments and working folder of a shell link (.lnk) file, following the
    /// Shell Link binary format: header, optional ID list, link info (local base path) and the
    /// counted strings.
    /// </summary>
    internal static class ShellLink
    {
        /// <summary>
        /// Bits of the LinkFlags field in the header.
        /// </summary>
        private const int HasLinkTargetIdList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasRelativePath = 0x8,
            HasWorkingDir = 0x10, HasArguments = 0x20, IsUnicode = 0x80;

        public static bool TryRead(string linkFile, out string target, out string? arguments, out string? workingDirectory)
        {
            target = string.Empty;
            arguments = workingDirectory = null;
            try
            {
                var data = File.ReadAllBytes(linkFile);
                // The header is 0x4C (76) bytes, and its first field must hold that same size.
                if (data.Length < 0x4C || BitConverter.ToInt32(data, 0) != 0x4C)
                    return false;

                // LinkFlags sits at offset 0x14 of the header.
                var flags = BitConverter.ToInt32(data, 0x14);
                var position = 0x4C;
                if ((flags & HasLinkTargetIdList) != 0)
                    position += 2 + BitConverter.ToUInt16(data, position);

                string? basePath = null;
                if ((flags & HasLinkInfo) != 0)
                {
                    // LinkInfo fields: total size at +0, flags at +8, the local base path offset
                    // at +16 and the common path suffix offset at +24, all relative to the start
                    // of LinkInfo.
                    var infoSize = BitConverter.ToInt32(data, position);
                    var infoFlags = BitConverter.ToInt32(data, position + 8);
                    // Bit 0 says a volume ID and local base path are present.
                    if ((infoFlags & 0x1) != 0)
                    {
                        basePath = ReadNullTerminated(data, position + BitConverter.ToInt32(data, position + 16));
                        var suffix = ReadNullTerminated(data, position + BitConverter.ToInt32(data, position + 24));
                        basePath += suffix;
                    }
                    // The whole LinkInfo block is skipped whether or not a path was read from it.
                    position += infoSize;
                }

                var unicode = (flags & IsUnicode) != 0;
                string? relativePath = null;
                if ((flags & HasName) != 0)
                    ReadCounted(data, ref position, unicode);
                if ((flags & HasRelativePath) != 0)
                    relativePath = ReadCounted(data, ref position, unicode);
                if ((flags & HasWorkingDir) != 0)
                    workingDirectory = ReadCounted(data, ref position, unicode);
                if ((flags & HasArguments) != 0)
                    arguments = ReadCounted(data, ref position, unicode);

                // The local base path wins. Otherwise the relative path is resolved against the
                // link's folder, so C:\Menu\a.lnk holding ..\bin\a.exe gives C:\bin\a.exe.
                target = !string.IsNullOrEmpty(basePath)
                    ? basePath
                    : relativePath is null ? string.Empty : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(linkFile)!, relativePath));
                // False when neither a base path nor a relative path was found.
                return target.Length > 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return false;
            }
        }

        private static string ReadNullTerminated(byte[] data, int offset)
        {
            // With no terminator, the string runs to the end of the data.
            var end = Array.IndexOf(data, (byte)0, offset);
            return Encoding.Latin1.GetString(data, offset, (end < 0 ? data.Length : end) - offset);
        }

        private static string ReadCounted(byte[] data, ref int position, bool unicode)
        {
            // The count is in characters, so in Unicode mode a count of 5 reads 10 bytes and
            // advances the position by 12.
            int count = BitConverter.ToUInt16(data, position);
            var length = unicode ? count * 2 : count;
            var text = (unicode ? Encoding.Unicode : Encoding.Latin1).GetString(data, position + 2, length);
            position += 2 + length;
            return text;
        }
    }
}
