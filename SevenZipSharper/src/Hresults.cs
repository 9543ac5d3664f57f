namespace SevenZipSharper;

/// <summary>The COM result codes the stream callbacks return to the 7-Zip engine.</summary>
internal static class Hresults
{
	internal const int Fail = unchecked((int)0x80004005);
	internal const int InvalidArg = unchecked((int)0x80070057);
}
