namespace ZalnoRia.Core.Windows.Helpers;

/// <summary>What the shell is asked to open: a file or folder, or a program with its arguments.</summary>
public sealed record ShellTarget(string FileName, string? Arguments = null);
