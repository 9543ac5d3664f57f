using System.Runtime.InteropServices;

namespace ZalnoRia.Core.Windows.IO.Shell;

public static partial class ShellApi
{
    /// <summary>Tells the shell of a change, e.g. 0x08000000 (SHCNE_ASSOCCHANGED) after a file association.</summary>
    [LibraryImport("shell32.dll")]
    public static partial void SHChangeNotify(int eventId, int flags, nint item1, nint item2);
}
