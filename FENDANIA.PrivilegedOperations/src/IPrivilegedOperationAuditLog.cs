namespace FENDANIA.PrivilegedOperations;

// Audit sink for privileged operations: intent, outcome, and unexpected-failure records,
// keyed by the audit identity.
public interface IPrivilegedOperationAuditLog
{
    /// <summary>
    /// Records an exception that falls outside the normal outcome path.
    /// </summary>
    ValueTask WriteUnexpectedFailureAsync(PrivilegedOperationAuditIdentity identity, Exception exception);
    /// <summary>
    /// An intent record goes before execution and an outcome record after, both under the same
    /// identity.
    /// </summary>
    ValueTask WriteIntentAsync(PrivilegedOperationAuditIdentity identity);
    ValueTask WriteOutcomeAsync(PrivilegedOperationAuditIdentity identity, PrivilegedExecutionOutcome outcome);
}
