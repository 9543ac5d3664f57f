/*
 * Declares the contracts the privileged operations code relies on: process inspection and launch,
 * portable package receipts and preparation, update authorization, maintenance authority lookup,
 * nonce replay tracking, shortcut and restore point execution, scheduled integration storage and
 * uninstall entry access. Each interface only states a contract, so any implementation can be
 * supplied to callers.
 */
using ZalnoRia.Core;

namespace FENDANIA.PrivilegedOperations;

public interface IPrivilegedProcessInspector
{
    PrivilegedProcessInspection Inspect(ProcessStopTarget target);
}

public interface IPrivilegedProcessRunner
{
    PrivilegedProcessExecution Start(PrivilegedProcessInvocation invocation);
}

public interface IPrivilegedPortableReceiptStore
{
    /// <summary>
    /// Returns an IDisposable, so whatever Acquire holds for one package is released by disposing
    /// it. It is keyed by the same package Guid that Read and Delete take.
    /// </summary>
    IDisposable Acquire(Guid packageUid);
    PrivilegedPortablePackageReceipt Read(Guid packageUid);
    void Write(PrivilegedPortablePackageReceipt receipt);
    void Delete(Guid packageUid);
}

public interface IPrivilegedPortablePackageExecutor
{
    ValueTask<PrivilegedOperationPreparation> PrepareAsync(PrivilegedPortablePackageOperation operation, CancellationToken cancellationToken);
}

public interface IProductUpdateAuthorizer
{
    PrivilegedValidationResult Authorize(string resolvedArtifactPath);
}

public interface IRegisteredMaintenanceAuthorityResolver
{
    RegisteredMaintenanceAuthorityResolution Resolve(
        Guid packageUid,
        PrivilegedOperationKind operationKind,
        RegisteredMaintenanceTarget target);
}

public interface IReplayCache
{
    /// <summary>
    /// Takes the nonce along with the current time and its expiry. The bool result is the only
    /// signal of whether the nonce may be used.
    /// </summary>
    bool TryUse(string nonce, DateTimeOffset nowUtc, DateTimeOffset expiresAtUtc);
}

public interface ISharedShortcutExecutor
{
    Task<PrivilegedExecutionResult> ExecuteAsync(SharedShortcutChoice choice, CancellationToken cancellationToken);
}

public interface ISystemRestorePointExecutor
{
    Task<PrivilegedExecutionResult> ExecuteAsync(CancellationToken cancellationToken);
}

public interface IScheduledIntegrationStore
{
    ScheduledIntegrationRegistration? Load();
    void Save(ScheduledIntegrationRegistration registration);
    void Delete();
}

public interface IUninstallEntryRegistry
{
    string ReadDisplayName(UninstallEntryRemovalRequest request);
    bool Exists(UninstallEntryRemovalRequest request);
    void Delete(UninstallEntryRemovalRequest request);
}
