using System.Buffers;
using System.Buffers.Binary;

namespace ZalnoRia.Core.Common.IO;

/// <summary>Platform information detected for a binary file.</summary>
public sealed record BinaryPlatformInfo(
    BinaryFormat Format,
    BinaryOs Os,
    CpuArch Arch,
    int? Bitness,
    bool IsManagedDotNet,
    DotNetTarget DotNetTarget);
