/*
 * Holds one app's locally read values (names, install paths, version, icon source, size text) next
 * to its matched catalog installer and update flags, and raises property changes so bound views
 * follow. Setters of values that other properties derive from also notify those derived names;
 * SoftwareInstaller, for example, notifies AppDisplayName and AppPublisher. For background work,
 * CreateDetachedStagingCopy clones the row with its listeners cleared and its own status model.
 * The live row then takes the filled copy's values in one of two ways: wholesale with a single
 * all-names notification, or field by field, notifying only the names whose values differ.
 * RestartRequired, IgnoreUpdate and the submission flags read the per-app local settings.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using System.Windows.Media.Imaging;
using FENDANIA.App.Models.RememberedApps;
using FENDANIA.Models.Shared;
using ZalnoRia.Core;
using ZalnoRia.Core.Common;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.InstalledApps;

namespace FENDANIA.App.Models;

/// <summary>
/// The core of an installed-app row: the local app's values, its catalog match and update
/// verdict. A detached staging copy (<see cref="CreateDetachedStagingCopy"/>) is filled off the
/// UI thread without notifying the live row's listeners, and its outcome is applied back with
/// <see cref="ApplyDetachedStagingOutcome"/> or <see cref="ApplyDetachedObservedValuesOutcome"/>.
/// </summary>
public abstract class AppModelBase : DetachableObservableObject
{
    /// <summary>
    /// The matched catalog installer, or null when there is no match; the public setter notifies
    /// the dependent names, while the staging apply writes this field directly.
    /// </summary>
    private SWInstaller? _softwareInstaller;
    private string? _installLocation;
    private string? _installExecutable;
    /// <summary>
    /// Cache filled lazily by ExecutableVersionInfo and cleared whenever InstallExecutable really
    /// changes.
    /// </summary>
    private FileVersionInfo? _executableVersionInfo;
    private string? _displayVersion;
    private string? _appIconFile;
    private int _appIconFileIndex;
    private string _appSizeText = string.Empty;
    private bool _restartRequired;
    private LocalAppSettings? _appSettings;
    private BitmapSource? _appIcon;
    private bool _isChecked;
    /// <summary>
    /// The row this staging copy was cloned from; null on a live row. WasDetachedFrom follows this
    /// chain.
    /// </summary>
    private AppModelBase? _detachedSource;

    /// <summary>
    /// Each row starts with a fresh status model; the installer may be null when no catalog match
    /// is known yet.
    /// </summary>
    protected AppModelBase(SWInstaller? softwareInstaller)
    {
        SWStatus = new();
        _softwareInstaller = softwareInstaller;
    }

    /// <summary>
    /// A new GUID per constructed row; MemberwiseClone copies the value, so staging copies share
    /// their source's key.
    /// </summary>
    [JsonIgnore]
    public Guid AppKey { get; private set; } = Guid.NewGuid();

    [JsonIgnore]
    public SWStatusModel SWStatus { get; private set; }

    /// <summary>
    /// Set only on clones made by CreateDetachedStagingCopy.
    /// </summary>
    [JsonIgnore]
    public bool IsDetachedStagingCopy { get; private set; }

    [JsonIgnore]
    public SWInstaller? SoftwareInstaller
    {
        get => _softwareInstaller;
        set
        {
            // The dependent names are raised even when SetProperty finds the value unchanged, and
            // OnAppPackageChanged runs on every assignment, so derived types see each one.
            SetProperty(ref _softwareInstaller, value);
            OnPropertyChanged(nameof(AppDisplayName));
            OnPropertyChanged(nameof(AppPublisher));
            OnPropertyChanged(nameof(HasSoftwareInstaller));
            OnPropertyChanged(nameof(HasSoftwareInstallerError));
            OnPropertyChanged(nameof(HasDescription));
            OnAppPackageChanged();
        }
    }

    /// <summary>
    /// This property and HasSoftwareInstallerError make the same HasSoftware call and differ only
    /// in the flag passed. MemberNotNullWhen lets code that sees true use SoftwareInstaller without
    /// a null check.
    /// </summary>
    [JsonIgnore]
    [MemberNotNullWhen(true, nameof(SoftwareInstaller))]
    public bool HasSoftwareInstaller => SoftwareInstaller.HasSoftware(false);

    [JsonIgnore]
    [MemberNotNullWhen(true, nameof(SoftwareInstaller))]
    public bool HasSoftwareInstallerError => SoftwareInstaller.HasSoftware(true);

    [JsonIgnore]
    public bool HasDescription => !string.IsNullOrWhiteSpace(SoftwareInstaller?.Description);

    public string? AppName { get; set; }
    public string? DisplayName { get; set; }
    public string? Publisher { get; set; }
    public string? Comments { get; set; }
    public PlatformType Platform { get; set; }
    public int Language { get; set; }
    public DateTime? InstallDateTime { get; set; }

    /// <summary>
    /// The catalog installer's name wins over the locally read DisplayName, which is used only when
    /// there is no installer or its name is null; AppPublisher follows the same rule.
    /// </summary>
    [JsonIgnore]
    public string? AppDisplayName => SoftwareInstaller?.AppDisplayName ?? DisplayName;

    [JsonIgnore]
    public string? AppPublisher => SoftwareInstaller?.DisplayPublisher ?? Publisher;

    public string? InstallLocation
    {
        get => _installLocation;
        set
        {
            // OnInstallLocationChanged runs only on a real change, unlike the hook in the
            // SoftwareInstaller setter.
            if (SetProperty(ref _installLocation, value))
            {
                OnInstallLocationChanged();
            }
        }
    }

    public string? InstallExecutable
    {
        get => _installExecutable;
        set
        {
            // An unchanged path returns here, so the cached version info and the icon flag are
            // kept.
            if (!SetProperty(ref _installExecutable, value))
            {
                return;
            }
            // The version info belongs to the old file, so it is read again on next use.
            _executableVersionInfo = null;
            // The icon is flagged for reload because SetAppIcon falls back to the executable when
            // no icon file is set.
            AppIconFileChangedSinceIconSet = true;
            OnInstallExecutableChanged();
        }
    }

    [JsonIgnore]
    public string? InstallExecutableName => InstallExecutable.GetAfterLastString("\\");

    /// <summary>
    /// The info is read on first access and cached in the field. A null result is not kept, so a
    /// path that yields no info is read again on every access.
    /// </summary>
    [JsonIgnore]
    public FileVersionInfo? ExecutableVersionInfo => _executableVersionInfo ??= InstallExecutable?.GetVersionInfo();

    public string? DisplayVersion
    {
        get => _displayVersion;
        set
        {
            // DisplayVersionFull and MatchVersion are recomputed and notified on every assignment,
            // even an unchanged one. MatchVersion is reset to the parsed version, so any value set
            // on it directly is dropped.
            SetProperty(ref _displayVersion, value);
            DisplayVersionFull = _displayVersion.ToVersion(true);
            MatchVersion = DisplayVersionFull;
            OnPropertyChanged(nameof(DisplayVersionFull));
            OnPropertyChanged(nameof(MatchVersion));
        }
    }

    [JsonIgnore]
    public Version? DisplayVersionFull { get; private set; }

    /// <summary>
    /// Starts equal to DisplayVersionFull but is publicly settable, so it can differ from the shown
    /// version until DisplayVersion is set again.
    /// </summary>
    [JsonIgnore]
    public Version? MatchVersion { get; set; }

    public string? AppIconFile
    {
        get => _appIconFile;
        set
        {
            if (SetProperty(ref _appIconFile, value))
            {
                // Only a real change flags the icon for reload. AppIconFileIndex sets no such
                // flag, so changing only the index takes effect after SetAppIcon(force: true).
                AppIconFileChangedSinceIconSet = true;
            }
        }
    }

    public int AppIconFileIndex
    {
        get => _appIconFileIndex;
        set => SetProperty(ref _appIconFileIndex, value);
    }

    [JsonIgnore]
    public string AppSizeText
    {
        get => _appSizeText;
        // Only derived types compute the size text; the staging apply copies the field without
        // notifying.
        protected set => SetProperty(ref _appSizeText, value);
    }

    /// <summary>
    /// A base row reports none of these three kinds; derived types override them, and
    /// CreateIdentity reads them.
    /// </summary>
    [JsonIgnore]
    public virtual bool IsCurrentUser => false;

    [JsonIgnore]
    public virtual bool IsMsi => false;

    [JsonIgnore]
    public virtual bool IsPortable => false;

    [JsonIgnore]
    public BitmapSource? AppIcon
    {
        get => _appIcon;
        set => SetProperty(ref _appIcon, value);
    }

    /// <summary>
    /// Set by changes to the icon file or the executable, and cleared by SetAppIcon, so repeated
    /// SetAppIcon calls without such changes do nothing.
    /// </summary>
    [JsonIgnore]
    public bool AppIconFileChangedSinceIconSet { get; private set; }

    /// <summary>Loads the icon from the icon file, else the executable, once either changed.</summary>
    public void SetAppIcon(bool force = false)
    {
        if (!force && !AppIconFileChangedSinceIconSet)
        {
            return;
        }
        // The flag is cleared before loading, so a failed load is not retried until the source
        // changes again or force is passed.
        AppIconFileChangedSinceIconSet = false;
        try
        {
            // An empty AppIconFile counts as unset, so the executable's own icon is used, with the
            // same index.
            string? file = !string.IsNullOrEmpty(AppIconFile) ? AppIconFile : InstallExecutable;
            // A null file gives a null icon; the assignment runs through WpfHelper.Invoke.
            WpfHelper.Invoke(() => AppIcon = file?.GetImageFromIconFile(false, AppIconFileIndex));
        }
        catch (Exception exception)
        {
            // Load errors are traced and swallowed; if the loader throws, AppIcon keeps its
            // previous image.
            Trace.TraceError(exception.ToString());
        }
    }

    [JsonIgnore]
    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }

    [JsonIgnore]
    public bool? UpdateVerdict { get; set; }

    [JsonIgnore]
    public UpdateKind UpdateKind { get; set; }

    [JsonIgnore]
    public bool UpdateSuperseded { get; set; }

    [JsonIgnore]
    public bool IsMinorUpdate { get; set; }

    [JsonIgnore]
    public bool IsMajorUpdate { get; set; }

    /// <summary>
    /// True when either flag is set; the two flags are set independently, so both can be true at
    /// once.
    /// </summary>
    [JsonIgnore]
    public bool IsUpdateAvailable => IsMinorUpdate || IsMajorUpdate;

    /// <summary>
    /// With no installer, the null-conditional yields null and the row counts as up to date.
    /// Otherwise the row is up to date unless the catalog's AppVersionFull is newer than
    /// DisplayVersionFull.
    /// </summary>
    [JsonIgnore]
    public bool IsUpToDate => !SoftwareInstaller?.AppVersionFull.IsNewer(DisplayVersionFull) ?? true;

    /// <summary>
    /// Requires an available update, no pending restart and no ignore rule. The cast requires the
    /// concrete row to implement IUpdateSWInstaller; a type that does not would throw
    /// InvalidCastException here.
    /// </summary>
    [JsonIgnore]
    public virtual bool CanUpdate => IsUpdateAvailable && !RestartRequired && !((IUpdateSWInstaller)this).IsIgnored();

    /// <summary>
    /// Also requires a usable installer whose silent mode is not disabled; the attribute on
    /// HasSoftwareInstaller allows the unguarded SoftwareInstaller access.
    /// </summary>
    [JsonIgnore]
    public virtual bool CanUpdateSilent => CanUpdate && HasSoftwareInstaller && !SoftwareInstaller.IsSilentDisabled;

    /// <summary>Kept in the local settings as well, so it lasts until the machine restarts.</summary>
    [JsonIgnore]
    public bool RestartRequired
    {
        get => _restartRequired;
        set
        {
            // No change notification is raised. The value is written both to the field and to the
            // settings; the null-forgiving access below relies on GetOrAddAppSettings having set
            // AppSettings.
            _restartRequired = value;
            if (AppSettings == null)
            {
                ((IUpdateSWInstaller)this).GetOrAddAppSettings();
            }
            AppSettings!.RestartRequired = value;
        }
    }

    [JsonIgnore]
    public LocalAppSettings? AppSettings
    {
        get => _appSettings;
        set
        {
            SetProperty(ref _appSettings, value);
            // Runs on every assignment, so the settings-derived names refresh even when the same
            // settings object is assigned again after it was edited in place.
            RaiseAppSettingsChanged();
        }
    }

    /// <summary>
    /// With no settings, a new empty IgnoreUpdate is returned on each read, so changes made to it
    /// are not kept.
    /// </summary>
    [JsonIgnore]
    public IgnoreUpdate IgnoreUpdate => _appSettings?.IgnoreUpdate ?? new IgnoreUpdate();

    /// <summary>
    /// Submitted when the settings hold a non-empty SubmittedUid; a row with no settings is not
    /// submitted.
    /// </summary>
    [JsonIgnore]
    public bool IsSubmitted => _appSettings?.SubmittedUid.IsNotEmpty() ?? false;

    /// <summary>Submitted from here: the local settings hold the submission's time.</summary>
    [JsonIgnore]
    public bool IsSubmittedByMe => IsSubmitted && _appSettings?.SubmittedTime is not null;

    /// <summary>
    /// Public so that code which edits the settings object in place can refresh the bound names.
    /// </summary>
    public void RaiseAppSettingsChanged()
    {
        OnPropertyChanged(nameof(AppSettings));
        OnPropertyChanged(nameof(IgnoreUpdate));
        OnPropertyChanged(nameof(CanUpdate));
        OnPropertyChanged(nameof(IsSubmitted));
    }

    /// <summary>
    /// Hooks for derived types, called from the setters above; the base versions do nothing.
    /// </summary>
    protected virtual void OnAppPackageChanged()
    {
    }

    protected virtual void OnInstallLocationChanged()
    {
    }

    protected virtual void OnInstallExecutableChanged()
    {
    }

    /// <summary>
    /// A null AppName becomes empty text, and PackageUid is null when there is no catalog match.
    /// </summary>
    protected virtual AppIdentity CreateIdentity() => new()
    {
        AppName = AppName ?? string.Empty,
        Publisher = Publisher,
        Platform = Platform,
        Language = Language,
        IsPortable = IsPortable,
        IsCurrentUser = IsCurrentUser,
        IsMsi = IsMsi,
        PackageUid = SoftwareInstaller?.PackageUid,
        InstallLocation = InstallLocation
    };

    /// <summary>
    /// A copy to fill off the UI thread: it keeps the AppKey, notifies none of this row's
    /// listeners and has its own status model.
    /// </summary>
    public virtual AppModelBase CreateDetachedStagingCopy()
    {
        // The shallow clone shares reference values such as the installer, the settings and the
        // icon with the live row; only the listeners and the status model are replaced below.
        var copy = (AppModelBase)MemberwiseClone();
        // MemberwiseClone copies the live row's PropertyChanged subscribers; without this reset,
        // writes on the copy would notify the live UI.
        copy.ResetNotificationsForDetachedClone();
        copy.IsDetachedStagingCopy = true;
        copy._detachedSource = this;
        // A separate status model keeps status changes on the copy off the live row until they are
        // applied.
        copy.SWStatus = SWStatus.CreateDetachedUpdateCopy();
        return copy;
    }

    /// <summary>True when this copy was made from <paramref name="other"/>, directly or through other copies.</summary>
    public bool WasDetachedFrom(AppModelBase other) =>
        _detachedSource is not null && (ReferenceEquals(_detachedSource, other) || _detachedSource.WasDetachedFrom(other));

    /// <summary>Takes the staged values; with <paramref name="applyUpdatePresentation"/> also its catalog match and update verdict.</summary>
    public void ApplyDetachedStagingOutcome(AppModelBase staged, bool applyUpdatePresentation)
    {
        // One flag here controls both the catalog state and the status outcome; the Core method
        // keeps them separate for derived types.
        ApplyDetachedStagingOutcomeCore(staged, applyUpdatePresentation, applyUpdatePresentation);
        // Every value may have changed; an empty name tells the listeners to read them all.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Values are written through backing fields and plain properties, so no notification fires per
    /// value. Writing through the fields also skips OnInstallLocationChanged and
    /// OnInstallExecutableChanged.
    /// </summary>
    protected virtual void ApplyDetachedStagingOutcomeCore(AppModelBase staged, bool applyUpdatePresentation, bool applyCatalogState)
    {
        AppName = staged.AppName;
        DisplayName = staged.DisplayName;
        Publisher = staged.Publisher;
        Comments = staged.Comments;
        Platform = staged.Platform;
        Language = staged.Language;
        InstallDateTime = staged.InstallDateTime;
        _installLocation = staged._installLocation;
        _installExecutable = staged._installExecutable;
        // The cached version info moves together with the executable path, so it always describes
        // that file.
        _executableVersionInfo = staged._executableVersionInfo;
        _displayVersion = staged._displayVersion;
        DisplayVersionFull = staged.DisplayVersionFull;
        MatchVersion = staged.MatchVersion;
        _appIconFile = staged._appIconFile;
        _appIconFileIndex = staged._appIconFileIndex;
        // OR-ed rather than copied, so a reload already pending on the live row survives a copy
        // that had none.
        AppIconFileChangedSinceIconSet |= staged.AppIconFileChangedSinceIconSet;
        ReplaceBaseAppSizeStorage(staged);
        if (applyCatalogState)
        {
            // The installer is taken through its field, so OnAppPackageChanged does not run.
            _softwareInstaller = staged._softwareInstaller;
            UpdateVerdict = staged.UpdateVerdict;
            UpdateKind = staged.UpdateKind;
            UpdateSuperseded = staged.UpdateSuperseded;
            IsMinorUpdate = staged.IsMinorUpdate;
            IsMajorUpdate = staged.IsMajorUpdate;
        }
        if (applyUpdatePresentation)
        {
            SWStatus.ApplyDetachedUpdateOutcome(staged.SWStatus);
        }
    }

    /// <summary>
    /// Takes the values the staged copy observed on the system and notifies only the properties
    /// that changed, which the returned delta names.
    /// </summary>
    public ObservedValuesDelta ApplyDetachedObservedValuesOutcome(AppModelBase staged)
    {
        // The delta collects the names of values that differed; they are notified only after every
        // field is written, so listeners never read a half-applied row.
        var delta = new ObservedValuesDelta();
        ApplyDetachedObservedValuesOutcomeCore(staged, delta);
        foreach (string propertyName in delta.ChangedProperties)
        {
            OnPropertyChanged(propertyName);
        }
        return delta;
    }

    protected virtual void ApplyDetachedObservedValuesOutcomeCore(AppModelBase staged, ObservedValuesDelta delta)
    {
        // Derived names such as AppDisplayName are recorded together with their source value, so
        // their listeners refresh as well.
        ApplyObservedValue(DisplayName, staged.DisplayName, value => DisplayName = value, delta, nameof(DisplayName), nameof(AppDisplayName));
        ApplyObservedValue(Publisher, staged.Publisher, value => Publisher = value, delta, nameof(Publisher), nameof(AppPublisher));
        ApplyObservedValue(Comments, staged.Comments, value => Comments = value, delta, nameof(Comments));
        ApplyObservedValue(Platform, staged.Platform, value => Platform = value, delta, nameof(Platform));
        ApplyObservedValue(Language, staged.Language, value => Language = value, delta, nameof(Language));
        ApplyObservedValue(InstallDateTime, staged.InstallDateTime, value => InstallDateTime = value, delta, nameof(InstallDateTime));
        // The value is written through the field, so OnInstallLocationChanged does not run for an
        // observed change.
        ApplyObservedValue(ref _installLocation, staged._installLocation, delta, nameof(InstallLocation));
        // Ordinal comparison: a path that differs only in letter case counts as changed.
        if (!string.Equals(_installExecutable, staged._installExecutable, StringComparison.Ordinal))
        {
            _installExecutable = staged._installExecutable;
            // The staged version info replaces the live one only together with the path, and the
            // icon is flagged because it may come from the executable.
            _executableVersionInfo = staged._executableVersionInfo;
            AppIconFileChangedSinceIconSet = true;
            delta.Add(nameof(InstallExecutable), nameof(InstallExecutableName), nameof(ExecutableVersionInfo));
        }
        ApplyObservedValue(ref _displayVersion, staged._displayVersion, delta, nameof(DisplayVersion), nameof(DisplayVersionFull), nameof(MatchVersion));
        // These two are copied even when the version text is unchanged, but they are notified only
        // when the text changed.
        DisplayVersionFull = staged.DisplayVersionFull;
        MatchVersion = staged.MatchVersion;
        ApplyObservedValue(ref _appIconFile, staged._appIconFile, delta, nameof(AppIconFile));
        ApplyObservedValue(ref _appIconFileIndex, staged._appIconFileIndex, delta, nameof(AppIconFileIndex));
        // Skipped when a derived Core has already handled the size.
        if (ApplyBaseAppSizeDuringObservedCommit)
        {
            ApplyObservedValue(ref _appSizeText, staged._appSizeText, delta, nameof(AppSizeText));
        }
    }

    /// <summary>When false, the derived type has already applied the size and its text.</summary>
    protected virtual bool ApplyBaseAppSizeDuringObservedCommit => true;

    /// <summary>
    /// Default equality compares strings ordinally and case-sensitively. On a difference, the field
    /// is written without notifying and the names are recorded for the caller.
    /// </summary>
    protected static void ApplyObservedValue<T>(ref T field, T value, ObservedValuesDelta delta, params string[] propertyNames)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        field = value;
        delta.Add(propertyNames);
    }

    /// <summary>
    /// Variant for auto-properties, which cannot be passed by ref; the delegate performs the write.
    /// </summary>
    protected static void ApplyObservedValue<T>(T current, T value, Action<T> set, ObservedValuesDelta delta, params string[] propertyNames)
    {
        if (EqualityComparer<T>.Default.Equals(current, value))
        {
            return;
        }
        set(value);
        delta.Add(propertyNames);
    }

    /// <summary>Copies the size text storage without notifying.</summary>
    protected void ReplaceBaseAppSizeStorage(AppModelBase source) => _appSizeText = source._appSizeText;

    /// <summary>
    /// For example, name Foo and version 1.2 give "Foo 1.2"; a null part becomes empty text.
    /// </summary>
    public override string ToString() => $"{AppDisplayName} {DisplayVersion}";
}
