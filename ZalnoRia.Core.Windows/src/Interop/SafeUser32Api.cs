using System.Runtime.InteropServices;

namespace ZalnoRia.Core.Windows.Interop;

public static partial class SafeUser32Api
{
    /// <summary>The top-level window with the class and title given (a null class matches any), or zero.</summary>
    [LibraryImport("user32.dll", EntryPoint = "FindWindowW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint FindWindow(string? className, string windowName);
}
