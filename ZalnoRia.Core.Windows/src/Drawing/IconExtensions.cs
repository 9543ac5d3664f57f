using System.Drawing;

namespace ZalnoRia.Core.Windows.Drawing;

public static class IconExtensions
{   
    /// <summary>
    /// Writes the icon to raw bytes using <see cref="Icon.Save(Stream)"/>.
    /// Returns <c>null</c> when the icon is null.
    /// </summary>
    public static byte[]? ToBytes(this Icon? icon)
    {
        if (icon is null)
            return null;

        using var ms = new MemoryStream();
        icon.Save(ms);
        return ms.ToArray();
    }

    public static Icon GetIcon(this string file, int index, bool getSmallIcon)
    {
        // The icon is cloned so it stays usable after the extracting helper is disposed.
        using var iconEx = new IconEx(file, getSmallIcon, index, false);
        return (Icon)System.Drawing.Icon.FromHandle(iconEx.IconHandle).Clone();
    }
}
