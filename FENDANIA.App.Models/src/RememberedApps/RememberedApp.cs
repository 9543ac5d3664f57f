using System;

using ZalnoRia.InstalledApps;

using FENDANIA.Models.Shared;

namespace FENDANIA.App.Models.RememberedApps;

/// <summary>
/// One remembered observation, written to
/// <c>RememberedApps.json</c>.
/// </summary>
public sealed class RememberedApp
{
    /// <summary>
    /// Identity fields mirror AppIdentity and are overwritten on every observation by
    /// AbsorbObserved.
    /// </summary>
    public string             AppName               { get; set; } = string.Empty;
    public string?            Publisher             { get; set; }
    public PlatformType       Platform              { get; set; }
    public int                Language              { get; set; }
    public bool               IsPortable            { get; set; }
    public bool               IsCurrentUser         { get; set; }
    public bool?              IsMsi                 { get; set; }

    /// <summary>See <see cref="AppIdentity.PackageFamilyName" />.</summary>
    public string?            PackageFamilyName     { get; set; }

    /// <summary>See <see cref="AppIdentity.RegistryKey" />.</summary>
    public string?            RegistryKey           { get; set; }

    /// <summary>See <see cref="AppIdentity.PackageUid" />.</summary>
    public Guid?              PackageUid            { get; set; }

    /// <summary>See <see cref="AppIdentity.InstallLocation" />.</summary>
    public string?            InstallLocation       { get; set; }

    public IgnoreUpdate       IgnoreUpdate          { get; set; } = new();
    public bool               RestartRequired       { get; set; }
    public DateTime?          LastUpdated           { get; set; }
    /// <summary>
    /// Set once at creation; AbsorbObserved never touches it.
    /// </summary>
    public DateTime           CreatedTimeUtc        { get; set; }

    /// <summary>Bookkeeping only; never part of a decision.</summary>
    public DateTime?          LastSeenUtc           { get; set; }

    /// <summary>
    /// Nothing worth keeping: no update decision, no restart note, and no
    /// upgrade outcome.
    /// </summary>
    public bool IsEmpty
        => IgnoreUpdate is not { IgnoreType: not IgnoreVersionType.None }
           && RestartRequired is false && LastUpdated is null;

    /// <summary>
    /// Applies the observed fields to this record. The discriminating fields
    /// are only overwritten when the observation has a value for them.
    /// </summary>
    public void AbsorbObserved(AppIdentity identity, DateTime nowUtc)
    {
        AppName       = identity.AppName;
        Publisher     = identity.Publisher;
        Platform      = identity.Platform;
        Language      = identity.Language;
        IsPortable    = identity.IsPortable;
        IsCurrentUser = identity.IsCurrentUser;
        IsMsi         = identity.IsMsi;

        // Keeps the last known discriminator when an observation lacks one, so a record found once
        // by registry key can still be matched later.
        if (!string.IsNullOrWhiteSpace(identity.PackageFamilyName))
        {
            PackageFamilyName = identity.PackageFamilyName;
        }

        if (!string.IsNullOrWhiteSpace(identity.RegistryKey))
        {
            RegistryKey = identity.RegistryKey;
        }

        // PackageUid is not a discriminator but follows the same keep-if-missing rule.
        if (identity.PackageUid is not null)
        {
            PackageUid = identity.PackageUid;
        }

        if (!string.IsNullOrWhiteSpace(identity.InstallLocation))
        {
            InstallLocation = identity.InstallLocation;
        }

        LastSeenUtc = nowUtc;
    }

    /// <summary>
    /// The same selection used at matching time, most specific first.
    /// </summary>
    public string? Discriminator
    {
        // Same order and whitespace rule as AppIdentity.Discriminator; the two must stay in step
        // or matching breaks.
        get
        {
            if (!string.IsNullOrWhiteSpace(RegistryKey)) { return RegistryKey; }
            if (!string.IsNullOrWhiteSpace(PackageFamilyName)) { return PackageFamilyName; }
            return string.IsNullOrWhiteSpace(InstallLocation) ? null : InstallLocation;
        }
    }

    public override string ToString()
        => $"{AppName} {Publisher} {Platform} lcid={Language} portable={IsPortable} ignore={IgnoreUpdate?.IgnoreType} restart={RestartRequired}";
}
