/*
 * Builds PE images in memory and feeds them, along with ELF, Mach-O and unrecognised bytes,
 * through GetPlatformInfo on a temporary file. Each case checks format, OS, architecture, bitness
 * and the .NET target. BuildPe is internal and static so that InstalledAppsTests can reuse it to
 * write executables with valid headers.
 */
using System.Buffers.Binary;
using ZalnoRia.Core.Common.IO;

namespace QuickInstaller.Tests.Core;

[TestClass]
public class BinaryPlatformDetectorTests
{
    /// <summary>
    /// A minimal PE image: DOS header, COFF header, optional header whose CLR directory (when
    /// corFlags is given) points through one section to a CLI header holding the flags.
    /// </summary>
    internal static byte[] BuildPe(ushort machine, bool pe32Plus, uint? corFlags)
    {
        // 0x600 bytes are enough for the headers plus the CLI header at file offset 0x400, which
        // the section maps to.
        var image = new byte[0x600];
        var span = image.AsSpan();
        image[0] = (byte)'M';
        image[1] = (byte)'Z';
        const int peOffset = 0x80;
        // Offset 0x3C of the DOS header holds the file offset of the PE signature, here 0x80.
        BinaryPrimitives.WriteUInt32LittleEndian(span[0x3C..], peOffset);
        BinaryPrimitives.WriteUInt32LittleEndian(span[peOffset..], 0x00004550);
        var coff = peOffset + 4;
        // Optional header sizes for PE32+ and PE32. The 16-byte difference matches the gap in the
        // data directory offsets below (112 versus 96).
        ushort optionalSize = (ushort)(pe32Plus ? 240 : 224);
        BinaryPrimitives.WriteUInt16LittleEndian(span[coff..], machine);
        // The section count is one, matching the single section header written below.
        BinaryPrimitives.WriteUInt16LittleEndian(span[(coff + 2)..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(span[(coff + 16)..], optionalSize);
        var optional = coff + 20;
        BinaryPrimitives.WriteUInt16LittleEndian(span[optional..], (ushort)(pe32Plus ? 0x20B : 0x10B));
        var directories = optional + (pe32Plus ? 112 : 96);
        // The four bytes just before the data directories hold the directory count, set to 16.
        BinaryPrimitives.WriteUInt32LittleEndian(span[(directories - 4)..], 16);
        if (corFlags is { } flags)
        {
            // Directory entries are 8 bytes each, so offset 112 is entry 14, the CLR header: RVA
            // 0x2000, size 0x48.
            BinaryPrimitives.WriteUInt32LittleEndian(span[(directories + 112)..], 0x2000);
            BinaryPrimitives.WriteUInt32LittleEndian(span[(directories + 116)..], 0x48);
            // The section header follows the optional header. Its virtual address (+12) is 0x2000
            // and its raw data pointer (+20) is 0x400, so the CLR RVA maps to 0x2000 − 0x2000 +
            // 0x400 = 0x400 in the file.
            var section = optional + optionalSize;
            BinaryPrimitives.WriteUInt32LittleEndian(span[(section + 8)..], 0x1000);
            BinaryPrimitives.WriteUInt32LittleEndian(span[(section + 12)..], 0x2000);
            BinaryPrimitives.WriteUInt32LittleEndian(span[(section + 16)..], 0x200);
            BinaryPrimitives.WriteUInt32LittleEndian(span[(section + 20)..], 0x400);
            // The flags field sits at offset 16 of the CLI header.
            BinaryPrimitives.WriteUInt32LittleEndian(span[(0x400 + 16)..], flags);
        }
        return image;
    }

    private static BinaryPlatformInfo Detect(byte[] content)
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(file, content);
            // GetPlatformInfo works on a path, so the bytes go through a temp file that the
            // finally deletes.
            return file.GetPlatformInfo();
        }
        finally
        {
            File.Delete(file);
        }
    }

    [TestMethod]
    [DataRow((ushort)0x8664, true, -1, CpuArch.X64, 64, DotNetTarget.NotDotNet)]
    [DataRow((ushort)0xAA64, true, 0x1, CpuArch.Arm64, 64, DotNetTarget.Arm64)]
    [DataRow((ushort)0x014C, false, 0x1, CpuArch.X86, 32, DotNetTarget.AnyCpu)]
    [DataRow((ushort)0x014C, false, 0x20003, CpuArch.X86, 32, DotNetTarget.AnyCpu32Preferred)]
    [DataRow((ushort)0x014C, false, 0x3, CpuArch.X86, 32, DotNetTarget.X86)]
    [DataRow((ushort)0x8664, false, 0x1, CpuArch.Unknown, 32, DotNetTarget.Unknown)] // machine and magic disagree
    public void PeHeaders_GiveArchitectureAndDotNetTarget(ushort machine, bool pe32Plus, int corFlags, CpuArch arch, int bitness, DotNetTarget target)
    {
        // A corFlags of -1 becomes null, so BuildPe writes no CLR directory. IsManagedDotNet is
        // expected exactly when corFlags is non-negative; for example, 0x3 gives X86 and 0x20003
        // gives AnyCpu32Preferred.
        var info = Detect(BuildPe(machine, pe32Plus, corFlags < 0 ? null : (uint)corFlags));

        info.Format.ShouldBe(BinaryFormat.PE);
        info.Os.ShouldBe(BinaryOs.Windows);
        info.Arch.ShouldBe(arch);
        info.Bitness.ShouldBe(bitness);
        info.IsManagedDotNet.ShouldBe(corFlags >= 0);
        info.DotNetTarget.ShouldBe(target);
    }

    [TestMethod]
    public void ElfMachOAndOtherHeaders()
    {
        // Class byte 2 and machine 183 at offset 18 are expected to read as a 64-bit Linux Arm64
        // ELF.
        byte[] elf = [0x7F, (byte)'E', (byte)'L', (byte)'F', 2, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 2, 0, 183, 0];
        Detect(elf).ShouldBe(new BinaryPlatformInfo(BinaryFormat.ELF, BinaryOs.Linux, CpuArch.Arm64, 64, false, DotNetTarget.NotDotNet));

        byte[] machO = [0xCF, 0xFA, 0xED, 0xFE, 0x07, 0x00, 0x00, 0x01];
        Detect(machO).ShouldBe(new BinaryPlatformInfo(BinaryFormat.MachO, BinaryOs.MacOS, CpuArch.X64, 64, false, DotNetTarget.NotDotNet));

        // Text with no known header bytes yields Unknown rather than an exception.
        Detect("plain text"u8.ToArray()).Format.ShouldBe(BinaryFormat.Unknown);
        Detect([(byte)'M', (byte)'Z', 0]).Format.ShouldBe(BinaryFormat.Unknown); // truncated header
    }
}
