using ZalnoRia.Core.Common.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Deployment.WindowsInstaller;
using static System.Diagnostics.FileVersionInfo;

namespace ZalnoRia.Core.Common.IO
{
    /// <summary>
    /// Provides helper methods for retrieving version information from files, including standard files and Windows MSI installers.
    /// </summary>
    /// <remarks>FileVersionHelper extends file system operations to support extraction of version information from binary files and MSI installation packages. It handles differences between file types by using appropriate parsing methods for MSIs, and can return either product or file version details based on method parameters. Use this class when you need to obtain accurate version metadata for executables, libraries, or Windows installer databases.</remarks>
    public static class FileVersionHelper
    {
        /// <summary>
        /// VERSION_INFO is matched as a substring, so it also finds the "VS_VERSION_INFO" key.
        /// </summary>
        private const string VERSION_INFO = "VERSION_INFO";
        private const string INSTALLATION_DATABASE = "Installation Database";

        #region Extension Methods

        /// <summary>
        /// Searches the byte array for the first occurrence of a specified byte sequence and returns its starting index.
        /// </summary>
        /// <remarks>The sequence must appear contiguously in the array for a match to be found. This method is useful for scanning binary data or searching for delimiters or signatures within byte arrays.</remarks>
        /// <param name="byteArray">The byte array to search within. Cannot be null.</param>
        /// <param name="byteToFind">The byte sequence to locate within the array. Cannot be null or empty.</param>
        /// <returns>The zero-based starting index of the first occurrence of the specified byte sequence within the array; returns -1 if the sequence is not found.</returns>
        public static int GetFirstOccurrence(this byte[] byteArray, byte[] byteToFind)
            => byteArray.AsSpan().IndexOf(byteToFind);

        /// <summary>
        /// Retrieves the version string from a file, using either MSI installer properties or standard file version information depending on the file type and parameters.
        /// </summary>
        /// <remarks>The method returns different version information depending on the file format and whether the file is an MSI installer. For MSI files, it prefers version properties defined within the installer. For other file types, it uses the native version resource and falls back to the other version kind when the requested one is empty. Use the useProductVersion and isVersionInDescription parameters to control which version string is returned, supporting scenarios such as display versus build identification.</remarks>
        /// <param name="filePath">The full path to the executable, dynamic-link library (DLL), or Windows Installer (MSI) file from which to retrieve version information. Cannot be null or empty.</param>
        /// <param name="useProductVersion">true to return the product version of the file; false to return the file version. Only applies to non-MSI files.</param>
        /// <param name="isVersionInDescription">true to parse the version from the file description or comments; false to use the version fields directly.</param>
        /// <returns>A version string representing the requested version information of the specified file, or null if no version information is available.</returns>
        public static string GetFileVersion(string filePath, bool useProductVersion, bool isVersionInDescription)
        {
            string? result;
            // The MSI path is chosen by file extension alone, not by content.
            if (Path.GetExtension(filePath).EqualsX(".msi"))
            {
                // The MSI database is opened read-only for its Property table.
                var msiProperties = GetMsiProperties(filePath);
                // Missing properties become empty strings, so the product-version branch returns
                // an empty string, not null, when ProductVersion is absent.
                var productVersion = msiProperties.TryGetValue("ProductVersion", out string? v) ? v : string.Empty;
                var description = msiProperties.TryGetValue("Description", out string? d) ? d : string.Empty;
                var comment = msiProperties.TryGetValue("Comments", out string? c) ? c : string.Empty;
                if (isVersionInDescription)
                {
                    // Precedence is a version parsed from Description, then from Comments, then
                    // from the Comments found by scanning the raw file bytes.
                    result = description?.ToVersion()?.ToString() ?? comment.ToVersion()?.ToString();

                    if (string.IsNullOrEmpty(result))
                    {
                        // This opens the file again through File.OpenRead and scans its bytes, so
                        // it can throw if the file cannot be read.
                        result = GetMsiFileVersionInfo(filePath)?.Comments.ToVersion()?.ToString();
                    }
                }
                else
                {
                    result = productVersion;
                }
            }
            else
            {
                var v = isVersionInDescription
                    ? IOFileExtensions.GetVersionInfo(filePath)?.FileDescription.ToVersion()
                    : IOFileExtensions.GetFileVersion(filePath, false, useProductVersion);
                if (v.IsEmpty())
                {
                    // The fallback always reads the opposite version field, even when the version
                    // was requested from the description.
                    v = IOFileExtensions.GetFileVersion(filePath, false, !useProductVersion);
                }
                result = v?.ToString();

                // As a last resort, a version is parsed from the resource's Comments.
                if (string.IsNullOrEmpty(result) && !string.IsNullOrEmpty(filePath))
                {
                    result = IOFileExtensions.GetVersionInfo(filePath)?.Comments.ToVersion()?.ToString();
                }
            }
            // For non-MSI files this can be null.
            return result;
        }

        /// <summary>
        /// Retrieves a dictionary of properties from the Property table of the specified MSI database file.
        /// </summary>
        /// <remarks>The returned dictionary maps property names to their corresponding values as defined in the MSI's Property table. All properties are included, regardless of their source or intended use. The database is opened read-only and is not modified or validated.</remarks>
        /// <param name="fileName">The full path to the MSI file from which to extract property information. The file must exist and be accessible for reading.</param>
        /// <returns>A dictionary containing the property names and their associated values extracted from the MSI database. The dictionary will be empty if the MSI contains no properties.</returns>
        public static Dictionary<string, string> GetMsiProperties(string fileName)
        {
            // 20 is only an initial capacity.
            Dictionary<string, string> values = new(20);

            using var database = new Database(fileName, DatabaseOpenMode.ReadOnly);
            // SqlSelectString selects every column of the Property table, and values are read
            // below by column name.
            using var view = database.OpenView(database.Tables["Property"].SqlSelectString);
            view.Execute();

            foreach (var record in view)
            {
                // Each record is disposed to release its native handle.
                using (record)
                {
                    // Dictionary.Add throws ArgumentException on a repeated name. The default
                    // comparer is case-sensitive, so names differing only in case are kept apart.
                    values.Add(record.GetString("Property"), record.GetString("Value"));
                }
            }

            return values;
        }

        #endregion Extension Methods

        #region Static Fields and Constructors

        /// <summary>
        /// Gets or sets the text encoding used when reading version strings from binary content.
        /// </summary>
        /// <remarks>Ensure that the encoding matches the format of the data being parsed; otherwise version strings are not found.</remarks>
        public static Encoding DefaultEncoding { get; set; } = Encoding.Unicode;

        #endregion Static Fields and Constructors

        #region NativeMethods

        /// <summary>
        /// Represents the structure containing version information for a Windows executable or library file.
        /// </summary>
        /// <remarks>This structure is typically used to retrieve or describe file and product version details embedded in Windows PE files, such as EXEs and DLLs. Instances are commonly populated by system APIs like GetFileVersionInfo and VerQueryValue. All members follow the Windows convention of encoding version numbers as 32-bit unsigned integers, where each version component occupies 16 bits. Use this structure to access detailed version metadata, including file and product versions, flags, operating system, type, subtype, and creation date.</remarks>
        public struct VS_FIXEDFILEINFO
        {
            /// <summary>
            /// Stores the file signature value used to identify a file or data structure.
            /// </summary>
            /// <remarks>The signature is typically checked to verify the authenticity or format of the file. Refer to the relevant file format specification for details on the expected value and how to interpret it.</remarks>
            public uint dwSignature; //Contains the value 0xFEEF04BD. This is the signature used to verify that this structure is a VS_FIXEDFILEINFO structure. 

            /// <summary>
            /// Specifies the version of the VS_FIXEDFILEINFO structure.
            /// The most significant 16 bits indicate the major version, and the least significant 16 bits indicate the minor version.
            /// This field is retained for compatibility and currently equals 0x00010000 (major 1, minor 0).
            /// </summary>
            public uint dwStrucVersion; //Binary version number of the VS_FIXEDFILEINFO structure. The most significant 16 bits indicate the major version number, and the least significant 16 bits indicate the minor version. This field is currently never more than 0x00000001 (major 1, minor 0); this corresponds to the size of the VS_FIXEDFILEINFO structure as defined in Winver.h.


            /// <summary>
            /// Stores the most significant 32 bits of the file version number.
            /// </summary>
            /// <remarks>Use this field to retrieve or construct the high-order portion of the file version. The value is typically used in combination with dwFileVersionLS to form the complete 64-bit file version.</remarks>
            public uint dwFileVersionMS;//The most significant 32 bits of the file's version number.

            /// <summary>
            /// Stores the least significant 32 bits of the file version number.
            /// </summary>
            /// <remarks>Use this field to retrieve or set the least significant portion of the file version, which may be combined with dwFileVersionMS to form the complete version. The value is typically formatted as specified by the file type or application protocol.</remarks>
            public uint dwFileVersionLS;//The least significant 32 bits of the file's version number.


            /// <summary>
            /// Gets or sets a 32-bit unsigned integer representing the most significant version information for the product.
            /// </summary>
            public uint dwProductVersionMS;


            /// <summary>
            /// Gets or sets the lower 32 bits of the product version number.
            /// </summary>
            public uint dwProductVersionLS;


            /// <summary>
            /// Specifies which bits in dwFileFlags contain valid information.
            /// </summary>
            /// <remarks>Set the corresponding bit in dwFileFlagsMask for each flag that is valid in dwFileFlags. If a bit is not set, the associated flag is ignored.</remarks>
            public uint dwFileFlagsMask;


            /// <summary>
            /// Gets or sets the file-specific flags associated with the file.
            /// </summary>
            /// <remarks>The value of this property determines how the file is treated by the operating system or application. Use bitwise operations to combine multiple flags as needed.</remarks>
            public uint dwFileFlags;

            /// <summary>
            /// Gets or sets the operating system for which the file was designed.
            /// </summary>
            public uint dwFileOS;

            /// <summary>
            /// Gets or sets a value indicating the type of file represented by this instance.
            /// </summary>
            /// <remarks>The file type determines how the file is interpreted by operating systems and applications. The value should correspond to one of the defined file type codes recognized by the target platform. Setting an invalid or unsupported value may result in incorrect file handling or runtime errors.</remarks>
            public uint dwFileType;

            /// <summary>
            /// Gets or sets the function of the file, whose meaning depends on dwFileType.
            /// </summary>
            /// <remarks>For drivers and fonts this member specifies the subtype of the file.</remarks>
            public uint dwFileSubtype;

            /// <summary>
            /// Gets or sets the most significant 32 bits of the file creation date and time.
            /// </summary>
            /// <remarks>The value of dwFileDateMS, along with dwFileDateLS, forms the complete file date and time. The format is compatible with the Win32 FILETIME structure.</remarks>
            public uint dwFileDateMS;

            /// <summary>
            /// Gets or sets the least significant 32 bits of the file date and time value.
            /// </summary>
            public uint dwFileDateLS;
        }

        /// <summary>
        /// Represents the structure used to store version information for Windows executable files and resource files.
        /// </summary>
        /// <remarks>This structure mirrors the layout of version resources stored in Windows PE files, such as EXEs and DLLs, and is typically used for interop scenarios when accessing or parsing version information. The field order and types must remain unchanged for compatibility with system APIs that rely on this layout.</remarks>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct VS_VERSIONINFO
        {
            /// <summary>
            /// Specifies the total length, in bytes, of the current structure or data block.
            /// </summary>
            /// <remarks>Use this field to indicate the size of the entire structure when passing it to system APIs or when parsing version information resources. The value must be set correctly for the structure to be valid.</remarks>
            public ushort wLength;

            /// <summary>
            /// Gets or sets the length, in bytes, of the fixed portion of the version information structure.
            /// </summary>
            /// <remarks>This value should be set to the size of the fixed version information; it does not include the length of any trailing string data. Incorrect values may result in invalid or corrupted version information.</remarks>
            public ushort wValueLength;

            /// <summary>
            /// Specifies the type of data in the version resource.
            /// </summary>
            /// <remarks>The value is 1 if the resource contains text data and 0 if it contains binary data.</remarks>
            public ushort wType;

            /// <summary>
            /// Gets or sets the key of the version resource block.
            /// </summary>
            /// <remarks>In a version resource this is the Unicode string "VS_VERSION_INFO".</remarks>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
            public string szKey;

            /// <summary>
            /// Used for padding and alignment to 32 bits after the variably-sized string.
            /// </summary>
            public ushort Padding1;
        }

        /// <summary>
        /// Three ushorts (6 bytes) followed by 15 UTF-16 characters (30 bytes) put Padding1 at
        /// marshalled offset 36.
        /// </summary>
        public static readonly int nPaddingOffset = Marshal.OffsetOf<VS_VERSIONINFO>("Padding1").ToInt32();

        #endregion NativeMethods

        #region Methods to read VERSION_INFO from file stream

        #region FileVersionInfo

        /// <summary>
        /// Parses the binary content of a file for Windows version information and returns a structured representation.
        /// </summary>
        /// <remarks>This method extracts version information from binary file data by locating and decoding known version fields. It is typically used for retrieving file and product version details from executable or resource files. The method does not validate the integrity of the file content; callers should ensure the data is from a trusted source.</remarks>
        /// <param name="fileContent">A byte array containing the binary content of the file to be parsed for version information. Cannot be null.</param>
        /// <returns>A FileVersionInfoEx instance containing parsed version information, or null if version information is not present in the file content.</returns>
        public static FileVersionInfoEx? GetFileVersionInfo(byte[] fileContent)
        {
            // DefaultEncoding is static and settable, so it is read once per call and a change
            // affects every caller in the process.
            Encoding encoding = DefaultEncoding;
            var longs = new byte[2];

            int position = fileContent.IndexOf(VERSION_INFO, null, 0);
            if (position == -1)
            {
                return null;
            }

            byte[]? versionInfo = fileContent.GetAfter(position);

            if (versionInfo is null)
            {
                return null;
            }

            FileVersionInfoEx fileInfo = new()
            {
                FileVersion = versionInfo.GetString("FileVersion", longs, encoding)?.Replace(',', '.')?.Replace(" ", string.Empty),
                FileDescription = versionInfo.GetString("FileDescription", longs, encoding),
                ProductVersion = versionInfo.GetString("ProductVersion", longs, encoding)?.Replace(',', '.')?.Replace(" ", string.Empty),
                ProductName = versionInfo.GetString("ProductName", longs, encoding),
                Language = versionInfo.GetString("Language", longs, encoding),
                Comments = versionInfo.GetString("Comments", longs, encoding),
                CompanyName = versionInfo.GetString("CompanyName", longs, encoding),
                InternalName = versionInfo.GetString("InternalName", longs, encoding),
                LegalCopyright = versionInfo.GetString("LegalCopyright", longs, encoding)
            };


            fileInfo.InternalName = versionInfo.GetString("InternalName", longs, encoding);
            fileInfo.LegalTrademarks = versionInfo.GetString("LegalTrademarks", longs, encoding);
            fileInfo.OriginalFilename = versionInfo.GetString("OriginalFilename", longs, encoding);
            fileInfo.SpecialBuild = versionInfo.GetString("SpecialBuild", longs, encoding);

            var translationBytes = versionInfo.GetBytes("Translation", null, size: 2);
            // At least five bytes are required before bytes 2 and 3 are used. Otherwise Language
            // keeps the string-table value.
            if (translationBytes != null && translationBytes.Length >= 5)
            {
                // Bytes 2 and 3 form the low 16 bits and the upper bytes are zero, so the value is
                // 0 to 65535. On a little-endian machine, bytes 0x09 0x04 give 0x0409 = 1033.
                var languageId = BitConverter.ToInt32(new byte[] { translationBytes[2], translationBytes[3], 0, 0 }, 0);
                // Zero is skipped, leaving the string-table Language.
                if (languageId > 0)
                {
                    // If the lookup throws, the exception goes to the console and Language keeps
                    // its string-table value. A null culture clears Language.
                    try
                    {
                        var culture = languageId.GetCultureInfo();
                        fileInfo.Language = culture?.EnglishName;
                    }
                    catch (Exception x)
                    {
                        Console.WriteLine(x);
                    }
                }
            }

            return fileInfo;
        }

        /// <summary>
        /// Retrieves version information from the specified file.
        /// </summary>
        /// <remarks>This method extracts version and build information embedded in the file, which is typically available for executables, dynamic-link libraries, and other version-aware binary formats. The returned object may be null if the file does not contain version resources.</remarks>
        /// <param name="filePath">The full path to the file from which to retrieve version information. Cannot be null or empty.</param>
        /// <returns>A FileVersionInfoEx object containing the version information for the specified file, or null if no version information is available.</returns>
        public static FileVersionInfoEx? GetFileVersionInfo(string filePath)
        {
            // File.OpenRead throws if the file is missing or unreadable, and the stream is
            // disposed after parsing.
            using var stream = File.OpenRead(filePath);
            return GetFileVersionInfo(stream);
        }

        /// <summary>
        /// Retrieves version information from the specified stream.
        /// </summary>
        /// <remarks>This method attempts to read version information from both the beginning and the end of the stream, if the stream supports seeking. The returned object may be null if version information is not present in the stream.</remarks>
        /// <param name="stream">The input stream to read version information from. The stream must be readable and positioned at the start of the data to be examined.</param>
        /// <returns>A FileVersionInfoEx object containing version information parsed from the stream, or null if no version information is found.</returns>
        public static FileVersionInfoEx? GetFileVersionInfo(Stream stream)
        {
            FileVersionInfoEx? fileVersionInfo = null;
            // One 8 KiB buffer is shared by both passes, and each read fills it as far as the remaining bytes allow.
            var contentBuffer = new byte[8 * 1024]; // 8kb buffer

            if (stream.CanSeek)
            {
                // The last 30000 bytes are searched first. When that pass finds nothing, the
                // stream is rewound to 0, so the second call below scans from the start.
                stream.Seek(-Math.Min(30000L, stream.Length), SeekOrigin.End);
                fileVersionInfo = GetFileVersionInfoFromStream(stream, contentBuffer);
            }

            // A non-seekable stream is scanned once, from its current position.
            return fileVersionInfo ?? GetFileVersionInfoFromStream(stream, contentBuffer);
        }

        internal static FileVersionInfoEx? GetFileVersionInfoFromStream(Stream stream, byte[] contentBuffer)
        {
            const string versionInfo = VERSION_INFO;

            FileVersionInfoEx? fileVersionInfo = null;
            // The scan stops at the first block whose marker yields a parsed result, or when the
            // position reaches the last byte.
            while (fileVersionInfo == null && stream.Position < stream.Length - 1)
            {
                // A last partial block is read as far as it goes and the rest of the buffer is
                // zeroed.
                int read = ReadBlock(stream, contentBuffer);

                int position = contentBuffer.IndexOf(versionInfo, null, 0);
                if (position != -1)
                {
                    // Stepping back by the bytes that followed the marker makes the re-read buffer
                    // start at the marker. With an 8192-byte buffer and the marker at 5000, the
                    // stream moves back 3192 bytes. Non-seekable streams are parsed as read, with
                    // the marker at its original index.
                    if (stream.CanSeek)
                    {
                        // move position back so the first rich string isn't cut.
                        stream.Seek(-(read - position), SeekOrigin.Current);

                        // re-read the content from the new position.
                        ReadBlock(stream, contentBuffer);
                    }

                    // A null result here lets the loop go on to the next block.
                    fileVersionInfo = GetFileVersionInfo(contentBuffer);
                }
            }

            // Rewinding on failure lets the caller start another pass from the beginning.
            if (fileVersionInfo == null && stream.CanSeek)
            {
                stream.Seek(0, SeekOrigin.Begin);
            }

            return fileVersionInfo;
        }

        private static int ReadBlock(Stream stream, byte[] buffer)
        {
            int read = stream.ReadAtLeast(buffer, buffer.Length, false);
            Array.Clear(buffer, read, buffer.Length - read);
            return read;
        }

        #endregion FileVersionInfo

        #region MSI

        /// <summary>
        /// Retrieves version information from an MSI file located at the specified file path.
        /// </summary>
        /// <param name="filePath">The full path to the MSI file from which to retrieve version information. Cannot be null or empty.</param>
        /// <returns>A FileVersionInfoEx object containing version information extracted from the MSI file, or null if the version information cannot be determined.</returns>
        public static FileVersionInfoEx? GetMsiFileVersionInfo(string filePath)
        {
            using var stream = File.OpenRead(filePath);
            return GetMsiFileVersionInfo(stream);
        }

        /// <summary>
        /// Retrieves version information from an MSI file stream.
        /// </summary>
        /// <param name="stream">The input stream containing MSI file data. The stream must be readable and positioned at the beginning of the MSI file.</param>
        /// <returns>A FileVersionInfoEx object containing the version information extracted from the MSI file, or null if version information is not found.</returns>
        public static FileVersionInfoEx? GetMsiFileVersionInfo(Stream stream)
        {
            FileVersionInfoEx? fileVersionInfo = null;
            var contentBuffer = new byte[8 * 1024]; // 8kb buffer

            if (fileVersionInfo == null)
            {
                fileVersionInfo = GetMsiFileVersionInfoFromStream(stream, contentBuffer);
            }

            return fileVersionInfo;
        }

        internal static FileVersionInfoEx? GetMsiFileVersionInfoFromStream(Stream stream, byte[] contentBuffer)
        {
            FileVersionInfoEx? fileVersionInfo = null;
            // Unlike the version-resource scan, a failed search here leaves the stream at its end
            // position.
            while (fileVersionInfo == null && stream.Position < stream.Length - 1)
            {
                int read = ReadBlock(stream, contentBuffer);
                // The MSI marker is matched as ASCII bytes.
                int position = contentBuffer.IndexOf(INSTALLATION_DATABASE, System.Text.Encoding.ASCII, 0);
                if (position != -1)
                {
                    if (stream.CanSeek)
                    {
                        // move position back so the first rich string isn't cut.
                        stream.Seek(-(read - position), SeekOrigin.Current);

                        // re-read the content from the new position.
                        ReadBlock(stream, contentBuffer);
                    }

                    fileVersionInfo = GetMsiFileVersionInfo(contentBuffer);
                }
            }

            return fileVersionInfo;
        }

        /// <summary>
        /// Extracts version information from a byte array containing MSI file content.
        /// </summary>
        /// <remarks>The method locates the installation database marker in the provided bytes using ASCII encoding, splits the data that follows it into fields and reads the comments field from them.</remarks>
        /// <param name="fileContent">A byte array containing the contents of the file from which to extract version information. Cannot be null.</param>
        /// <returns>A FileVersionInfoEx object containing the parsed version information, or null if no version information is found in the specified byte array.</returns>
        public static FileVersionInfoEx? GetMsiFileVersionInfo(byte[] fileContent)
        {
            var encoding = System.Text.Encoding.ASCII;

            int position = fileContent.IndexOf(INSTALLATION_DATABASE, encoding, 0);
            if (position == -1)
            {
                return null;
            }

            byte[] after = fileContent.GetAfter(position);

            if (after == null)
                return null;


            FileVersionInfoEx fileInfo = new();

            // Fields following the marker are separated by the five bytes 00 1E 00 00 00.
            byte[] delimiter = [0, 0x1e, 0, 0, 0];

            var finderData = after.Split(delimiter).ToList();

            foreach (var item in finderData)
            {
                // Each field goes to the trace listeners only, and this output does not affect the
                // result.
                Trace.WriteLine(encoding.GetString(item));
            }

            // Comments is taken from the fifth field without its first 8 bytes, decoded as ASCII.
            // With fewer than five fields null is returned. A field of 8 bytes or fewer gives an
            // empty string. Only Comments is filled in.
            if (finderData.Count < 5)
                return null;
            var idPkgBytes = finderData[4].Skip(8).ToArray();
            fileInfo.Comments = encoding.GetString(idPkgBytes);

            return fileInfo;
        }

        #endregion MSI
        #endregion Methods to read VERSION_INFO from file stream

    }
}
