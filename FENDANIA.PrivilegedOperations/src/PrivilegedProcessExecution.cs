using System.Threading.Tasks;

namespace FENDANIA.PrivilegedOperations;

/// <summary>
/// Represents an asynchronous privileged process execution.
/// </summary>
/// <param name="Completion">Task that resolves with the process result.</param>
public sealed record PrivilegedProcessExecution(Task<int> Completion);
