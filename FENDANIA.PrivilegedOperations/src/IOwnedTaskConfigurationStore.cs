namespace FENDANIA.PrivilegedOperations;

// Owned-task configuration store: snapshot of task names, typed read-back, save and delete
// of owned task kinds, and deletion of all other tasks.
public interface IOwnedTaskConfigurationStore : IDisposable
{
    /// <summary>
    /// Takes a snapshot of task names before reads, saves or deletes.
    /// </summary>
    void SnapshotTaskNames();
    OwnedTaskReadback Read(OwnedTaskKind kind);
    void Save(OwnedTaskDefinition definition);
    void Delete(OwnedTaskKind kind);
    /// <summary>
    /// Deletes every task whose kind is not in the retained set.
    /// </summary>
    void DeleteOtherTasks(IReadOnlySet<OwnedTaskKind> retainedKinds);
}
