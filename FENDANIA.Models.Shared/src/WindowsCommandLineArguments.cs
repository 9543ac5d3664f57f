namespace FENDANIA.Models.Shared;

/// <summary>
/// Windows command-line argument grammar, forwarded to
/// <c>ZalnoRia.Core.WindowsCommandLineArguments</c>.
/// </summary>
public static class WindowsCommandLineArguments
{
    /// <inheritdoc cref="ZalnoRia.Core.WindowsCommandLineArguments.Parse(string?)"/>
    public static IReadOnlyList<string> Parse(string? commandLine) =>
        ZalnoRia.Core.WindowsCommandLineArguments.Parse(commandLine);

    /// <inheritdoc cref="ZalnoRia.Core.WindowsCommandLineArguments.Compose(string, string)"/>
    public static string Compose(string left, string right) =>
        ZalnoRia.Core.WindowsCommandLineArguments.Compose(left, right);

    /// <inheritdoc cref="ZalnoRia.Core.WindowsCommandLineArguments.Compose(IReadOnlyList{string}, IReadOnlyList{string})"/>
    public static IReadOnlyList<string> Compose(IReadOnlyList<string> left, IReadOnlyList<string> right) =>
        ZalnoRia.Core.WindowsCommandLineArguments.Compose(left, right);
}
