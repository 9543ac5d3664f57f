using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

using ZalnoRia.Core.Windows.Configuration;
using ZalnoRia.Core.Windows.IO;
using ZalnoRia.Core.WPF;

using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI.ViewModels
{

    public class SettingService
    {

        private const string UserSettingsSection = "UserSettings";
        private const string AppSettingsSection = "AppSettings";

        private readonly IniSettings _appIni;
        private IniSettings _iniUser;


        public SettingService()
        {
            // For example, an executable "tool.exe" gives "tool.ini" in the same folder.
            var iniFilePath = AppStartupInfo.ExecutablePath.ChangeFileExtension("ini");
            _appIni = new IniSettings(iniFilePath);
            try
            {
                InitUserSettingsIni();
            }
            catch (Exception ex)
            {
                // Falling back to the shared file keeps _iniUser non-null, so GetUserSetting still
                // works after a load failure; the error is shown but not rethrown.
                _iniUser = new IniSettings(_appIni.SettingsFile);
                ex.ShowErrorMessageBox(true, "Error loading user settings");
            }
        }


        /// <summary>
        /// Tells the compiler that _iniUser is assigned once this returns, so the constructor needs
        /// no null check on the success path.
        /// </summary>
        [MemberNotNull(nameof(_iniUser))]
        private string InitUserSettingsIni()
        {
            var userSettingsLocation = _appIni.GetValue(AppSettingsSection, "UserSettingsLocation", 0);
            var userSettingsPath = _appIni.SettingsFile;
            // 0 is also the default when the key is absent, which selects the per-user file; any
            // other value keeps the shared INI.
            if (userSettingsLocation == 0)
                userSettingsPath = Path.Combine(AppVariables.AppUserLocalStorageFolder, AppStartupInfo.ExecutableName.ChangeFileExtension("ini"));

            if (!FileHelper.DirectoryExists(userSettingsPath, false))
                FileHelper.CreateDirectory(userSettingsPath.GetDirectoryPath());

            _iniUser = new IniSettings(userSettingsPath);
            return userSettingsPath;
        }


        public T GetUserSetting<T>(string key, T defaultValue)
        {
            return _iniUser.GetValue(UserSettingsSection, key, defaultValue);
        }


        public T GetAppSetting<T>(string key, T defaultValue)
        {
            return _appIni.GetValue(AppSettingsSection, key, defaultValue);
        }



    }
}
