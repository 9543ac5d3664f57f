/*
 * Builds an unmanaged PropVariant array for native calls, spacing elements by the platform's
 * stride, and returns a Release action the caller must run once the buffer is no longer used.
 */
using System;
using System.Runtime.InteropServices;

namespace SevenZipSharper.Interop;

internal static class PropVariantLayout
{
	internal const int ManagedSize = 16;

	internal static int GetPropVariantStride(bool isWindows, int pointerSize)
	{
		if (!isWindows)
		{
			return ManagedSize;
		}
		// Only Windows with 8-byte pointers uses the wider 24-byte spacing.
		if (pointerSize != 8)
		{
			return ManagedSize;
		}
		return 24;
	}
}

internal static class PropVariantMarshaller
{
	internal static (nint Buffer, Action Release) AllocValuesBuffer(PropVariant[] values)
	{
		int stride = PropVariantLayout.GetPropVariantStride(OperatingSystem.IsWindows(), IntPtr.Size);
		return PackAtStride(values, stride);
	}

	internal static (nint Buffer, Action Release) PackAtStride(PropVariant[] values, int stride)
	{
		// At the managed 16-byte size the array itself is pinned and its address returned, so
		// nothing is copied.
		if (stride == PropVariantLayout.ManagedSize)
		{
			GCHandle handle = GCHandle.Alloc(values, GCHandleType.Pinned);
			return (handle.AddrOfPinnedObject(), delegate
			{
				handle.Free();
			});
		}
		// Otherwise each element is copied and padded with zeros; for example, 3 values at stride
		// 24 take 72 bytes, with element 1 at offsets 24..39 and 40..47 zeroed.
		nint buf = Marshal.AllocCoTaskMem(values.Length * stride);
		for (int i = 0; i < values.Length; i++)
		{
			ReadOnlySpan<byte> src = MemoryMarshal.AsBytes(values.AsSpan(i, 1));
			for (int b = 0; b < PropVariantLayout.ManagedSize; b++)
			{
				Marshal.WriteByte(buf, i * stride + b, src[b]);
			}
			for (int j = PropVariantLayout.ManagedSize; j < stride; j++)
			{
				Marshal.WriteByte(buf, i * stride + j, 0);
			}
		}
		return (buf, delegate
		{
			Marshal.FreeCoTaskMem(buf);
		});
	}
}
