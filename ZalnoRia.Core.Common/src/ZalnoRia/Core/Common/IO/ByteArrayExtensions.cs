using System.Text;

namespace ZalnoRia.Core.Common.IO;

/// <summary>
/// Scans raw file bytes for version-resource keys and their values (VS_VERSIONINFO String and
/// Var blocks: wLength, wValueLength, wType, then the key, padding to 32 bits and the value).
/// </summary>
public static class ByteArrayExtensions
{
    /// <summary>Index of the first occurrence of the text, encoded (UTF-16 when null), at or after start; -1 if absent.</summary>
    public static int IndexOf(this byte[] bytes, string text, Encoding? encoding, int start)
    {
        if (start < 0 || start >= bytes.Length)
            return -1;

        var found = bytes.AsSpan(start).IndexOf((encoding ?? Encoding.Unicode).GetBytes(text));
        return found == -1 ? -1 : start + found;
    }

    /// <summary>The bytes from position to the end, or null when position is outside the array.</summary>
    public static byte[]? GetAfter(this byte[] bytes, int position)
        => position < 0 || position >= bytes.Length ? null : bytes[position..];

    /// <summary>
    /// The text value that follows the key; wValueLength is read into longs (two bytes) and an
    /// empty string is returned when it is zero. Null when the key is not found.
    /// </summary>
    public static string? GetString(this byte[] bytes, string key, byte[] longs, Encoding encoding)
    {
        var position = bytes.IndexOf(key, encoding, 0);
        if (position == -1)
            return null;

        if (position >= 4)
        {
            Array.Copy(bytes, position - 4, longs, 0, 2);
            if (BitConverter.ToUInt16(longs, 0) == 0)
                return string.Empty;
        }

        var charSize = encoding.GetByteCount("\0");
        var start = ValueStart(position, encoding.GetByteCount(key) + charSize);
        var end = start;
        while (end + charSize <= bytes.Length && bytes.AsSpan(end, charSize).ContainsAnyExcept((byte)0))
            end += charSize;

        return start >= bytes.Length ? string.Empty : encoding.GetString(bytes, start, end - start);
    }

    /// <summary>
    /// The bytes that follow the key and its terminator of size bytes, up to the end of the block
    /// given by its wLength (or the end of the array). Null when the key is not found.
    /// </summary>
    public static byte[]? GetBytes(this byte[] bytes, string key, Encoding? encoding, int size)
    {
        encoding ??= Encoding.Unicode;
        var position = bytes.IndexOf(key, encoding, 0);
        if (position == -1)
            return null;

        var start = position + encoding.GetByteCount(key) + size;
        var end = position >= 6 ? position - 6 + BitConverter.ToUInt16(bytes, position - 6) : bytes.Length;
        if (end > bytes.Length || end < start)
            end = bytes.Length;

        return start >= bytes.Length ? [] : bytes[start..end];
    }

    /// <summary>Splits the bytes at each occurrence of the delimiter; empty parts are kept.</summary>
    public static IEnumerable<byte[]> Split(this byte[] bytes, byte[] delimiter)
    {
        var start = 0;
        int found;
        while (delimiter.Length > 0 && (found = bytes.AsSpan(start).IndexOf(delimiter)) != -1)
        {
            yield return bytes[start..(start + found)];
            start += found + delimiter.Length;
        }

        yield return bytes[start..];
    }

    /// <summary>
    /// Offset of a block's value: the block starts six bytes before its key and the value is
    /// aligned to 32 bits from that start.
    /// </summary>
    private static int ValueStart(int keyPosition, int keyLength)
    {
        var blockStart = keyPosition - 6;
        var offset = 6 + keyLength;
        return blockStart + ((offset + 3) & ~3);
    }
}
