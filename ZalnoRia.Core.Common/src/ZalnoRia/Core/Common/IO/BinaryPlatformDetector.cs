using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace ZalnoRia.Core.Common.IO
{
    /// <summary>
    /// Determines the platform information (format, OS, architecture, and .NET details) for a binary file by analyzing its headers.
    /// </summary>
    /// <remarks>BinaryPlatformDetector provides methods for detecting whether a file is a recognized binary executable, library, or bundle format such as PE (Windows), ELF (Linux), or Mach-O (macOS), and for extracting details such as the file's operating system, CPU architecture, bitness, and whether it is a .NET assembly as well as its intended CPU target. This information can be useful for tooling, installers, or automated deployment scenarios that need to verify that binaries match the expected environment. Files that end before their headers are complete, or that cannot be identified, are reported as Unknown.</remarks>
    public static class BinaryPlatformDetector
    {
        /// <summary>
        /// Retrieves the platform-related binary information for the file at the specified path.
        /// </summary>
        /// <remarks>If the specified file does not exist, all properties of the result are set to their default or unknown values. The method does not throw exceptions for missing files; callers should check the result for unknown values if needed.
        /// </remarks>
        /// <param name="path">A value of type string that specifies the file system path of the binary to analyze.</param>
        /// <returns>A BinaryPlatformInfo object containing details about the binary format, operating system, architecture, bitness, and .NET association. Returns a default instance with unknown values if the file does not exist.</returns>
        public static BinaryPlatformInfo GetPlatformInfo(this string path)
        {
            // File.Exists also returns false for a null, empty or inaccessible path, so those give
            // the all-Unknown result instead of throwing.
            if (!File.Exists(path))
            {
                return new(BinaryFormat.Unknown, BinaryOs.Unknown, CpuArch.Unknown, null,false, DotNetTarget.NotDotNet);
            }
            // FileShare.ReadWrite lets the file be inspected while another process has it open for
            // writing.
            using var fs = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);

            // Only integers and raw bytes are read, so the encoding has no effect, and disposing
            // this reader also closes fs.
            using var br = new BinaryReader(fs, Encoding.UTF8, false);

            // A truncated header makes BinaryReader throw EndOfStreamException, and from any of
            // the three readers that reports everything as Unknown, even for a file already seen
            // to start with MZ.
            try
            {
                // ---- PE (MZ) ----
                if (fs.Length >= 2)
                {
                    // Each check rewinds to offset 0 because the previous one consumed the leading
                    // bytes.
                    fs.Position = 0;
                    var magic2 = br.ReadUInt16();
                    if (magic2 == 0x5A4D) /* MZ */
                    {
                        return ReadPe(br);
                    }
                }

                // ---- ELF ----
                if (fs.Length >= 4)
                {
                    fs.Position = 0;
                    var b0 = br.ReadByte();
                    var b1 = br.ReadByte();
                    var b2 = br.ReadByte();
                    var b3 = br.ReadByte();

                    if (b0 == 0x7F && b1 == (byte)'E' && b2 == (byte)'L' && b3 == (byte)'F')
                    {
                        return ReadElf(br);
                    }
                }

                // ---- Mach-O ----
                if (fs.Length >= 4)
                {
                    fs.Position = 0;

                    // The magic is read little-endian. ReadMachO accepts both byte orders and
                    // returns an Unknown format for anything else, which falls through to the
                    // final result.
                    var magic = br.ReadUInt32();
                    var res = ReadMachO(br, magic);
                    if (res.Format != BinaryFormat.Unknown)
                    {
                        return res;
                    }
                }
            }
            catch (EndOfStreamException)
            {
                return new(BinaryFormat.Unknown, BinaryOs.Unknown, CpuArch.Unknown,null, false, DotNetTarget.NotDotNet);
            }


            // This is reached for files shorter than two bytes and for unrecognised magic numbers.
            return new(BinaryFormat.Unknown, BinaryOs.Unknown, CpuArch.Unknown, null,false, DotNetTarget.NotDotNet);
        }

        private static BinaryPlatformInfo ReadPe(BinaryReader br)
        {
            var fs = br.BaseStream;

            // 1. Read e_lfanew (header points to PE\0\0)
            fs.Position = 0x3C;
            // e_lfanew is stored at 0x3C, so a file under 64 bytes ends in EndOfStreamException.
            uint peOffset = br.ReadUInt32();
            // At least 256 bytes must follow the PE signature offset. For a 1000-byte file,
            // offsets above 744 are rejected. Any file under 256 bytes fails here, because
            // fs.Length - 256 is negative.
            if (peOffset == 0 || peOffset > fs.Length - 256)
            {
                return new(BinaryFormat.PE, BinaryOs.Windows, CpuArch.Unknown, null, false, DotNetTarget.NotDotNet);
            }
            fs.Position = peOffset;
            // Read little-endian, 0x00004550 is the signature bytes "PE\0\0".
            if (br.ReadUInt32() != 0x00004550)
            {
                return new(BinaryFormat.PE, BinaryOs.Windows, CpuArch.Unknown, null, false, DotNetTarget.NotDotNet);
            }

            // 2. COFF File Header
            ushort machine = br.ReadUInt16();
            var numberOfSections = br.ReadUInt16();
            _ = br.ReadUInt32(); // TimeDateStamp
            _ = br.ReadUInt32(); // PointerToSymbolTable
            _ = br.ReadUInt32(); // NumberOfSymbols
            ushort sizeOfOptionalHeader = br.ReadUInt16();
            _ = br.ReadUInt16(); // Characteristics

            CpuArch arch = PeMachineToArch(machine);

            // This is the offset just past the 20-byte COFF header, where the optional header
            // starts, and the data directory offsets below are measured from it.
            long optAtCoffStart = fs.Position;

            // 3. Optional header magic -> determine bitness; then locate the data directories (96 bytes in for PE32, 112 for PE32+)
            ushort optMagic = br.ReadUInt16();
            int? bitness = optMagic switch
            {
                0x10B => 32, // PE32
                0x20B => 64, // PE32+
                _ => null
            };

            // NumberOfRvaAndSizes occupies the 4 bytes just before these offsets.
            long dataDirStart = optMagic switch
            {
                0x10B => optAtCoffStart + 96, // PE32
                0x20B => optAtCoffStart + 112, // PE32+
                _ => -1
            };

            // This rejects an unrecognised magic, an optional header that runs past the end of the
            // file, or one too short to reach the data directories. For PE32 with
            // SizeOfOptionalHeader 224, the directories span bytes 96 to 224.
            if (dataDirStart < 0 || optAtCoffStart + sizeOfOptionalHeader > fs.Length || dataDirStart > optAtCoffStart + sizeOfOptionalHeader)
            {
                return new(BinaryFormat.PE, BinaryOs.Windows, CpuArch.Unknown, null, false, DotNetTarget.NotDotNet);
            }

            fs.Position = dataDirStart - 4;
            uint numberOfRvaAndSizes = br.ReadUInt32();
            // The declared directory count must fit in the declared optional header size. In that
            // PE32 example, (224 - 96) / 8 allows at most 16 entries.
            if (numberOfRvaAndSizes > (optAtCoffStart + sizeOfOptionalHeader - dataDirStart) / 8)
            {
                return new(BinaryFormat.PE, BinaryOs.Windows, CpuArch.Unknown, null, false, DotNetTarget.NotDotNet);
            }

            // 4. CLR data directory (index 14) = RVA (4 bytes), Size (4 bytes)
            bool isDotNet = false;
            DotNetTarget target = DotNetTarget.NotDotNet;

            // 5. Optional: detailed .NET target via CLI header CorFlags
            if (numberOfRvaAndSizes > 14)
            {
                // Entry 14 lies 14 * 8 = 112 bytes into the directories, and this 112 is unrelated
                // to the PE32+ offset of the same value.
                fs.Position = dataDirStart + 112; // 14 * 8 bytes = 112
                uint rva = br.ReadUInt32();
                uint size = br.ReadUInt32();

                // A non-zero RVA and size for the CLR entry is what marks the image as .NET.
                var isDataDirectoryValid = rva != 0 && size != 0;
                isDotNet = isDataDirectoryValid;
                if (isDataDirectoryValid)
                {
                    target = TryReadDotNetTargetFromCorHeader(fs, peOffset, numberOfSections, sizeOfOptionalHeader, optMagic, rva);
                }
            }

            // Bitness implied by the Machine field; a missing or contradicting header bitness makes the architecture unknown.
            int? archBitness = null;
            // Machine values mapped to Unknown impose no bitness check.
            switch (arch)
            {
                case CpuArch.X86:
                case CpuArch.Arm:
                    archBitness = 32;
                    break;
                case CpuArch.X64:
                case CpuArch.Arm64:
                case CpuArch.Itanium:
                    archBitness = 64;
                    break;
            }

            // The header magic decides bitness. If it is missing or disagrees with Machine, for
            // example 0x8664 with a PE32 magic, the architecture and any .NET target become
            // Unknown while the header bitness is still reported.
            if (!bitness.HasValue || (archBitness.HasValue && archBitness != bitness))
            {
                arch = CpuArch.Unknown;
                target = isDotNet ? DotNetTarget.Unknown : DotNetTarget.NotDotNet;
            }

            return new(BinaryFormat.PE, BinaryOs.Windows, arch, bitness, isDotNet, target);
        }


        private static DotNetTarget TryReadDotNetTargetFromCorHeader(
            Stream fs,
            uint peOffset,
            ushort numberOfSections,
            ushort sizeOfOptionalHeader,
            ushort optMagic,
            uint cliRva)
        {
            // Any failure while following the CLI header, including reading past the end of the
            // file, gives Unknown instead of failing the whole detection.
            try
            {
                // leaveOpen keeps the caller's FileStream open when this second reader is
                // disposed, because GetPlatformInfo still owns and disposes that stream.
                using var br = new BinaryReader(fs, Encoding.UTF8, leaveOpen: true);

                // Skip COFF header (we're already at PE sig + 4 = start of COFF); read Machine for ARM distinction
                fs.Position = peOffset + 4;
                ushort machine = br.ReadUInt16();
                br.ReadUInt16(); // Skip NumberOfSections
                br.ReadUInt32(); // Skip TimeDateStamp
                br.ReadUInt32(); // Skip PointerToSymbolTable
                br.ReadUInt32(); // Skip NumberOfSymbols
                br.ReadUInt16(); // Skip SizeOfOptionalHeader
                br.ReadUInt16();


                // Section table: numberOfSections * 40 bytes
                long sectionTable = fs.Position + sizeOfOptionalHeader;

                // Find file offset for cliRva: section with VirtualAddress <= cliRva < VirtualAddress + max(VirtualSize, SizeOfRawData)
                long fileOffset = RvaToFileOffset(br, sectionTable, numberOfSections, cliRva);
                // An RVA outside every section leaves the file flagged as .NET with an Unknown
                // target.
                if (fileOffset < 0)
                {
                    return DotNetTarget.Unknown;
                }

                // CorFlags sits 16 bytes into the CLI header, after cb (4 bytes), the runtime
                // major and minor versions (2 + 2) and the MetaData directory (8).
                fs.Position = fileOffset + 16;
                uint corFlags = br.ReadUInt32();

                // 0x1 is ILONLY, 0x2 is 32BITREQUIRED and 0x20000 is 32BITPREFERRED.
                bool il = (corFlags & 0x0002) != 0;
                bool p = (corFlags & 0x00020000) != 0;

                // For PE32+ images CorFlags are not consulted, and the target follows Machine
                // alone.
                if (optMagic == 0x20B)
                {
                    return machine switch
                    {
                        0x8664 => DotNetTarget.X64,
                        0xAA64 => DotNetTarget.Arm64,
                        0x1C0 or 0x1C4 => DotNetTarget.Arm,
                        _ => DotNetTarget.Unknown
                    };
                }

                if (machine == 0x014C)
                {
                    // An image that is not IL-only is pinned to x86 whatever the other flags say.
                    if ((corFlags & 0x0001) == 0)
                    {
                        return DotNetTarget.X86;
                    }
                    if (il && !p)
                    {
                        return DotNetTarget.X86;
                    }
                    if (!il && p)
                    {
                        return DotNetTarget.Unknown;
                    }
                    if (!il && !p)
                    {
                        return DotNetTarget.AnyCpu;
                    }

                    // Only the case with both 32-bit flags set reaches this line, so it yields
                    // AnyCpu32Preferred.
                    return (il && p) ? DotNetTarget.AnyCpu32Preferred : DotNetTarget.Unknown;
                }

                return machine switch
                {
                    0x8664 => DotNetTarget.X64,
                    0xAA64 => DotNetTarget.Arm64,
                    0x1C0 or 0x1C4 => DotNetTarget.Arm,
                    _ => DotNetTarget.Unknown
                };
            }
            catch
            {
                return DotNetTarget.Unknown;
            }
        }

        private static long RvaToFileOffset(
            BinaryReader br,
            long sectionTable,
            ushort numberOfSections,
            uint rva)
        {
            Stream fs = br.BaseStream;
            fs.Position = sectionTable;

            // Each section header is 40 bytes: an 8-byte name, the four 4-byte fields read here,
            // then 16 bytes skipped.
            for (int i = 0; i < numberOfSections; i++)
            {
                // IMAGE_SECTION_HEADER: Name[8], VirtualSize, VirtualAddress, SizeOfRawData, PointerToRawData, ...
                fs.Position += 8;
                uint virtualSize = br.ReadUInt32();
                uint virtualAddress = br.ReadUInt32();
                uint sizeOfRawData = br.ReadUInt32();
                uint pointerToRawData = br.ReadUInt32();
                fs.Position += 16;

                // The section extent is the larger of VirtualSize and SizeOfRawData, and the first
                // section whose extent holds the RVA wins.
                uint raw = virtualSize > sizeOfRawData ? virtualSize : sizeOfRawData;
                uint start = virtualAddress;
                uint end = virtualAddress + raw;

                if (rva >= start && rva < end)
                {
                    // For example, a section at VirtualAddress 0x2000 with PointerToRawData 0x400
                    // maps RVA 0x2008 to file offset 0x408.
                    return pointerToRawData + (rva - virtualAddress);
                }
            }

            // This returns -1 when no section matches, including when numberOfSections is zero.
            return -1;
        }

        private static CpuArch PeMachineToArch(ushort machine)
            => machine switch
            {
                0x014C => CpuArch.X86,
                0x8664 => CpuArch.X64,
                0x0200 => CpuArch.Itanium,
                0x01C0 or 0x01C4 => CpuArch.Arm,
                0xAA64 => CpuArch.Arm64,
                _ => CpuArch.Unknown
            };

        private static BinaryPlatformInfo ReadElf(BinaryReader br)
        {
            var fs = br.BaseStream;
            fs.Position = 0;

            // e_ident[16]
            _ = br.ReadBytes(4); // 0x7F 'E' 'L' 'F'

            // EI_CLASS and EI_DATA are bytes 4 and 5 of e_ident.
            byte ei_class = br.ReadByte(); // 1=32, 2=64
            byte ei_data = br.ReadByte(); // 1=LE, 2=BE

            int? bitness = ei_class switch
            {
                1 => 32,
                2 => 64,
                _ => null
            };

            // e_machine follows the 16-byte e_ident and the 2-byte e_type, so it sits at 0x12 in
            // both 32- and 64-bit headers.
            fs.Position = 0x12; // e_machine
            // EI_DATA 2 means big-endian, and every other value is read as little-endian.
            ushort machine = ReadUInt16Endian(br, ei_data);

            var arch = machine switch
            {
                3 => CpuArch.X86,
                62 => CpuArch.X64,
                40 => CpuArch.Arm,
                183 => CpuArch.Arm64,
                _ => CpuArch.Unknown
            };

            // Every ELF is reported as Linux, because the OS/ABI byte is not examined.
            return new(BinaryFormat.ELF, BinaryOs.Linux, arch, bitness, false, DotNetTarget.NotDotNet);
        }

        private static ushort ReadUInt16Endian(BinaryReader br, byte eiData)
        {
            var raw = br.ReadBytes(2);
            if (raw.Length < 2)
            {
                throw new EndOfStreamException();
            }
            return eiData == 2
                ? BinaryPrimitives.ReadUInt16BigEndian(raw)
                : BinaryPrimitives.ReadUInt16LittleEndian(raw);
        }

        private static BinaryPlatformInfo ReadMachO(BinaryReader br, uint magic)
        {
            // The magic was read little-endian, so each Mach-O magic is listed in both byte
            // orders.
            bool isFat = magic == 0xCAFEBABE || magic == 0xBEBAFECA;
            bool is64 = magic == 0xCFFAEDFE || magic == 0xFEEDFACF;
            bool isMh = magic == 0xCEFAEDFE || magic == 0xFEEDFACE;

            if (!isFat && !is64 && !isMh)
            {
                return new(BinaryFormat.Unknown, BinaryOs.Unknown, CpuArch.Unknown,null, false, DotNetTarget.NotDotNet);
            }

            if (isFat)
            {
                // Fat binary has multiple architectures; the architecture is reported as Unknown.
                return new(BinaryFormat.MachOFat, BinaryOs.MacOS, CpuArch.Unknown,null, false, DotNetTarget.NotDotNet);
            }

            // Non-fat binaries include endianness info
            const uint CigamMagic32 = 0xCEFAEDFE;
            const uint CigamMagic64 = 0xCFFAEDFE;
            // A thin file stored big-endian reads as 0xCEFAEDFE or 0xCFFAEDFE here, so the
            // following fields must be read big-endian.
            bool swap = magic == CigamMagic32 || magic == CigamMagic64;
            // Bitness comes from the magic alone.
            int? bitness = is64 ? 64 : 32;

            int cpuType = ReadInt32(br, swap);

            // 0x01000000 is the 64-bit ABI flag, so x86 (7) and ARM (12) with it set give X64 and
            // Arm64.
            CpuArch arch = cpuType switch
            {
                7 => CpuArch.X86,
                0x01000007 => CpuArch.X64,
                12 => CpuArch.Arm,
                0x0100000C => CpuArch.Arm64,
                _ => CpuArch.Unknown
            };

            return new(BinaryFormat.MachO, BinaryOs.MacOS, arch, bitness, false, DotNetTarget.NotDotNet);
        }

        private static int ReadInt32(BinaryReader br, bool bigEndian)
        {
            var raw = br.ReadBytes(4);
            if (raw.Length < 4)
            {
                throw new EndOfStreamException();
            }
            return bigEndian
                ? BinaryPrimitives.ReadInt32BigEndian(raw)
                : BinaryPrimitives.ReadInt32LittleEndian(raw);
        }
    }
}
