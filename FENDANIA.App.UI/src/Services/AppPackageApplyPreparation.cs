/*
 * Bundles what is needed to apply one catalog app package: the selected row, install options, a
 * snapshot of prepared executions, and optional portable, staging, transformation and
 * authorization data. The constructor validates its inputs, checks the row's execution context
 * against the row, and reduces all operation privilege requirements to one value. After
 * construction, only the foreground operation id and the catalog authorization can change, each
 * through an internal setter. Disposing hands cleanup to the staging binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENDANIA.App.Models;
using FENDANIA.App.UI.ViewModels;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.CatalogInstallerAuthorization;
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Immutable authenticated executions projected from catalog app packages.
/// </summary>
public sealed record AppPackageApplyPreparation : IDisposable
{
    public AppPackageApplyPreparation(
        IAppRowViewModel installer,
        string? execPath,
        SWInstallOptions installOptions,
        IEnumerable<AppPackagePreparedExecution> executions,
        AppPackageApplyKind kind = AppPackageApplyKind.Installer,
        PortableApplyRecipe? portableRecipe = null,
        AppPackageStagingBinding? staging = null,
        InstallerManagedTransformationRecipe? transformation = null,
        CatalogInstallerAuthorization? catalogInstallerAuthorization = null)
    {
        ArgumentNullException.ThrowIfNull(installer);
        ArgumentNullException.ThrowIfNull(installOptions);
        ArgumentNullException.ThrowIfNull(executions);
        // Materializes the sequence once, so the emptiness check, the read-only list and the
        // privilege scan all see the same items, even when the source is lazy.
        var executionItems = executions.ToArray();
        // An empty execution list passes only when a transformation is supplied.
        if (executionItems.Length == 0 && transformation is null)
        {
            throw new ArgumentException("An app-package preparation must contain an immutable execution or transformation.", nameof(executions));
        }

        Installer = installer;
        ExecutionContext = installer.ExecutionContext;
        // A null context skips validation; otherwise the context checks the selected row before
        // anything else is stored.
        ExecutionContext?.ValidateSelection(installer);
        ExecPath = execPath;
        InstallOptions = installOptions;
        // Wraps the copied array so consumers cannot change the list.
        Executions = Array.AsReadOnly(executionItems);
        Kind = kind;
        PortableRecipe = portableRecipe;
        Staging = staging;
        Transformation = transformation;
        CatalogInstallerAuthorization = catalogInstallerAuthorization;
        // Takes one requirement from each execution plus one from the transformation's operation.
        // For example, two InteractiveUser executions and an InstallerManaged transformation give
        // InstallerManaged.
        var requirements = executionItems.Select(static item => item.Operation.PrivilegeRequirement)
            .Concat(transformation is null
                ? Array.Empty<PrivilegeRequirement>()
                : new[] { transformation.Transformation.Operation.PrivilegeRequirement })
            .ToArray();
        // Administrator wins over InstallerManaged, which wins over InteractiveUser; with only
        // InteractiveUser entries or no entries, the result stays InteractiveUser.
        PrivilegeRequirement = requirements.Any(static requirement => requirement == PrivilegeRequirement.Administrator)
            ? PrivilegeRequirement.Administrator
            : requirements.Any(static requirement => requirement == PrivilegeRequirement.InstallerManaged)
                ? PrivilegeRequirement.InstallerManaged
                : PrivilegeRequirement.InteractiveUser;
    }

    public IAppRowViewModel Installer { get; }
    public PackageExecutionContext? ExecutionContext { get; }
    public string? ExecPath { get; }
    public SWInstallOptions InstallOptions { get; }
    public IReadOnlyList<AppPackagePreparedExecution> Executions { get; }
    public PrivilegeRequirement PrivilegeRequirement { get; }
    public AppPackageApplyKind Kind { get; }
    public PortableApplyRecipe? PortableRecipe { get; }
    public AppPackageStagingBinding? Staging { get; }
    public InstallerManagedTransformationRecipe? Transformation { get; }
    public CatalogInstallerAuthorization? CatalogInstallerAuthorization { get; private set; }
    public Guid ForegroundOperationId { get; private set; }

    internal void SetForegroundOperationId(Guid foregroundOperationId)
    {
        // Guid.Empty is also the property's default, so rejecting it keeps a set id
        // distinguishable from an unset one.
        if (foregroundOperationId == Guid.Empty)
        {
            throw new ArgumentException("A foreground operation id is required for installer authorization.", nameof(foregroundOperationId));
        }

        ForegroundOperationId = foregroundOperationId;
    }

    internal void SetCatalogInstallerAuthorization(CatalogInstallerAuthorization authorization)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        // Authorization may be attached only once, whether it came through the constructor or an
        // earlier call; a second attempt throws.
        if (CatalogInstallerAuthorization is not null)
        {
            throw new InvalidOperationException("The prepared installer already has catalog authorization.");
        }
        CatalogInstallerAuthorization = authorization;
    }

    /// <summary>
    /// Without a staging binding, disposal does nothing.
    /// </summary>
    public void Dispose() => Staging?.DeleteIfTrusted();
}
