using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

public interface IPrivilegedOperationClient
{
    Task<PrivilegedExecutionResult> ExecuteAsync(
        PrivilegedOperationSpec operation,
        CancellationToken cancellationToken);

    Task<PrivilegedExecutionResult> ExecuteCatalogInstallerAsync(
        CatalogInstallerExecutionSpec operation,
        CancellationToken cancellationToken);

    Task ReleaseAsync();

    /// <summary>
    /// Default interface member: an implementation that does not override this throws
    /// NotSupportedException, so callers must only use it on clients that configure owned tasks.
    /// </summary>
    Task<PrivilegedExecutionResult> ConfigureOwnedTasksAsync(
        OwnedTaskConfigurationChoices choices,
        PrivilegedHostLifetime hostLifetime,
        CancellationToken cancellationToken)
        => throw new NotSupportedException("This privileged-operation client does not configure owned tasks.");

    /// <summary>
    /// Default routes through ExecuteAsync with a restore-point spec, so any client supporting
    /// ExecuteAsync gets this without overriding it.
    /// </summary>
    Task<PrivilegedExecutionResult> CreateSystemRestorePointAsync(
        PrivilegedHostLifetime hostLifetime,
        CancellationToken cancellationToken)
        => ExecuteAsync(PrivilegedOperationSpec.CreateSystemRestorePoint(hostLifetime), cancellationToken);
}

/// <summary>
/// Error is meant for the failed case; it defaults to null.
/// </summary>
public sealed record PrivilegedHostTransferResult(
    bool IsTransferred,
    string? Error = null);

/// <summary>
/// Falls back to a generic message when the availability result carries no failure reason, and
/// keeps the full result for callers.
/// </summary>
public sealed class PrivilegedHostUnavailableException(
    PrivilegedHostAvailabilityResult availability)
    : InvalidOperationException(availability.FailureReason ?? "The privileged helper is unavailable.")
{
    public PrivilegedHostAvailabilityResult Availability { get; } = availability;
}

internal sealed class PrivilegedHostSessionFailureException : IOException
{
    public PrivilegedHostSessionFailureException(
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

public interface IPrivilegedHostHandoffClient
{
    bool HasRetainedHost { get; }

    /// <summary>
    /// Default false: unless overridden, a retained host is not reported as outliving the client.
    /// </summary>
    bool RetainedHostKeptUntilClientExits => false;

    /// <summary>
    /// Default trusts HasRetainedHost without any check; implementations that can probe the
    /// retained host should override this.
    /// </summary>
    Task<bool> HasVerifiedRetainedHostAsync(CancellationToken cancellationToken)
        => Task.FromResult(HasRetainedHost);

    Task<bool> AdoptAsync(
        PrivilegedHostHandoffDescriptor descriptor,
        PrivilegedLaunchIntent intent,
        CancellationToken cancellationToken);

    Task<PrivilegedHostHandoffDescriptor> PrepareHandoffAsync(
        PrivilegedHostLifetime hostLifetime,
        PrivilegedHostHandoffPurpose purpose,
        CancellationToken cancellationToken);

    Task<PrivilegedHostTransferResult> TransferToAsync(
        PrivilegedHostHandoffDescriptor descriptor,
        int replacementProcessId,
        CancellationToken cancellationToken);
}
