/*
 * Decodes a 7z encoded header by running its coder chain over an in-memory byte array. OrderCoders
 * first turns the coders and bind pairs into a linear sequence that starts at the single packed
 * input. Decode then feeds each stage's output array to the next stage. Copy trims the data, and
 * AES goes to DecodeAes. LZMA and LZMA2 run in the native 7z library through source-generated COM
 * interfaces, with SequentialInput and SequentialOutput as managed callbacks. The static
 * constructor's resolver loads that library from a per-architecture folder. Failures surface as
 * SevenZipEncodedHeaderException, flagged for resource limits or an unavailable engine, while
 * cancellation passes through unchanged.
 */
using System.Buffers.Binary;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Security.Cryptography;

namespace ZalnoRia.Core.Compression;

internal static partial class SevenZipEncodedHeaderDecoder
{
    /// <summary>
    /// HRESULTs exchanged with the native coder; the managed callbacks return Fail whenever they
    /// catch an exception.
    /// </summary>
    private const int Ok = 0;
    private const int Fail = unchecked((int)0x80004005);
    /// <summary>
    /// Compared against the big-endian integer that ReadMethodId builds from a coder's ID bytes;
    /// for example, bytes 03 01 01 give 0x030101, which is LzmaMethod.
    /// </summary>
    private const ulong CopyMethod = 0x00;
    private const ulong LzmaMethod = 0x030101;
    private const ulong Lzma2Method = 0x21;
    private const ulong SevenZipAesMethod = 0x06F10701;
    /// <summary>
    /// Interface ID passed to CreateObject; it matches the Guid declared on ICompressCoder, so the
    /// returned pointer can be adopted as that interface.
    /// </summary>
    private static readonly Guid CompressCoderInterfaceId =
        new("23170F69-40C1-278A-0000-000400050000");

    /// <summary>
    /// A static constructor runs before the first static member access, including the CreateObject
    /// import, so the resolver is registered before "7z" is ever bound for this assembly.
    /// </summary>
    static SevenZipEncodedHeaderDecoder()
    {
        NativeLibrary.SetDllImportResolver(
            typeof(SevenZipEncodedHeaderDecoder).Assembly,
            ResolveNativeLibrary);
    }

    [LibraryImport("7z")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    private static partial int CreateObject(
        in Guid classId,
        in Guid interfaceId,
        out nint outObject);

    /// <summary>
    /// Returning 0 for any other name leaves probing to the runtime. For "7z" the path is built
    /// from the process architecture; on X64 it is runtimes/win-x64/native/7z.dll under the
    /// assembly's directory. An unsupported architecture or a missing file throws
    /// DllNotFoundException, which DecodeCoder reports as an unavailable engine.
    /// </summary>
    private static nint ResolveNativeLibrary(
        string libraryName,
        Assembly assembly,
        DllImportSearchPath? searchPath)
    {
        if (!libraryName.Equals("7z", StringComparison.Ordinal))
            return 0;
        var architecture = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X86 => "x86",
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            _ => throw new DllNotFoundException(
                $"The 7-Zip engine does not support {RuntimeInformation.ProcessArchitecture}."),
        };
        // Assembly.Location is empty when the assembly is not loaded from a file, as in
        // single-file publishing, so the app base directory is used instead.
        var assemblyDirectory = Path.GetDirectoryName(assembly.Location);
        var baseDirectory = string.IsNullOrEmpty(assemblyDirectory)
            ? AppContext.BaseDirectory
            : assemblyDirectory;
        string[] parts =
        [
            baseDirectory,
            "runtimes",
            $"win-{architecture}",
            "native",
            "7z.dll",
        ];
        var libraryPath = Path.Combine(parts);
        if (!File.Exists(libraryPath))
            throw new DllNotFoundException($"The RID-native 7-Zip engine was not found at '{libraryPath}'.");
        return NativeLibrary.Load(libraryPath);
    }

    /// <summary>
    /// Each stage replaces data with its output, so the result is the last coder's output. A
    /// stage's expected size is OutputSizes at that coder's output index. It must fit an int
    /// because every stage works on arrays.
    /// </summary>
    internal static byte[] Decode(
        ReadOnlySpan<byte> packedBytes,
        SevenZipEncodedHeader header,
        string? password,
        long maximumWorkingBytes,
        CancellationToken cancellationToken)
    {
        var coders = OrderCoders(header);
        var data = packedBytes.ToArray();
        foreach (var coder in coders)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var outputSize = header.OutputSizes[coder.OutputIndex];
            if (outputSize > int.MaxValue)
                throw new SevenZipEncodedHeaderException();
            var methodId = ReadMethodId(coder.MethodId);
            data = methodId switch
            {
                CopyMethod => Copy(data, checked((int)outputSize)),
                LzmaMethod or Lzma2Method => DecodeCoder(
                    data,
                    checked((int)outputSize),
                    methodId,
                    coder.Properties,
                    maximumWorkingBytes,
                    cancellationToken),
                SevenZipAesMethod => DecodeAes(
                    data,
                    checked((int)outputSize),
                    coder.Properties,
                    password,
                    cancellationToken),
                _ => throw new SevenZipEncodedHeaderException(),
            };
        }
        return data;
    }

    /// <summary>
    /// Walks the chain from the single packed input. The coder whose input index matches comes
    /// next, and the bind pair keyed by its output index gives the following input. Example: with
    /// PackedInputs [0], coder A (in 0, out 0), pair out 0 to in 1 and coder B (in 1, out 1), the
    /// order is A, B. The walk stops because B's output has no bind pair.
    /// </summary>
    private static SevenZipHeaderCoder[] OrderCoders(SevenZipEncodedHeader header)
    {
        if (header.PackedInputs.Length != 1 || header.Coders.Length == 0 ||
            header.Coders.Any(coder => coder.InputIndex < 0 || coder.OutputIndex < 0))
            throw new SevenZipEncodedHeaderException();
        // Duplicate coder input indices or duplicate bind-pair output indices make ToDictionary
        // throw ArgumentException.
        var byInput = header.Coders.ToDictionary(coder => coder.InputIndex);
        var producedOutputs = header.BindPairs.ToDictionary(pair => pair.OutIndex, pair => pair.InIndex);
        var ordered = new List<SevenZipHeaderCoder>(header.Coders.Length);
        var visited = new HashSet<int>();
        var current = header.PackedInputs[0];
        while (byInput.TryGetValue(current, out var coder))
        {
            // A bind pair that leads back to an input already taken would loop forever, so a
            // revisit rejects the header.
            if (!visited.Add(current))
                throw new SevenZipEncodedHeaderException();
            ordered.Add(coder);
            if (!producedOutputs.TryGetValue(coder.OutputIndex, out current))
                break;
        }
        // Coders that the chain never reaches leave the count short, and the header is rejected.
        if (ordered.Count != header.Coders.Length)
            throw new SevenZipEncodedHeaderException();
        return ordered.ToArray();
    }

    /// <summary>
    /// Trims to the declared size without copying when the sizes already match; input shorter than
    /// outputSize is rejected.
    /// </summary>
    private static byte[] Copy(byte[] input, int outputSize)
    {
        if (input.Length < outputSize)
            throw new SevenZipEncodedHeaderException();
        return input.Length == outputSize ? input : input[..outputSize];
    }

    /// <summary>
    /// Checks the properties against the memory cap, creates the decoder from a class ID derived
    /// from the method, and passes the properties through a second interface queried on the same
    /// object. It then makes one Code call that pulls from SequentialInput and pushes into
    /// SequentialOutput. The output must fill exactly outputSize bytes.
    /// </summary>
    private static unsafe byte[] DecodeCoder(
        byte[] input,
        int outputSize,
        ulong method,
        byte[] properties,
        long maximumWorkingBytes,
        CancellationToken cancellationToken)
    {
        try
        {
            ValidateDecoderProperties(method, properties, maximumWorkingBytes);
            using var created = CreateNativeObject<ICompressCoder>(
                CreateDecoderClassId(method),
                CompressCoderInterfaceId);
            var coder = created.Managed;
            using var propertiesInterface = QueryInterface<ICompressSetDecoderProperties2>(
                created.Pointer);
            if (propertiesInterface.Managed.SetDecoderProperties2(
                properties,
                (uint)properties.Length) != Ok)
                throw new SevenZipEncodedHeaderException();

            var packed = new SequentialInput(input, cancellationToken);
            var output = new SequentialOutput(outputSize, cancellationToken);
            // Code receives the addresses of these locals, so they must stay in scope until it
            // returns; outputLimit tells the coder how many bytes to produce.
            ulong inputSize = checked((ulong)input.Length);
            ulong outputLimit = (ulong)outputSize;
            // A zero progress pointer passes no progress callback.
            var result = coder.Code(packed, output, (nint)(&inputSize), (nint)(&outputLimit), 0);
            // Callback failures are checked before the HRESULT, so a cancellation recorded inside
            // Read or Write surfaces as OperationCanceledException rather than as a generic
            // failure.
            packed.ThrowIfFailed();
            output.ThrowIfFailed();
            if (result != Ok || output.Length != outputSize)
                throw new SevenZipEncodedHeaderException();
            return output.ToArray();
        }
        catch (SevenZipEncodedHeaderException)
        {
            // Header exceptions and cancellation pass through untouched; loader errors mark the
            // engine unavailable, and anything else becomes a plain header failure.
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is DllNotFoundException or
            EntryPointNotFoundException or
            BadImageFormatException or
            TypeLoadException)
        {
            throw new SevenZipEncodedHeaderException(nativeUnavailable: true);
        }
        catch (Exception)
        {
            throw new SevenZipEncodedHeaderException();
        }
    }

    /// <summary>
    /// With cyclesPower 63 the key is the salt followed by the password, copied raw into a zeroed
    /// destination and truncated to its length. Otherwise SHA-256 is fed 2^cyclesPower blocks of
    /// salt, password and a little-endian 64-bit counter; cyclesPower 19 gives 524288 blocks with
    /// counters 0 through 524287. The one final hash is the key, and the destination must be
    /// exactly 32 bytes.
    /// </summary>
    private static void DeriveAesKey(
        int cyclesPower,
        ReadOnlySpan<byte> salt,
        ReadOnlySpan<byte> password,
        Span<byte> destination,
        CancellationToken cancellationToken)
    {
        if (cyclesPower == 63)
        {
            destination.Clear();
            var saltBytes = Math.Min(salt.Length, destination.Length);
            salt[..saltBytes].CopyTo(destination);
            var passwordBytes = Math.Min(password.Length, destination.Length - saltBytes);
            password[..passwordBytes].CopyTo(destination[saltBytes..]);
            return;
        }
        var round = new byte[salt.Length + password.Length + sizeof(ulong)];
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            salt.CopyTo(round);
            password.CopyTo(round.AsSpan(salt.Length));
            var counterOffset = salt.Length + password.Length;
            for (ulong index = 0, rounds = 1UL << cyclesPower; index < rounds; index++)
            {
                // Checks cancellation only when index is a multiple of 1024, inside a loop that
                // can run millions of times.
                if ((index & 1023UL) == 0) cancellationToken.ThrowIfCancellationRequested();
                BinaryPrimitives.WriteUInt64LittleEndian(round.AsSpan(counterOffset), index);
                hash.AppendData(round);
            }
            if (!hash.TryGetHashAndReset(destination, out var written) || written != destination.Length)
                throw new SevenZipEncodedHeaderException();
        }
        finally
        {
            // round holds the password bytes, so it is wiped even when hashing throws.
            CryptographicOperations.ZeroMemory(round);
        }
    }

    /// <summary>
    /// Reads 1 to 8 bytes as a big-endian integer; for example, 06 F1 07 01 yields 0x06F10701,
    /// which is SevenZipAesMethod.
    /// </summary>
    private static ulong ReadMethodId(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length is < 1 or > sizeof(ulong)) throw new SevenZipEncodedHeaderException();
        ulong result = 0;
        foreach (var value in bytes) result = unchecked((result << 8) | value);
        return result;
    }

    /// <summary>
    /// Puts the method ID little-endian into the Guid's last eight bytes; LZMA2 (0x21) gives the
    /// tail 21 00 00 00 00 00 00 00.
    /// </summary>
    private static Guid CreateDecoderClassId(ulong method)
    {
        Span<byte> classTail = stackalloc byte[sizeof(ulong)];
        BinaryPrimitives.WriteUInt64LittleEndian(classTail, method);
        return new Guid(0x23170F69, 0x40C1, 0x2790, classTail.ToArray());
    }

    /// <summary>
    /// Uses the dictionary size as the working-memory estimate. LZMA needs 5 bytes whose first byte
    /// is below 225, the lc/lp/pb product, and the dictionary is the next four bytes little-endian,
    /// with a floor of 4096. LZMA2 needs one byte from 0 to 40, and its size is (2 | low bit)
    /// shifted left by half the byte plus 11; 0 gives 4096, 1 gives 6144 and 24 gives 16 MiB.
    /// </summary>
    private static void ValidateDecoderProperties(
        ulong method,
        ReadOnlySpan<byte> properties,
        long maximumWorkingBytes)
    {
        ulong workingBytes;
        if (method == LzmaMethod)
        {
            if (properties.Length != 5 || properties[0] >= 9 * 5 * 5)
                throw new SevenZipEncodedHeaderException();
            workingBytes = Math.Max(BinaryPrimitives.ReadUInt32LittleEndian(properties[1..]), 4096U);
        }
        else if (method == Lzma2Method)
        {
            if (properties.Length != 1 || properties[0] > 40)
                throw new SevenZipEncodedHeaderException();
            var encoded = properties[0];
            workingBytes = encoded == 40 ? uint.MaxValue : (2UL | (encoded & 1U)) << ((encoded / 2) + 11);
        }
        else
        {
            throw new SevenZipEncodedHeaderException();
        }
        // An estimate above the caller's cap throws with the resource-limit flag instead of
        // loading the decoder.
        if (workingBytes > (ulong)maximumWorkingBytes)
            throw new SevenZipEncodedHeaderException(resourceLimit: true);
    }

    /// <summary>
    /// A failed CreateObject counts as the engine being unavailable, whereas a failed
    /// QueryInterface is an ordinary header failure.
    /// </summary>
    private static NativeObject<T> CreateNativeObject<T>(Guid classId, Guid interfaceId)
        where T : class
    {
        var result = CreateObject(in classId, in interfaceId, out var unknown);
        if (result != Ok || unknown == 0)
            throw new SevenZipEncodedHeaderException(nativeUnavailable: true);
        return AdoptNativeObject<T>(unknown, nativeUnavailable: true);
    }

    private static NativeObject<T> QueryInterface<T>(nint unknown)
        where T : class
    {
        // The IID comes from the managed interface's Guid attribute, so each generated interface
        // asks for its own native counterpart.
        var interfaceId = typeof(T).GUID;
        var result = Marshal.QueryInterface(unknown, in interfaceId, out var pointer);
        if (result != Ok || pointer == 0)
            throw new SevenZipEncodedHeaderException();
        return AdoptNativeObject<T>(pointer, nativeUnavailable: false);
    }

    /// <summary>
    /// Wraps the raw pointer in a ComWrappers object, and the marshaller's Free in finally drops
    /// the raw pointer's own reference. The ComObject wrapper is therefore what keeps the native
    /// object alive until FinalRelease. If adoption fails after the wrapper exists, it is released
    /// before rethrowing.
    /// </summary>
    private static unsafe NativeObject<T> AdoptNativeObject<T>(
        nint pointer,
        bool nativeUnavailable)
        where T : class
    {
        ComObject? lifetime = null;
        try
        {
            var managed = UniqueComInterfaceMarshaller<T>.ConvertToManaged((void*)pointer);
            // A null conversion, or a result that is not a ComObject and so offers no
            // FinalRelease, is rejected.
            if (managed is null)
                throw new SevenZipEncodedHeaderException(nativeUnavailable);
            var comObject = managed as ComObject
                ?? throw new SevenZipEncodedHeaderException(nativeUnavailable);
            lifetime = comObject;
            return new NativeObject<T>(managed, comObject, pointer);
        }
        catch
        {
            lifetime?.FinalRelease();
            throw;
        }
        finally
        {
            UniqueComInterfaceMarshaller<T>.Free((void*)pointer);
        }
    }

    /// <summary>
    /// Interlocked.Exchange clears the lifetime field, so only the first Dispose, even among
    /// concurrent callers, calls FinalRelease. Managed must not be used afterwards.
    /// </summary>
    private sealed class NativeObject<T>(T managed, ComObject lifetime, nint pointer) : IDisposable
        where T : class
    {
        public T Managed { get; } = managed;
        public nint Pointer { get; } = pointer;

        public void Dispose()
        {
            Interlocked.Exchange(ref lifetime, null)?.FinalRelease();
        }
    }

    [GeneratedComInterface]
    [Guid("23170F69-40C1-278A-0000-000300010000")]
    internal partial interface ISequentialInput
    {
        [PreserveSig]
        int Read(
            [Out, MarshalUsing(CountElementName = nameof(size))] byte[] data,
            uint size,
            out uint processedSize);
    }

    [GeneratedComInterface]
    [Guid("23170F69-40C1-278A-0000-000300020000")]
    internal partial interface ISequentialOutput
    {
        [PreserveSig]
        int Write(
            [In, MarshalUsing(CountElementName = nameof(size))] byte[] data,
            uint size,
            out uint processedSize);
    }

    [GeneratedComInterface]
    [Guid("23170F69-40C1-278A-0000-000400050000")]
    internal partial interface ICompressCoder
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, and DecodeCoder compares
        /// it against Ok.
        /// </summary>
        [PreserveSig]
        int Code(
            ISequentialInput input,
            ISequentialOutput output,
            nint inputSize,
            nint outputSize,
            nint progress);
    }

    [GeneratedComInterface]
    [Guid("23170F69-40C1-278A-0000-000400220000")]
    internal partial interface ICompressSetDecoderProperties2
    {
        [PreserveSig]
        int SetDecoderProperties2(
            [In, MarshalUsing(CountElementName = nameof(size))] byte[] data,
            uint size);
    }

    [GeneratedComClass]
    internal sealed partial class SequentialInput(byte[] bytes, CancellationToken cancellationToken)
        : ISequentialInput
    {
        private int _position;
        /// <summary>
        /// Instead of throwing into native code, the callback stores the exception here and returns
        /// Fail; ThrowIfFailed raises it once Code has returned.
        /// </summary>
        private Exception? _failure;

        int ISequentialInput.Read(byte[] data, uint size, out uint processedSize)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Serves at most the remaining bytes, so with 10 left and size 4096 it copies 10.
                // Once the input is exhausted it returns Ok with processedSize 0.
                var count = Math.Min(checked((int)size), bytes.Length - _position);
                bytes.AsSpan(_position, count).CopyTo(data);
                _position += count;
                processedSize = (uint)count;
                return Ok;
            }
            catch (Exception exception)
            {
                _failure = exception;
                processedSize = 0;
                return Fail;
            }
        }

        internal void ThrowIfFailed()
        {
            // Cancellation is rethrown as itself so callers still see OperationCanceledException;
            // any other recorded failure becomes a header exception.
            if (_failure is OperationCanceledException cancellation) throw cancellation;
            if (_failure is not null) throw new SevenZipEncodedHeaderException();
        }
    }

    [GeneratedComClass]
    internal sealed partial class SequentialOutput(
        int maximumBytes,
        CancellationToken cancellationToken) : ISequentialOutput
    {
        /// <summary>
        /// Allocated at the full expected size, which Decode has already bounded to the int range.
        /// </summary>
        private readonly byte[] _output = new byte[maximumBytes];
        private int _position;
        private Exception? _failure;

        internal long Length => _position;

        int ISequentialOutput.Write(byte[] data, uint size, out uint processedSize)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var count = checked((int)size);
                // Written as a subtraction so the check cannot overflow; with a limit of 100,
                // position 96 and count 8, it fails because 96 > 92.
                if (_position > maximumBytes - count)
                    throw new SevenZipEncodedHeaderException();
                data.AsSpan(0, count).CopyTo(_output.AsSpan(_position));
                _position += count;
                processedSize = size;
                return Ok;
            }
            catch (Exception exception)
            {
                _failure = exception;
                processedSize = 0;
                return Fail;
            }
        }

        /// <summary>
        /// Returns the buffer itself when it is full, otherwise a trimmed copy; DecodeCoder calls
        /// this only after Length equals outputSize.
        /// </summary>
        internal byte[] ToArray() =>
            _position == _output.Length ? _output : _output[.._position];

        internal void ThrowIfFailed()
        {
            if (_failure is OperationCanceledException cancellation) throw cancellation;
            if (_failure is not null) throw new SevenZipEncodedHeaderException();
        }
    }
}
