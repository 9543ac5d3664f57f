using System.Runtime.InteropServices;

namespace ZalnoRia.Core.Windows.Messaging;

/// <summary>Window messages between copies of the program: a plain message, or text in WM_COPYDATA.</summary>
public static partial class Messaging
{
    private const int WmCopyData = 0x004A;

    [StructLayout(LayoutKind.Sequential)]
    private struct CopyData
    {
        public nint dwData;
        public int cbData;
        public nint lpData;
    }

    public static void SendMessage(nint window, int message) => SendMessage(window, message, 0, 0);

    /// <summary>Sends the text as UTF-16 in a WM_COPYDATA message and returns when it is handled.</summary>
    public static void SendText(string text, nint window)
    {
        var data = Marshal.StringToHGlobalUni(text);
        var copyData = Marshal.AllocHGlobal(Marshal.SizeOf<CopyData>());
        try
        {
            Marshal.StructureToPtr(new CopyData { cbData = (text.Length + 1) * 2, lpData = data }, copyData, false);
            SendMessage(window, WmCopyData, 0, copyData);
        }
        finally
        {
            Marshal.FreeHGlobal(copyData);
            Marshal.FreeHGlobal(data);
        }
    }

    /// <summary>The text of a WM_COPYDATA message, from its lParam.</summary>
    public static string? GetText(nint lParam)
    {
        if (lParam == 0)
            return null;

        var copyData = Marshal.PtrToStructure<CopyData>(lParam);
        return copyData.lpData == 0 ? null : Marshal.PtrToStringUni(copyData.lpData, copyData.cbData / 2).TrimEnd('\0');
    }

    [LibraryImport("user32.dll", EntryPoint = "SendMessageW")]
    private static partial nint SendMessage(nint window, int message, nint wParam, nint lParam);
}
