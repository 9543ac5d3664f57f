namespace FENDANIA.PrivilegedOperations;

// Internal validate-only policy for system-restore-point requests: only the operation kind
// is checked.
internal static class SystemRestorePointRequestPolicy
{
    public static bool HasValidShape(PrivilegedOperationRequest request)
    {
        // No payload fields are inspected here, so any restore-point request shape passes.
        return request.OperationKind == PrivilegedOperationKind.CreateSystemRestorePoint;
    }
}
