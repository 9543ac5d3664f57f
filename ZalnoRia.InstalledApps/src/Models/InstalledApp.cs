/*
 * Extends an uninstall registry entry with details taken from the app's executable. Setting
 * InstallExecutable resets the association confidence when the path changes and reads the file's
 * version info, whose setter then fills AppExecVersion and AppExecProductVersion.
 * ProcessControlExecutable exposes that path only at Trusted confidence. The InstallLocation and
 * InstallDate setters normalise or parse their value before storing it in the base entry.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using ZalnoRia.Core;
using ZalnoRia.Core.Common;
using ZalnoRia.Core.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ZalnoRia.InstalledApps.Models
{
    public class InstalledApp : UninstallRegKey, IInstalledApp
    {
        public MsixOrigin MsixOrigin { get; set; } = MsixOrigin.Unknown;
        public Core.Common.InstallPackage.MsixRegistrationScope MsixRegistrationScope { get; set; } = default;
        public InstalledApp()
        {
            // Every text field starts as an empty string, so until it is assigned, ToString
            // returns "" rather than the type name.
            ProductID = Readme = string.Empty;
            URLUpdateInfo = URLInfoAbout = HelpTelephone = HelpLink = Comments = Contact = Publisher =
            ParentKeyName = ParentDisplayName = QuietUninstallString = UninstallString = ModifyPath =
            InstallSource = InstallLocation = ReleaseType = RegCompany = RegOwner = DisplayName =
            DisplayIcon = InstallDate = AppName = string.Empty;
            Platform = PlatformType.Undefined;
        }
        public Version? AppExecVersion { get; set; }
        public Version? AppExecProductVersion { get; set; }
        public string? DisplayNameVersion { get; set; }

        public string AppIconFile { get; set; } = null!;
        public int AppIconFileIndex { get; set; }


        /// <summary>
        /// Because this hides the base property with new, code holding an UninstallRegKey reference
        /// writes the base value directly and skips this normalisation.
        /// </summary>
        public new string? InstallLocation
        {
            get => base.InstallLocation;
            set
            {
                // Removes every quote and all trailing backslashes, so "C:\Tools\" becomes
                // C:\Tools; a null value stays null.
                base.InstallLocation = value == null ? null : value.Replace("\"", string.Empty).TrimEnd('\\');
            }
        }
        private string? _installExecutable = null!;
        public string? InstallExecutable
        {
            get => _installExecutable;
            set
            {
                // Confidence is reset only when the path actually changes; a blank path drops it
                // to NotEstimated and any other new path sets it to Provider, overwriting a
                // higher level set earlier.
                if (!_installExecutable.EqualsX(value)) this.ExecutableAssociationConfidence = string.IsNullOrWhiteSpace(value) ? ExecutableAssociationConfidence.NotEstimated : ExecutableAssociationConfidence.Provider;
                _installExecutable = value;
                // A null path gives null version info, which also clears both AppExecVersion
                // values through the setter below.
                ExecutableVersionInfo = _installExecutable?.GetVersionInfo();
            }
        }

        public FileVersionInfo? ExecutableVersionInfo
        {
            get => _executableVersionInfo;
            // The private setter keeps both derived versions in step with the same version info.
            private set
            {
                _executableVersionInfo = value;
                AppExecVersion = _executableVersionInfo?.GetFileVersion();
                AppExecProductVersion = _executableVersionInfo?.GetFileVersion(false, true);
            }
        }

        private FileVersionInfo? _executableVersionInfo;

        public string? InstallExecutableWorkingDirectory { get; set; } = null;
        public ExecutableAssociationConfidence ExecutableAssociationConfidence { get; set; } = ExecutableAssociationConfidence.NotEstimated;
        /// <summary>
        /// The InstallExecutable setter only ever assigns Provider or NotEstimated, so this returns
        /// a path only after Trusted is set on ExecutableAssociationConfidence directly.
        /// </summary>
        public string? ProcessControlExecutable => ExecutableAssociationConfidence is ExecutableAssociationConfidence.Trusted ? InstallExecutable : null;
        public new string? InstallDate
        {
            get => base.InstallDate;
            set
            {
                // An unchanged value returns early, so InstallDateTime is not parsed again; the
                // comparison is ordinal string equality.
                if (value == base.InstallDate) return;
                base.InstallDate = value;
                // A null date clears InstallDateTime.
                InstallDateTime = value?.UniversalParseDate();
            }
        }
        public string? InstallerKeyName { get; set; }
        public string? InstallerGuid { get; set; }
        public bool InstallerGuidFromKeyName { get; set; }
        public bool IsMsix { get; set; }
        public string? PackageFamilyName { get; set; }
        public override string ToString() => this.DisplayName ?? GetType().Name;
    }
}
