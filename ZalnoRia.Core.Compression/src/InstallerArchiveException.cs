namespace ZalnoRia.Core.Compression;

/// <summary>
///     Signals an installer archive failure together with its classified kind.
/// </summary>
public sealed class InstallerArchiveException : IOException
{
    /// <summary>
    ///     Initializes a new instance with the failure kind and message.
    /// </summary>
    /// <param name="failureKind">The classified failure kind.</param>
    /// <param name="message">The error message.</param>
    public InstallerArchiveException(InstallerArchiveFailureKind failureKind, string message)
        : base(message)
    {
        // Deriving from IOException lets existing I/O catch blocks handle archive failures, while
        // the stored kind still lets callers branch on the cause.
        FailureKind = failureKind;
    }

    /// <summary>
    ///     Gets the classified failure kind.
    /// </summary>
    public InstallerArchiveFailureKind FailureKind { get; }
}
