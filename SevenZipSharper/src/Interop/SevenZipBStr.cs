/*
 * Allocates, reads and frees length-prefixed BSTR strings, using the system routines on Windows
 * and a layout with 4-byte characters elsewhere.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SevenZipSharper.Interop;

internal static class SevenZipBStr
{
	internal static nint Alloc(string value)
	{
		// This limit keeps len * 4 within int range.
		if (value.Length > 536870911)
		{
			throw new ArgumentException("String is too long to represent as a BSTR.", "value");
		}
		if (OperatingSystem.IsWindows())
		{
			return Marshal.StringToBSTR(value);
		}
		// The layout is a 4-byte byte count, 4 bytes per char, then a 4-byte zero, and the
		// returned pointer skips the prefix; "ab" gives a 16-byte block with 8 stored.
		int len = value.Length;
		int dataBytes = len * 4;
		nint block = Marshal.AllocCoTaskMem(4 + dataBytes + 4);
		Marshal.WriteInt32(block, dataBytes);
		nint data = block + 4;
		for (int i = 0; i < len; i++)
		{
			Marshal.WriteInt32(data, i * 4, value[i]);
		}
		Marshal.WriteInt32(data, dataBytes, 0);
		return data;
	}

	internal static string? Read(nint bstr)
	{
		if (bstr == IntPtr.Zero)
		{
			return null;
		}
		int byteLength = Marshal.ReadInt32(bstr - 4);
		if (byteLength < 0 || byteLength > 200000000)
		{
			return null;
		}
		if (OperatingSystem.IsWindows())
		{
			// On Windows the prefix counts 2-byte chars, so byteLength / 2 chars are read.
			return Marshal.PtrToStringUni(bstr, byteLength / 2);
		}
		int charCount = byteLength / 4;
		StringBuilder chars = new StringBuilder(charCount);
		for (int i = 0; i < charCount; i++)
		{
			int codePoint = Marshal.ReadInt32(bstr, i * 4);
			// Values above 0xFFFF up to 0x10FFFF become a surrogate pair; any other value is cast
			// to one char.
			if (codePoint > 0xFFFF && codePoint <= 0x10FFFF)
			{
				chars.Append(char.ConvertFromUtf32(codePoint));
			}
			else
			{
				chars.Append((char)codePoint);
			}
		}
		return chars.ToString();
	}

	internal static void Free(nint bstr)
	{
		if (bstr == IntPtr.Zero)
		{
			return;
		}
		if (OperatingSystem.IsWindows())
		{
			Marshal.FreeBSTR(bstr);
		}
		else
		{
			// Steps back over the prefix to release the whole block Alloc made.
			Marshal.FreeCoTaskMem(bstr - 4);
		}
	}
}
