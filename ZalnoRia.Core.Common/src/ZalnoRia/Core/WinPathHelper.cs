/*
 * Gets standard Windows folder paths from Environment.GetFolderPath, looking each one up again
 * every time its property is read rather than caching it.
 */
namespace ZalnoRia.Core;

/// <summary>The Windows folders the program looks in, for the machine and the signed-in user.</summary>
public static class WinPathHelper
{
    public static string WindowsDirectory => Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    public static string ProgramFiles => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    public static string ProgramFilesX86 => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
    public static string LocalApplicationData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    public static string CommonApplicationData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    public static string CommonDocuments => Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
    public static string MyDocuments => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    /// <summary>
    /// Downloads is built as the user profile folder plus "Downloads", so it is always that
    /// subfolder of the profile.
    /// </summary>
    public static string DownloadsDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    /// <summary>
    /// GetTempPath returns the path with a trailing separator; trimming it gives the same form as
    /// the other folders here.
    /// </summary>
    public static string UserTemp => Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);
}
