/*
 * Keeps a single Win32 icon handle for a file or folder. The constructor first asks ExtractIconEx
 * for one large and one small icon at the given index, keeps the size asked for and destroys the
 * other. If that yields no handle, or the path is a directory, it falls back to SHGetFileInfo,
 * which returns the shell's icon. The instance owns the handle until Dispose destroys it.
 */
using System.Runtime.InteropServices;

namespace ZalnoRia.Core.Windows.Drawing;

/// <summary>
/// Holds one icon handle taken from a file: the icon at index (ExtractIconEx), or the shell's icon
/// for the file or folder when the file has none there. The handle is destroyed on Dispose.
/// </summary>
public sealed partial class IconEx : IDisposable
{
    private const uint FileAttributeDirectory = 0x10;
    private const uint ShgfiIcon = 0x100;
    private const uint ShgfiSmallIcon = 0x1;
    private const uint ShgfiUseFileAttributes = 0x10;

    public IconEx(string file, bool smallIcon, int index, bool isDirectory)
    {
        if (!isDirectory)
        {
            var large = new nint[1];
            var small = new nint[1];
            if (ExtractIconEx(file, index, large, small, 1) > 0)
            {
                IconHandle = smallIcon ? small[0] : large[0];
                // The size not asked for is destroyed at once, since only one handle is kept and
                // released on Dispose.
                DestroyIcon(smallIcon ? large[0] : small[0]);
            }
        }

        // Zero here means a directory, or no icon was extracted at that index.
        if (IconHandle == 0)
        {
            var info = new ShFileInfo();
            // For directories the use-file-attributes flag makes the shell answer from the
            // directory attribute alone.
            var flags = ShgfiIcon | (smallIcon ? ShgfiSmallIcon : 0) | (isDirectory ? ShgfiUseFileAttributes : 0);
            if (SHGetFileInfo(file, isDirectory ? FileAttributeDirectory : 0, ref info, (uint)Marshal.SizeOf<ShFileInfo>(), flags) != 0)
                IconHandle = info.hIcon;
        }
    }

    /// <summary>The icon handle, or zero when the file gave none.</summary>
    public nint IconHandle { get; private set; }

    public void Dispose()
    {
        if (IconHandle != 0)
            DestroyIcon(IconHandle);
        // Zeroing the handle makes a repeated Dispose skip DestroyIcon.
        IconHandle = 0;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        /// <summary>
        /// The fixed sizes match the native structure's inline buffers, so Marshal.SizeOf gives the
        /// size the shell expects.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [LibraryImport("shell32.dll", EntryPoint = "ExtractIconExW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint ExtractIconEx(string file, int iconIndex, [Out] nint[] largeIcons, [Out] nint[] smallIcons, uint icons);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string path, uint fileAttributes, ref ShFileInfo info, uint infoSize, uint flags);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool DestroyIcon(nint icon);
}
