/*
 * Settings provider that keeps each setting as an appSettings entry in its own configuration file.
 * The file lives in the given settings directory, or else in a folder named after the application
 * under the local application data folder, and the folder is created on first use. Reads open the
 * file once per property and fall back to the property's default value when the file or the entry
 * is absent. Writes open the file, add or update the entry, and save.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;

namespace ZalnoRia.Core.WPF.Utils
{
    public class CustomAppSettingsProvider : LocalFileSettingsProvider
    {
        private const string providerName = "CustomSettingsProvider";
        private readonly string _applicationName;
        private readonly string _configFileName;
        private readonly string? _settingsDirectory;

        public CustomAppSettingsProvider(string applicationName, string configFileName, string? settingsDirectory = null)
        {
            if (settingsDirectory != null)
            {
                // A supplied directory must not be empty or whitespace; null selects the local
                // application data default.
                ArgumentException.ThrowIfNullOrWhiteSpace(settingsDirectory);
            }
            _applicationName = applicationName;
            _configFileName = configFileName;
            // Resolved to a full path once here, so a later change of the current directory does
            // not move the file.
            _settingsDirectory = settingsDirectory is null ? null : Path.GetFullPath(settingsDirectory);
            Initialize(providerName, null);
        }

        public override string ApplicationName {
            get { return _applicationName; }
            // Assignments are ignored, so the name passed to the constructor always decides the
            // default folder.
            set { } 
        }

        public override void Initialize(string? name, NameValueCollection values)
        {
            // A null name falls back to the provider's own name.
            base.Initialize(name ?? providerName, values);
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection properties)
        {
            // Get settings from the custom file
            var settingsCollection = new SettingsPropertyValueCollection();

            foreach (SettingsProperty setting in properties)
            {
                var value = new SettingsPropertyValue(setting)
                {
                    IsDirty = false,
                    SerializedValue = GetSetting(setting)
                };
                settingsCollection.Add(value);
            }

            return settingsCollection;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection values)
        {
            // Save settings to the custom file
            foreach (SettingsPropertyValue value in values)
            {
                SaveSetting(value.Property, value.SerializedValue);
            }
        }

        private object GetSetting(SettingsProperty setting)
        {
            var customPath = GetCustomSettingsFilePath();
            if (File.Exists(customPath))
            {
                var configFile = new ExeConfigurationFileMap { ExeConfigFilename = customPath };
                var config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);

                if (config.AppSettings.Settings[setting.Name] is not null)
                {
                    return config.AppSettings.Settings[setting.Name].Value;
                }
            }

            // Used both when the file does not exist yet and when it lacks this key.
            return setting.DefaultValue;
        }

        private void SaveSetting(SettingsProperty setting, object value)
        {
            var customPath = GetCustomSettingsFilePath();
   
            var configFile = new ExeConfigurationFileMap { ExeConfigFilename = customPath };
            var config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);

            if (config.AppSettings.Settings[setting.Name] is null)
            {
                // value?.ToString() turns a null value into a null entry value rather than
                // throwing.
                config.AppSettings.Settings.Add(setting.Name, value?.ToString());
            }
            else
            {
                config.AppSettings.Settings[setting.Name].Value = value?.ToString();
            }

            // Only properties that changed are written.
            config.Save(ConfigurationSaveMode.Modified);
        }

        private string GetCustomSettingsFilePath()
        {
            var settingsDir = _settingsDirectory
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), this.ApplicationName);

            // Because the folder is created here, even a read creates it.
            if (!Directory.Exists(settingsDir))
            {
                Directory.CreateDirectory(settingsDir);
            }

            return Path.Combine(settingsDir, _configFileName);
        }
    }
}
