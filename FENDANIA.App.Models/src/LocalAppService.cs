using ZalnoRia.Core;
using ZalnoRia.Core.Common.Json;
using ZalnoRia.InstalledApps.Models;
using ZalnoRia.InstalledApps.Services;
using FENDANIA.Models.Shared;
using System.Diagnostics;
using System.Text.Json;

namespace FENDANIA.App.Models;

public static class LocalAppService
{
    private static readonly JsonSerializerOptions JsonSerializerSettings = JsonHelper.DefaultJsonSerializer;

    static LocalAppService()
    {
        // Settings live in the per-user local folder. A file left in the shared storage folder is
        // moved there once, only if no per-user file exists yet.
        AppSettingsFile = Path.Combine(AppVariables.AppUserLocalStorageFolder, "LocalAppSettings.json");
        var oldFile = AppVariables.AppStorageFolder + @"\LocalAppSettings.json";
        if (FileHelper.FileExists(oldFile, false) && !FileHelper.FileExists(AppSettingsFile, false))
        {
            FileHelper.MoveFile(oldFile, AppSettingsFile, true);
        }
        Refresh();
    }

    public static string AppSettingsFile { get; }

    public static LocalAppsSettings AppsSettings { get; } = new LocalAppsSettings();

    public static void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(AppsSettings, JsonSerializerSettings);
            FileHelper.WriteFileContent(AppSettingsFile, json);
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
        }
    }

    /// <summary>
    /// Finds or adds the app's entry and gives it to the app as its AppSettings.
    /// </summary>
    public static LocalAppSettings GetOrAddAppSettings(this IUpdateSWInstaller install)
    {
        // When there are no settings, a throwaway list is used, so anything added to it is not
        // kept by Save.
        var apps = AppsSettings?.Apps ?? new List<LocalAppSettings>(0);
        var appSettings = LocalAppSettings.GetOrAddAppSettings(apps, install)!;
        if (!ReferenceEquals(install.AppSettings, appSettings))
        {
            install.AppSettings = appSettings;
        }
        return appSettings;
    }

    private static void Refresh()
    {
        if (FileHelper.FileExists(AppSettingsFile, false))
        {
            try
            {
                var content = FileHelper.ReadFileContent(AppSettingsFile);
                if (string.IsNullOrEmpty(content))
                {
                    return;
                }
                var settings = JsonSerializer.Deserialize<LocalAppsSettings>(content, JsonSerializerSettings);
                if (settings != null)
                {
                    // Values are copied into the existing instance because AppsSettings is
                    // get-only and may already be referenced.
                    AppsSettings.SystemBootTime = settings.SystemBootTime;
                    AppsSettings.Apps = settings.Apps;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            // Boot time is estimated as now minus uptime. It shifts slightly between runs, so only
            // an estimate later by more than a minute means a reboot.
            var timeSinceStartup = TimeSpan.FromMilliseconds(Environment.TickCount64);
            var currentTime = DateTime.Now;

            // Calculate system startup time
            var systemBootTime = currentTime.Subtract(timeSinceStartup);
            // On first run the current boot time is recorded, so pending-restart flags are not
            // cleared.
            if (AppsSettings.SystemBootTime == null)
            {
                AppsSettings.SystemBootTime = systemBootTime;
            }

            // A boot more than a minute later than the stored one means the machine restarted, so
            // every pending restart flag is cleared. The new boot time is kept, so the next Save stores it and a
            // later start without a restart keeps the flags set since.
            if (systemBootTime > AppsSettings.SystemBootTime + TimeSpan.FromMinutes(1))
            {
                foreach (var item in AppsSettings.Apps)
                {
                    item.RestartRequired = false;
                }
                AppsSettings.SystemBootTime = systemBootTime;
            }
        }
    }
}
