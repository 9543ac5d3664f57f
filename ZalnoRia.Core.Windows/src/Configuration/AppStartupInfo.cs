using System.Diagnostics;
using System.Reflection;

namespace ZalnoRia.Core.Windows.Configuration;

/// <summary>Facts about the running program: its executable, version and command line.</summary>
public static class AppStartupInfo
{
    public static string ExecutablePath { get; } = Environment.ProcessPath ?? Environment.GetCommandLineArgs()[0];

    public static string ExecutableName => Path.GetFileName(ExecutablePath);

    /// <summary>The command-line arguments, without the program itself.</summary>
    public static string[] Arguments { get; internal set; } = Environment.GetCommandLineArgs()[1..];

    /// <summary>
    /// The arguments as switches: "/UPDATE /MINIMIZED" gives the keys UPDATE and MINIMIZED; words
    /// after a switch are its value.
    /// </summary>
    public static IDictionary<string, string> ArgumentsDictionary => Arguments.GetCommandLineArgs();

    public static Version FileVersion { get; } = FileVersionInfo.GetVersionInfo(ExecutablePath) is { } info
        ? new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart)
        : new Version();

    public static string ProductName { get; } =
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyProductAttribute>()?.Product
        ?? Path.GetFileNameWithoutExtension(ExecutablePath);
}
