namespace FENDANIA.Models.Shared.V1.ClientUpdates;

/// <summary>Where the coordinator keeps the copy of itself that it runs from.</summary>
public static class ClientUpdateCoordinatorSnapshotAuthority
{
    public static string GetRoot(string localStorageFolder) => Path.Combine(localStorageFolder, "ClientUpdateCoordinator");

    /// <summary>The one folder every start copies itself into.</summary>
    public static string GetCurrentFolder(string root) => Path.Combine(root, "current");

    public static string GetLeasePath(string root) => Path.Combine(root, "coordinator.lease");

    /// <summary>Where older versions left one temporary copy per start.</summary>
    public static string GetLegacyTemporaryRoot(string appTempFolder) => Path.Combine(appTempFolder, "ClientUpdateCoordinator");
}

/// <summary>Takes the coordinator folder's lease and clears its folders.</summary>
public static class ClientUpdateCoordinatorFolder
{
    // ERROR_SHARING_VIOLATION and ERROR_LOCK_VIOLATION as HRESULTs.
    private const int SharingViolation = unchecked((int)0x80070020);
    private const int LockViolation = unchecked((int)0x80070021);

    /// <summary>Opens the lease file exclusively; another holder gives Busy, any other failure Unavailable.</summary>
    public static CoordinatorFolderLease TryAcquireLease(string leasePath)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(leasePath)!);
            var stream = new FileStream(leasePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return new CoordinatorFolderLease(CoordinatorLeaseStatus.Acquired, stream, null);
        }
        catch (IOException ex) when (IsInUse(ex))
        {
            return new CoordinatorFolderLease(CoordinatorLeaseStatus.Busy, null, ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new CoordinatorFolderLease(CoordinatorLeaseStatus.Unavailable, null, ex);
        }
    }

    /// <summary>Removes each folder under the legacy root, reporting each one's outcome.</summary>
    public static IEnumerable<CoordinatorFolderSweepEntry> SweepLegacy(string root)
    {
        if (!Directory.Exists(root))
            yield break;

        foreach (var folder in Directory.EnumerateDirectories(root))
        {
            var result = TryClear(folder, canceled: false);
            if (result.Outcome == CoordinatorFolderOutcome.Cleared)
                result = Attempt(() => Directory.Delete(folder));
            yield return new CoordinatorFolderSweepEntry(folder, result);
        }
    }

    /// <summary>
    /// Empties the folder (a missing folder is already clear). Busy while a running copy holds a file
    /// open; Unavailable when the storage can't be used. After a cancelled deploy the folder is still
    /// cleared and the attempt reports Failed.
    /// </summary>
    public static CoordinatorFolderResult TryClear(string folder, bool canceled)
    {
        var result = Attempt(() =>
        {
            if (!Directory.Exists(folder))
                return;
            foreach (var file in Directory.EnumerateFiles(folder))
                File.Delete(file);
            foreach (var child in Directory.EnumerateDirectories(folder))
                Directory.Delete(child, recursive: true);
        });
        return canceled && result.Outcome == CoordinatorFolderOutcome.Cleared
            ? new CoordinatorFolderResult(CoordinatorFolderOutcome.Failed, new OperationCanceledException())
            : result;
    }

    private static CoordinatorFolderResult Attempt(Action clear)
    {
        try
        {
            clear();
            return new CoordinatorFolderResult(CoordinatorFolderOutcome.Cleared);
        }
        catch (IOException ex) when (IsInUse(ex))
        {
            return new CoordinatorFolderResult(CoordinatorFolderOutcome.Busy, ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new CoordinatorFolderResult(CoordinatorFolderOutcome.Unavailable, ex);
        }
    }

    private static bool IsInUse(IOException ex) => ex.HResult is SharingViolation or LockViolation;
}
