using System.Runtime.InteropServices;

namespace SevenZipSharper.Interop;

/// <summary>
/// The blittable 16-byte managed form of a PROPVARIANT: the variant type, then an 8-byte value
/// (a number, a FILETIME or a pointer to a BSTR).
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = PropVariantLayout.ManagedSize)]
internal struct PropVariant
{
	[FieldOffset(0)]
	public ushort VarType;

	[FieldOffset(8)]
	public long Value;
}
