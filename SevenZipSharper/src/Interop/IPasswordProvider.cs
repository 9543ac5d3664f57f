using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace SevenZipSharper.Interop;

/// <summary>The engine's text-password callback; the password goes out as a BSTR.</summary>
[Guid("23170F69-40C1-278A-0000-000500100000")]
[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
internal partial interface IPasswordProvider
{
	[PreserveSig]
	int GetPassword([MarshalUsing(typeof(SevenZipBStrMarshaller))] out string password);
}
