/*
 * Allocates, reads and frees zero-terminated wide strings in CoTaskMem memory, with 2-byte chars
 * on Windows and 4 bytes per char elsewhere.
 */
using System;
using System.Runtime.InteropServices;

namespace SevenZipSharper.Interop;

internal static class SevenZipWideString
{
	internal static nint Alloc(string value)
	{
		if (OperatingSystem.IsWindows())
		{
			return Marshal.StringToCoTaskMemUni(value);
		}
		int len = value.Length;
		// For example, "hi" takes (2 + 1) * 4 = 12 bytes, the last 4 being the terminator.
		nint result = Marshal.AllocCoTaskMem((len + 1) * 4);
		for (int i = 0; i < len; i++)
		{
			Marshal.WriteInt32(result, i * 4, value[i]);
		}
		Marshal.WriteInt32(result, len * 4, 0);
		return result;
	}

	internal static string? Read(nint ptr)
	{
		if (ptr == IntPtr.Zero)
		{
			return null;
		}
		if (OperatingSystem.IsWindows())
		{
			return Marshal.PtrToStringUni(ptr);
		}
		int length = 0;
		// The length is found by scanning for the first zero 4-byte unit; each unit is then cast
		// to one char.
		while (Marshal.ReadInt32(ptr, length * 4) != 0)
		{
			length++;
		}
		char[] chars = new char[length];
		for (int i = 0; i < length; i++)
		{
			chars[i] = (char)Marshal.ReadInt32(ptr, i * 4);
		}
		return new string(chars);
	}

	internal static void Free(nint ptr)
	{
		Marshal.FreeCoTaskMem(ptr);
	}
}
