/*
 * Models one installed application from its uninstall registry data: registry values, size,
 * install date, executable confidence and whether its source is still present. A detached staging
 * copy is made without a registry key handle and later merged back by the two Apply…OutcomeCore
 * overrides. The observed-values merge records the names of changed properties in an
 * ObservedValuesDelta. JSON reading is bracketed by OnDeserializing and OnDeserialized, so
 * confidence is normalized only after InstallExecutable has been read. Outside staging copies,
 * RegKey changes run through WpfHelper.Invoke, and Dispose releases the held key.
 */
using ZalnoRia.Core;
using ZalnoRia.Core.Common.InstallPackage;
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.Core.Windows.Registry;
using ZalnoRia.InstalledApps;
using ZalnoRia.InstalledApps.Models;
using Microsoft.Win32;
using FENDANIA.App.Models.RememberedApps;
using System;
using System.Text.Json.Serialization;

namespace FENDANIA.App.Models;

public class InstalledAppModel : AppModelBase, IInstalledAppModel, IInstalledApp, IUninstallRegKey, ILocalApp, IUpdateSWInstaller, ISWInstallerItem, IDisposable, IJsonOnDeserializing, IJsonOnDeserialized
{
    /// <summary>
    /// Held in units of 1024 bytes, as EstimatedSizeBytes shows; the setter clamps negative input
    /// to 0.
    /// </summary>
    private int _estimatedSize;

    private string? _installDate;
    private Version? _appExecVersion;
    private Version? _appExecProductVersion;
    private string? _displayIcon;
    private string? _uninstallString;
    private ExecutableAssociationConfidence _executableAssociationConfidence;
    /// <summary>
    /// True only between OnDeserializing and OnDeserialized; while set, the confidence setter and
    /// OnInstallExecutableChanged skip normalization.
    /// </summary>
    private bool _isJsonDeserializing;
    private InstalledAppObservedPresence _observedPresence;

    public InstalledAppModel() : base(null)
    {
    }

    /// <summary>
    /// Copies the fields straight from the staged copy, without change notifications, before the
    /// base merge runs. Passing anything but an InstalledAppModel makes the cast throw.
    /// </summary>
    protected override void ApplyDetachedStagingOutcomeCore(AppModelBase staged, bool applyUpdatePresentation, bool applyCatalogState)
    {
        InstalledAppModel source = (InstalledAppModel)staged;
        _installDate = source._installDate;
        _appExecVersion = source._appExecVersion;
        _appExecProductVersion = source._appExecProductVersion;
        _executableAssociationConfidence = source._executableAssociationConfidence;
        InstallExecutableWorkingDirectory = source.InstallExecutableWorkingDirectory;
        base.ApplyDetachedStagingOutcomeCore(staged, applyUpdatePresentation, applyCatalogState);
    }

    /// <summary>
    /// Each ApplyObservedValue call gets the staged value and the property names to record in
    /// delta, including dependent names such as PublisherUrl or IsUpdate. The old and new AppSize
    /// and AppSizeText are captured first because the raw assignments below change the values they
    /// are computed from.
    /// </summary>
    protected override void ApplyDetachedObservedValuesOutcomeCore(AppModelBase staged, ObservedValuesDelta delta)
    {
        InstalledAppModel source = (InstalledAppModel)staged;
        long oldAppSize = AppSize;
        string oldAppSizeText = AppSizeText;
        long newAppSize = source.AppSize;
        string newAppSizeText = source.AppSizeText;

        ApplyObservedValue(ref _displayIcon, source._displayIcon, delta, nameof(DisplayIcon));
        ApplyObservedValue(ref _estimatedSize, source._estimatedSize, delta,
            nameof(EstimatedSize), nameof(EstimatedSizeBytes), nameof(AppSize), nameof(AppSizeText));
        // Assigned raw to bypass the AppSize setter, so no AppSizeText recomputation happens here;
        // the base size storage is taken from the staged copy instead.
        _appSize = source._appSize;
        ReplaceBaseAppSizeStorage(source);
        // The computed sizes are compared, not the raw fields. For example, old _appSize 0 with
        // _estimatedSize 2048 reads as 2097152; a staged _appSize of 2097152 then records nothing
        // for AppSize. A differing text alone records only AppSizeText.
        if (oldAppSize != newAppSize)
        {
            delta.Add(nameof(AppSize), nameof(AppSizeText));
        }
        else if (!string.Equals(oldAppSizeText, newAppSizeText, StringComparison.Ordinal))
        {
            delta.Add(nameof(AppSizeText));
        }
        ApplyObservedValue(ref _installDate, source._installDate, delta, nameof(InstallDate));
        ApplyObservedValue(ref _appExecVersion, source._appExecVersion, delta, nameof(AppExecVersion));
        ApplyObservedValue(ref _appExecProductVersion, source._appExecProductVersion, delta, nameof(AppExecProductVersion));
        ApplyObservedValue(ref _executableAssociationConfidence, source._executableAssociationConfidence, delta,
            nameof(ExecutableAssociationConfidence), nameof(ProcessControlExecutable));
        ApplyObservedValue(ref _uninstallString, source._uninstallString, delta, nameof(UninstallString));
        ApplyObservedValue(ref _urlInfoAbout, source._urlInfoAbout, delta, nameof(URLInfoAbout), nameof(PublisherUrl));
        ApplyObservedValue(Size, source.Size, value => Size = value, delta, nameof(Size));
        ApplyObservedValue(Version, source.Version, value => Version = value, delta, nameof(Version));
        ApplyObservedValue(VersionMajor, source.VersionMajor, value => VersionMajor = value, delta, nameof(VersionMajor));
        ApplyObservedValue(VersionMinor, source.VersionMinor, value => VersionMinor = value, delta, nameof(VersionMinor));
        ApplyObservedValue(Contact, source.Contact, value => Contact = value, delta, nameof(Contact));
        ApplyObservedValue(InstallSource, source.InstallSource, value => InstallSource = value, delta, nameof(InstallSource));
        ApplyObservedValue(HelpLink, source.HelpLink, value => HelpLink = value, delta, nameof(HelpLink), nameof(PublisherUrl));
        ApplyObservedValue(HelpTelephone, source.HelpTelephone, value => HelpTelephone = value, delta, nameof(HelpTelephone));
        ApplyObservedValue(Readme, source.Readme, value => Readme = value, delta, nameof(Readme));
        ApplyObservedValue(URLUpdateInfo, source.URLUpdateInfo, value => URLUpdateInfo = value, delta, nameof(URLUpdateInfo), nameof(PublisherUrl));
        ApplyObservedValue(RegOwner, source.RegOwner, value => RegOwner = value, delta, nameof(RegOwner));
        ApplyObservedValue(RegCompany, source.RegCompany, value => RegCompany = value, delta, nameof(RegCompany));
        ApplyObservedValue(QuietUninstallString, source.QuietUninstallString, value => QuietUninstallString = value, delta, nameof(QuietUninstallString));
        ApplyObservedValue(ModifyPath, source.ModifyPath, value => ModifyPath = value, delta, nameof(ModifyPath));
        ApplyObservedValue(RepairPath, source.RepairPath, value => RepairPath = value, delta, nameof(RepairPath));
        ApplyObservedValue(SettingsIdentifier, source.SettingsIdentifier, value => SettingsIdentifier = value, delta, nameof(SettingsIdentifier));
        ApplyObservedValue(NoModify, source.NoModify, value => NoModify = value, delta, nameof(NoModify));
        ApplyObservedValue(NoRepair, source.NoRepair, value => NoRepair = value, delta, nameof(NoRepair));
        ApplyObservedValue(NoRemove, source.NoRemove, value => NoRemove = value, delta, nameof(NoRemove));
        ApplyObservedValue(NoElevateOnModify, source.NoElevateOnModify, value => NoElevateOnModify = value, delta, nameof(NoElevateOnModify));
        ApplyObservedValue(ProductID, source.ProductID, value => ProductID = value, delta, nameof(ProductID));
        ApplyObservedValue(ReleaseType, source.ReleaseType, value => ReleaseType = value, delta, nameof(ReleaseType), nameof(IsUpdate));
        ApplyObservedValue(SystemComponent, source.SystemComponent, value => SystemComponent = value, delta, nameof(SystemComponent), nameof(IsSystemComponent));
        ApplyObservedValue(WindowsInstaller, source.WindowsInstaller, value => WindowsInstaller = value, delta, nameof(WindowsInstaller), nameof(IsWindowsInstaller), nameof(IsMsi));
        ApplyObservedValue(IsMsix, source.IsMsix, value => IsMsix = value, delta, nameof(IsMsix));
        ApplyObservedValue(PackageFamilyName, source.PackageFamilyName, value => PackageFamilyName = value, delta, nameof(PackageFamilyName));
        ApplyObservedValue(MsixOrigin, source.MsixOrigin, value => MsixOrigin = value, delta, nameof(MsixOrigin));
        ApplyObservedValue(MsixRegistrationScope, source.MsixRegistrationScope, value => MsixRegistrationScope = value, delta, nameof(MsixRegistrationScope));
        ApplyObservedValue(IsUpdate, source.IsUpdate, value => IsUpdate = value, delta, nameof(IsUpdate));
        ApplyObservedValue(DisplayNameVersion, source.DisplayNameVersion, value => DisplayNameVersion = value, delta, nameof(DisplayNameVersion));
        ApplyObservedValue(InstallExecutableWorkingDirectory, source.InstallExecutableWorkingDirectory, value => InstallExecutableWorkingDirectory = value, delta, nameof(InstallExecutableWorkingDirectory));
        ApplyObservedValue(InstallerKeyName, source.InstallerKeyName, value => InstallerKeyName = value, delta, nameof(InstallerKeyName));
        ApplyObservedValue(InstallerGuid, source.InstallerGuid, value => InstallerGuid = value, delta, nameof(InstallerGuid));
        ApplyObservedValue(InstallerGuidFromKeyName, source.InstallerGuidFromKeyName, value => InstallerGuidFromKeyName = value, delta, nameof(InstallerGuidFromKeyName));
        ApplyObservedValue(ParentKeyName, source.ParentKeyName, value => ParentKeyName = value, delta, nameof(ParentKeyName), nameof(HasParent), nameof(IsUpdate));
        ApplyObservedValue(ParentDisplayName, source.ParentDisplayName, value => ParentDisplayName = value, delta, nameof(ParentDisplayName), nameof(HasParent), nameof(IsUpdate));
        base.ApplyDetachedObservedValuesOutcomeCore(staged, delta);
    }

    /// <summary>
    /// False because the observed-values merge above replaces the base size storage itself through
    /// ReplaceBaseAppSizeStorage.
    /// </summary>
    protected override bool ApplyBaseAppSizeDuringObservedCommit => false;

    protected override void OnAppPackageChanged()
    {
        // Overwrites URLInfoAbout only when the installer gives a non-empty DescriptionUrl;
        // otherwise any value read from the registry stays.
        if (!string.IsNullOrEmpty(SoftwareInstaller?.DescriptionUrl))
        {
            URLInfoAbout = SoftwareInstaller?.DescriptionUrl ?? string.Empty;
        }
    }

    protected override void OnInstallLocationChanged()
    {
        // Forces an install date only once a location exists and no date is recorded; an existing
        // date is never replaced here.
        if (!string.IsNullOrEmpty(InstallLocation) && string.IsNullOrEmpty(InstallDate))
        {
            this.SetInstallDateForced();
        }
    }

    protected override void OnInstallExecutableChanged()
    {
        // While JSON is being read, the stored confidence is kept and rechecked in OnDeserialized.
        // Otherwise any change of executable resets confidence to Heuristic, even from Trusted, because
        // the setter turns NotEstimated into Heuristic.
        if (!_isJsonDeserializing)
        {
            ExecutableAssociationConfidence = string.IsNullOrWhiteSpace(InstallExecutable)
                ? ExecutableAssociationConfidence.NotEstimated
                : ExecutableAssociationConfidence.Heuristic;
        }
        // Both versions come from ExecutableVersionInfo and become null when it is null. The calls
        // differ only in the second flag, and the call with true fills AppExecProductVersion.
        AppExecVersion = ExecutableVersionInfo?.GetFileVersion(false, false);
        AppExecProductVersion = ExecutableVersionInfo?.GetFileVersion(false, true);
        // Same rule as for the install location: a date is forced only when none is recorded yet.
        if (!string.IsNullOrEmpty(InstallExecutable) && string.IsNullOrEmpty(InstallDate))
        {
            this.SetInstallDateForced();
        }
    }

    /// <summary>
    /// Ordinal comparison on DisplayName alone; other must be non-null because its DisplayName is
    /// read directly.
    /// </summary>
    public int CompareTo(IInstalledApp? other) => string.CompareOrdinal(DisplayName, other.DisplayName);

    /// <summary>
    /// Requires both DisplayName and DisplayVersion to match case-insensitively. A null DisplayName
    /// on this object gives false even when the other's is null too.
    /// </summary>
    public bool Equals(IInstalledApp? other) =>
        DisplayName?.Equals(other?.DisplayName, StringComparison.OrdinalIgnoreCase) == true &&
        DisplayVersion?.Equals(other?.DisplayVersion, StringComparison.OrdinalIgnoreCase) == true;

    [JsonIgnore]
    public InstalledAppObservedPresence ObservedPresence
    {
        get => _observedPresence;
        protected set => SetProperty(ref _observedPresence, value);
    }

    [JsonIgnore]
    public bool IsSourcePresent => ObservedPresence == InstalledAppObservedPresence.Present;

    /// <summary>
    /// An app whose source was not observed as Present cannot update, whatever the base allows; the
    /// same holds for silent updates below.
    /// </summary>
    [JsonIgnore]
    public override bool CanUpdate => IsSourcePresent && base.CanUpdate;

    [JsonIgnore]
    public override bool CanUpdateSilent => IsSourcePresent && base.CanUpdateSilent;

    [JsonIgnore]
    public InstalledAppOperationIntent OperationIntent { get; private set; }

    /// <summary>
    /// Stored without a change notification; CompleteSourceReconciliation later clears it and
    /// notifies.
    /// </summary>
    public void RecordOperationIntent(InstalledAppOperationIntent intent)
    {
        OperationIntent = intent;
    }

    /// <summary>
    /// Returns false and raises nothing when presence is unchanged and no intent is pending.
    /// Otherwise it writes the fields directly, resets the intent to None and notifies the derived
    /// flags. IsSourcePresent and the CanUpdate pair are raised even when only the intent changed.
    /// </summary>
    protected bool CompleteSourceReconciliation(InstalledAppObservedPresence presence)
    {
        bool presenceChanged = _observedPresence != presence;
        bool intentChanged = OperationIntent != InstalledAppOperationIntent.None;
        if (!presenceChanged && !intentChanged)
        {
            return false;
        }
        _observedPresence = presence;
        OperationIntent = InstalledAppOperationIntent.None;
        if (presenceChanged)
        {
            OnPropertyChanged(nameof(ObservedPresence));
        }
        if (intentChanged)
        {
            OnPropertyChanged(nameof(OperationIntent));
        }
        OnPropertyChanged(nameof(IsSourcePresent));
        OnPropertyChanged(nameof(CanUpdate));
        OnPropertyChanged(nameof(CanUpdateSilent));
        return true;
    }

    private RegistryKey? _regKey;
    [JsonIgnore]
    public RegistryKey? RegKey
    {
        get => _regKey;
        set
        {
            // A staging copy is updated in place with no dispatcher hop and no notifications. A
            // null value leaves the earlier key name in _regKeyString.
            if (IsDetachedStagingCopy)
            {
                _regKey = value;
                if (_regKey is not null)
                {
                    _regKeyString = _regKey.Name;
                }
                return;
            }
            // On the live object the change runs through the dispatcher at Normal priority.
            // Notifications fire only when the key's name string differs; a null key keeps the old
            // name and so raises nothing.
            WpfHelper.Invoke(() =>
            {
                string? oldRegKeyString = _regKeyString;
                _regKey = value;
                if (_regKey is not null)
                {
                    _regKeyString = _regKey.Name;
                }
                if (!oldRegKeyString.EqualsX(_regKeyString))
                {
                    OnPropertyChanged(nameof(RegKeyString));
                    OnPropertyChanged(nameof(IsCurrentUser));
                }
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }
    }

    public override AppModelBase CreateDetachedStagingCopy()
    {
        InstalledAppModel clone = (InstalledAppModel)base.CreateDetachedStagingCopy();
        // The clone holds no key handle, so disposing the staging copy has no key to close.
        clone._regKey = null;
        return clone;
    }

    private string? _regKeyString;
    public string? RegKeyString
    {
        get => _regKeyString;
        // An equal name returns early and opens no key. Otherwise the name is stored with
        // notification, and a key is opened from it, or null for an empty name. RegKey's setter
        // then writes _regKeyString again from the opened key's Name.
        set
        {
            if (_regKeyString == value)
            {
                return;
            }
            SetProperty(ref _regKeyString, value);
            RegKey = !string.IsNullOrEmpty(_regKeyString)
                ? RegistryKeyExtensions.OpenRegKey(_regKeyString, false, RegistryView.Default, string.Empty)
                : null;
        }
    }

    [JsonIgnore]
    public override bool IsCurrentUser => RegKeyString?.StartsWith($@"HKEY_CURRENT_USER\", StringComparison.OrdinalIgnoreCase) ?? false;

    private string? _urlInfoAbout;
    private long _appSize;

    public string? DisplayIcon
    {
        get => _displayIcon;
        set => SetProperty(ref _displayIcon, value);
    }

    public int EstimatedSize
    {
        get => _estimatedSize;
        set
        {
            // Negative input becomes 0. The estimate seeds AppSize only while no measured size is
            // stored. For example, 2048 sets AppSize to 2097152, which makes _appSize non-zero, so
            // later estimates no longer change AppSize.
            SetProperty(ref _estimatedSize, (value >= 0) ? value : 0);
            if (_appSize == 0 && _estimatedSize > 0)
            {
                AppSize = EstimatedSizeBytes;
            }
        }
    }
    [JsonIgnore]
    public long EstimatedSizeBytes => _estimatedSize * 1024L;

    public long AppSize
    {
        // Falls back to the estimate in bytes while no measured size is stored.
        get => _appSize == 0 ? EstimatedSizeBytes : _appSize;
        set
        {
            // Skips only a repeated positive value; 0 or a negative value is always reassigned and
            // recomputes the text.
            if (value > 0 && _appSize == value)
            {
                return;
            }
            _appSize = value;
            SetAppSizeText();
        }
    }

    private void SetAppSizeText()
    {
        // Prefers the measured size, then the estimate times 1024, else empty text. A negative
        // _appSize falls through to the estimate branch.
        AppSizeText = _appSize > 0
            ? ((ulong)_appSize).ToFileSize()
            : _estimatedSize > 0
                ? (((ulong)_estimatedSize) * 1024).ToFileSize()
                : string.Empty;
    }

    public string? Size { get; set; }
    public int Version { get; set; }
    public int VersionMajor { get; set; }
    public int VersionMinor { get; set; }

    public string? InstallDate
    {
        get => _installDate;
        set
        {
            // InstallDateTime is reparsed only when the stored string actually changed.
            if (SetProperty(ref _installDate, value))
            {
                InstallDateTime = _installDate?.UniversalParseDate();
            }
        }
    }

    [JsonIgnore]
    public string? PublisherUrl => URLInfoAbout ?? URLUpdateInfo ?? HelpLink;
    public string? Contact { get; set; }
    public string? InstallSource { get; set; }
    public string? HelpLink { get; set; }
    public string? HelpTelephone { get; set; }
    public string? Readme { get; set; }
    public string? URLInfoAbout
    {
        get => _urlInfoAbout;
        set
        {
            // Empty input is stored as null so that PublisherUrl's fallback chain can skip it.
            string? normalized = !string.IsNullOrEmpty(value)
                ? value
                : null;
            SetProperty(ref _urlInfoAbout, normalized);
        }
    }
    public string? URLUpdateInfo { get; set; }
    public string? RegOwner { get; set; }
    public string? RegCompany { get; set; }

    public string? UninstallString
    {
        get => _uninstallString;
        set => SetProperty(ref _uninstallString, value);
    }
    public string? QuietUninstallString { get; set; }
    public string? ModifyPath { get; set; }
    public string? RepairPath { get; set; }
    public string? SettingsIdentifier { get; set; }
    public int NoModify { get; set; }
    public int NoRepair { get; set; }
    public int NoRemove { get; set; }
    public int NoElevateOnModify { get; set; }
    public string? ProductID { get; set; }
    public string? ReleaseType { get; set; }
    public int SystemComponent { get; set; }
    [JsonIgnore]
    public bool IsSystemComponent => SystemComponent == 1;

    public int WindowsInstaller { get; set; }
    [JsonIgnore]
    public bool IsWindowsInstaller => WindowsInstaller == 1;

    [JsonIgnore]
    public override bool IsMsi => IsWindowsInstaller;

    public bool IsMsix { get; set; }
    public string? PackageFamilyName { get; set; }

    public MsixOrigin MsixOrigin { get; set; } = default;

    [JsonIgnore]
    public MsixRegistrationScope MsixRegistrationScope { get; set; } = default;

    protected override AppIdentity CreateIdentity()
    {
        AppIdentity identity = base.CreateIdentity();
        // Copies the base identity and replaces its PackageFamilyName and RegistryKey with this
        // object's values.
        return new AppIdentity
        {
            AppName = identity.AppName,
            Publisher = identity.Publisher,
            Platform = identity.Platform,
            Language = identity.Language,
            IsPortable = identity.IsPortable,
            IsCurrentUser = identity.IsCurrentUser,
            IsMsi = identity.IsMsi,
            PackageUid = identity.PackageUid,
            InstallLocation = identity.InstallLocation,
            PackageFamilyName = PackageFamilyName,
            RegistryKey = RegKeyString
        };
    }

    [JsonIgnore]
    public bool IsUpdate { get; set; }

    [JsonIgnore]
    public Version? AppExecVersion
    {
        get => _appExecVersion;
        set => SetProperty(ref _appExecVersion, value);
    }

    [JsonIgnore]
    public Version? AppExecProductVersion
    {
        get => _appExecProductVersion;
        set => SetProperty(ref _appExecProductVersion, value);
    }
    public string? DisplayNameVersion { get; set; }
    public string? InstallExecutableWorkingDirectory { get; set; }

    public ExecutableAssociationConfidence ExecutableAssociationConfidence
    {
        get => _executableAssociationConfidence;
        set
        {
            // When no executable is set, the result is always NotEstimated. When one is set,
            // NotEstimated becomes Heuristic. During deserialization the raw value is kept, because
            // InstallExecutable may not be read yet.
            var normalized = _isJsonDeserializing
                ? value
                : string.IsNullOrWhiteSpace(InstallExecutable)
                    ? ExecutableAssociationConfidence.NotEstimated
                    : value == ExecutableAssociationConfidence.NotEstimated
                        ? ExecutableAssociationConfidence.Heuristic
                        : value;
            // ProcessControlExecutable depends on this value, so it is notified whenever the
            // normalized value actually changes.
            if (SetProperty(ref _executableAssociationConfidence, normalized))
            {
                OnPropertyChanged(nameof(ProcessControlExecutable));
            }
        }
    }

    [JsonIgnore]
    public string? ProcessControlExecutable =>
        ExecutableAssociationConfidence == ExecutableAssociationConfidence.Trusted
            ? InstallExecutable
            : null;

    /// <summary>
    /// Raised before the JSON reader sets any property, so the values read are kept raw.
    /// </summary>
    void IJsonOnDeserializing.OnDeserializing() => _isJsonDeserializing = true;

    void IJsonOnDeserialized.OnDeserialized()
    {
        _isJsonDeserializing = false;
        // The flag is cleared first so that the normalizing setter applies. Stored Trusted with an
        // executable stays Trusted, stored NotEstimated with an executable becomes Heuristic, and
        // anything without an executable becomes NotEstimated.
        ExecutableAssociationConfidence = string.IsNullOrWhiteSpace(InstallExecutable)
            ? ExecutableAssociationConfidence.NotEstimated
            : _executableAssociationConfidence == ExecutableAssociationConfidence.NotEstimated
                ? ExecutableAssociationConfidence.Heuristic
                : _executableAssociationConfidence;
    }

    public string? InstallerKeyName { get; set; }
    public string? InstallerGuid { get; set; }
    public bool InstallerGuidFromKeyName { get; set; }
    public string? ParentKeyName { get; set; }
    public string? ParentDisplayName { get; set; }
    [JsonIgnore]
    public bool HasParent => !string.IsNullOrEmpty(ParentKeyName) || !string.IsNullOrEmpty(ParentDisplayName);
    [JsonIgnore]
    public override bool IsPortable { get; } = false;

    #region IDisposable

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only the explicit Dispose path closes the registry key; the finalizer passes false and
    /// leaves the key alone.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _regKey?.Dispose();
        }
    }

    ~InstalledAppModel()
    {
        Dispose(false);
    }
    #endregion IDisposable
}
