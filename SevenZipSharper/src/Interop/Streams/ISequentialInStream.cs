/*
 * COM interface through which the 7-Zip engine pulls input bytes from managed code.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace SevenZipSharper.Interop.Streams;

[Guid("23170F69-40C1-278A-0000-000300010000")]
[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
internal partial interface ISequentialInStream
{
	/// <summary>
	/// PreserveSig keeps the HRESULT as the return value; processedSize tells how many of the size
	/// bytes were filled.
	/// </summary>
	[PreserveSig]
	int Read([Out, MarshalUsing(CountElementName = nameof(size))] byte[] data, uint size, out uint processedSize);
}
