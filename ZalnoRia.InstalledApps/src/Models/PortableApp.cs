/*
 * Models a standalone executable with no installer entry. Setting InstallExecutable sets off a
 * chain of updates. The directory becomes InstallLocation, the file's version info sets
 * DisplayVersion, and that fills DisplayVersionFull and MatchVersion; the name and version are
 * then set from the executable. Platform is resolved only when SetPlatform is called. IsPortable
 * is always true, while IsCurrentUser and IsMsi are always false.
 */
using System.Diagnostics;
using ZalnoRia.Core;
using ZalnoRia.Core.Common;
using ZalnoRia.Core.Common.IO;
using Microsoft.Extensions.Logging;

namespace ZalnoRia.InstalledApps.Models
{
    public class PortableApp : ILocalApp
    {
        public PortableApp(string exeFile)
        {
            // Assigning through the property rather than the field runs the whole chain of updates
            // at construction.
            InstallExecutable = exeFile;
        }
        public bool IsPortable { get; } = true;
        public string AppName { get; set; } = null!;
        public string? DisplayName { get; set; }
        public long AppSize { get; set; }
        public int Language { get; set; }
        private string? _displayVersion;
        public string? DisplayVersion
        {
            get => _displayVersion;
            set
            {
                _displayVersion = value;
                DisplayVersionFull = _displayVersion.ToVersion(true);
                // MatchVersion is reset to the parsed display version each time DisplayVersion is
                // assigned.
                MatchVersion = DisplayVersionFull;
            }
        }
        public Version? DisplayVersionFull { get; private set; }
        public Version? MatchVersion { get; private set; }
        public string? InstallLocation { get; set; }
        public string? InstallExecutable
        {
            get => _installExecutable;
            set
            {
                _installExecutable = value!;
                InstallLocation = _installExecutable.GetDirectoryPath();
                ExecutableVersionInfo = _installExecutable?.GetVersionInfo();
                // Runs last, after InstallLocation and the version info have been filled from the
                // new path.
                this.SetDisplayNameAndVersionFromExecutable(false);
            }
        }
        public FileVersionInfo? ExecutableVersionInfo
        {
            get => _executableVersionInfo;
            private set
            {
                _executableVersionInfo = value;
                // Assigning through DisplayVersion rather than its field keeps DisplayVersionFull
                // and MatchVersion in step.
                DisplayVersion = _executableVersionInfo?.GetFileVersion()?.ToString();
            }
        }
        public PlatformType Platform { get; set; } = PlatformType.Undefined;
        public string? Publisher { get; set; }
        public string? Comments { get; set; }

        public bool IsCurrentUser { get; } = false;
        public DateTime? InstallDateTime { get; set; }

        public bool IsMsi { get; } = false;
        public void SetPlatform(ILogger logger)
        {
            // The cast makes the call go through the ILocalApp view of this object.
            Platform = (this as ILocalApp).GetPlatformType(logger);
        }
        public override string ToString() => this.DisplayName ?? GetType().Name;
        private string? _installExecutable;
        private FileVersionInfo? _executableVersionInfo;
    }
}
