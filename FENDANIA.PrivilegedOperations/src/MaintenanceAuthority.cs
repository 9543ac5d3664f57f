/*
 * Tracks whether a scheduled integration is registered for the running executable, and keeps that
 * registration in step with where the executable now lives. ScheduledIntegration reads and writes
 * one registration through an injected store: Evaluate compares the stored path with the current
 * one, Register and Repair save absolute paths, and Remove deletes the record.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace FENDANIA.PrivilegedOperations;

public sealed record RegisteredMaintenanceAuthorityResolution(
    ResolvedRegisteredMaintenanceAuthority? Authority,
    string? Error)
{
    /// <summary>
    /// A null authority throws ArgumentNullException, so a Resolved result never carries a null
    /// Authority.
    /// </summary>
    public static RegisteredMaintenanceAuthorityResolution Resolved(ResolvedRegisteredMaintenanceAuthority authority)
        => new(authority ?? throw new ArgumentNullException(nameof(authority)), null);

    public static RegisteredMaintenanceAuthorityResolution Rejected(string error)
        => new(null, error);
}

public sealed record ScheduledIntegrationRegistration(
    ScheduledEdition Edition,
    string ExecutablePath,
    bool PrivilegedAuthorizationEnabled);

public sealed record ScheduledIntegrationStatus(
    ScheduledIntegrationState State,
    string? RegisteredExecutablePath = null);

public sealed class ScheduledIntegration
{
    private readonly IScheduledIntegrationStore _store;

    public ScheduledIntegration(IScheduledIntegrationStore store)
    {
        _store = store;
    }

    public ScheduledIntegrationStatus Evaluate(string currentExecutablePath)
    {
        var registration = _store.Load();
        if (registration is null)
            return new ScheduledIntegrationStatus(ScheduledIntegrationState.NotRegistered);

        // Both paths are made absolute before the case-insensitive comparison. For example,
        // "app.exe" run from C:\Tools matches a stored "C:\TOOLS\APP.EXE".
        var registeredPath = Path.GetFullPath(registration.ExecutablePath);
        var currentPath = Path.GetFullPath(currentExecutablePath);
        if (!registeredPath.Equals(currentPath, StringComparison.OrdinalIgnoreCase))
        {
            return new ScheduledIntegrationStatus(
                ScheduledIntegrationState.Moved,
                registeredPath);
        }

        // The file-existence check happens only after the paths match, so a moved registration
        // reports Moved even if the old file still exists.
        return new ScheduledIntegrationStatus(
            File.Exists(registeredPath) ? ScheduledIntegrationState.Valid : ScheduledIntegrationState.Missing,
            registeredPath);
    }

    public void Register(
        ScheduledEdition edition,
        string currentExecutablePath,
        bool authorizePrivilegedOperations)
    {
        _store.Save(new ScheduledIntegrationRegistration(
            edition,
            Path.GetFullPath(currentExecutablePath),
            authorizePrivilegedOperations));
    }

    public void Repair(string currentExecutablePath)
    {
        // Repair needs an existing registration and throws if none is stored.
        var registration = _store.Load()
            ?? throw new InvalidOperationException("Scheduled integration is not registered.");

        // The with expression keeps the stored edition and authorization flag and replaces only
        // the path.
        _store.Save(registration with
        {
            ExecutablePath = Path.GetFullPath(currentExecutablePath)
        });
    }

    public void Remove() => _store.Delete();
}
