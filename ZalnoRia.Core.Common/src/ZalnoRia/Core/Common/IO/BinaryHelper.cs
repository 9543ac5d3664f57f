namespace ZalnoRia.Core.Common.IO;

/// <summary>Container format of a binary file.</summary>
public enum BinaryFormat
{
    Unknown,
    PE,
    ELF,
    MachO,
    MachOFat,
}

/// <summary>Operating system a binary file is built for.</summary>
public enum BinaryOs
{
    Unknown,
    Windows,
    Linux,
    MacOS,
}

/// <summary>CPU architecture of a binary file or host.</summary>
public enum CpuArch
{
    Unknown,
    X86,
    X64,
    Arm,
    Arm64,
    Itanium,

    /// <summary>The 32-bit ARM name some callers use.</summary>
    Arm32 = Arm,
}

/// <summary>CPU target of a .NET assembly, or NotDotNet for native binaries.</summary>
public enum DotNetTarget
{
    NotDotNet,
    Unknown,
    AnyCpu,
    AnyCpu32Preferred,
    X86,
    X64,
    Arm,
    Arm64,

    /// <summary>The names some callers use.</summary>
    AnyCpuPreferred = AnyCpu32Preferred,
    Arm32 = Arm,
}
