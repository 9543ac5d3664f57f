namespace ZalnoRia.Core.Windows.Processes;

/// <summary>
/// Describes a process to start: executable, arguments, working directory, identity to run as,
/// launch target, window visibility and an optional wait timeout.
/// </summary>
public sealed record ProcessRequest
{
    /// <summary>Executable path/name.</summary>
    public required string FileName { get; init; }

    public string? Arguments { get; init; }

    public string? WorkingDirectory { get; init; }

    /// <summary>
    /// Defaults to inheriting the caller's identity, which the resolver maps to a plain launch.
    /// </summary>
    public ProcessIdentity RunAs { get; init; } = ProcessIdentity.Inherit;

    /// <summary>
    /// Execution target; independent of process identity. Default is
    /// <see cref="ProcessLaunchTarget.Shell"/>.
    /// </summary>
    public ProcessLaunchTarget Target { get; init; } = ProcessLaunchTarget.Shell;

    /// <summary>No console window when true. Default false.</summary>
    public bool CreateNoWindow { get; init; }

    /// <summary>
    /// Null means no timeout value is given.
    /// </summary>
    public TimeSpan? WaitTimeout { get; init; }
}
