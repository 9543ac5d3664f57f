/*
 * Records describing a 7z encoded header: the position and size of its packed bytes, the coders
 * and bind pairs that decode it, and whether an AES coder is among them.
 */
using System.Buffers.Binary;

namespace ZalnoRia.Core.Compression;

internal sealed record SevenZipHeaderCoder(
    byte[] MethodId,
    byte[] Properties,
    int InputIndex,
    int OutputIndex);

internal sealed record SevenZipEncodedHeader(
    ulong PackPosition,
    ulong PackSize,
    SevenZipHeaderCoder[] Coders,
    (int InIndex, int OutIndex)[] BindPairs,
    int[] PackedInputs,
    ulong[] OutputSizes,
    bool ContainsAesCoder);
