/*
 * Works out which CPU architectures the current Windows host can run, once per process, and
 * exposes the result as an immutable snapshot plus a flag saying whether probing failed. X86 and
 * X64 hosts get fixed answers, while Arm64 hosts ask the injected API about each guest
 * architecture. Any probing error falls back to listing only the host architecture.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZalnoRia.Core.Common.IO;

namespace ZalnoRia.Core.Windows;

public sealed class WindowsArchitectureCapabilities
{
    /// <summary>
    /// Built lazily on first access to Current; an unrecognised OS architecture throws instead of
    /// producing a snapshot.
    /// </summary>
    private static readonly Lazy<WindowsArchitectureCapabilities> ProcessCapabilities = new(() =>
    {
        CpuArch host = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X86 => CpuArch.X86,
            Architecture.X64 => CpuArch.X64,
            Architecture.Arm64 => CpuArch.Arm64,
            _ => throw new PlatformNotSupportedException("Unsupported Windows host architecture."),
        };

        return Capture(host, new WindowsArchitectureApi());
    });

    private WindowsArchitectureCapabilities(ArchitectureCapabilities snapshot, bool queryFailed)
    {
        Snapshot = snapshot;
        QueryFailed = queryFailed;
    }

    public ArchitectureCapabilities Snapshot
    {
        get;
    }

    public bool QueryFailed
    {
        get;
    }

    public static WindowsArchitectureCapabilities Current => ProcessCapabilities.Value;

    /// <summary>
    /// The API arrives as a parameter, so any implementation of the interface can be passed in
    /// instead of the real one.
    /// </summary>
    internal static WindowsArchitectureCapabilities Capture(CpuArch host, IWindowsArchitectureApi api)
    {
        switch (host)
        {
            case CpuArch.X86:
                return new WindowsArchitectureCapabilities(new ArchitectureCapabilities(host, [host]), false);
            case CpuArch.X64:
                return new WindowsArchitectureCapabilities(new ArchitectureCapabilities(host, [host, CpuArch.X86]), false);
            case CpuArch.Arm64:
                var runnable = new List<CpuArch> { CpuArch.Arm64 };

                try
                {
                    // With the attributes call, X64 is probed too; without it, only X86 and Arm
                    // are checked. For example, if only X86 reports support, runnable becomes
                    // [Arm64, X86].
                    bool useAttributes = api.HasMachineTypeAttributes;
                    (CpuArch Architecture, ushort MachineType)[] guests = useAttributes
                        ? [(CpuArch.X64, 0x8664), (CpuArch.X86, 0x014C), (CpuArch.Arm, 0x01C4)]
                        : [(CpuArch.X86, 0x014C), (CpuArch.Arm, 0x01C4)];

                    foreach ((CpuArch architecture, ushort machineType) in guests)
                    {
                        int result;
                        bool supported;

                        if (useAttributes)
                        {
                            result = api.GetMachineTypeAttributes(machineType, out uint attributes);
                            // Only bit 0 of the returned attributes is read as support.
                            supported = (attributes & 1u) != 0u;
                        }
                        else
                        {
                            result = api.IsWow64GuestMachineSupported(machineType, out supported);
                        }

                        // Any nonzero result drops guests already collected and reports the failed
                        // snapshot.
                        if (result != 0)
                        {
                            return Failed(host);
                        }

                        if (supported)
                        {
                            runnable.Add(architecture);
                        }
                    }
                }
                catch (Exception exception) when (exception is EntryPointNotFoundException or DllNotFoundException)
                {
                    // A missing export or DLL counts the same as a failed query.
                    return Failed(host);
                }

                return new WindowsArchitectureCapabilities(new ArchitectureCapabilities(host, runnable), false);
            default:
                throw new ArgumentOutOfRangeException(nameof(host));
        }
    }

    /// <summary>
    /// A failed probe still reports the host as runnable, with QueryFailed set to true.
    /// </summary>
    private static WindowsArchitectureCapabilities Failed(CpuArch host) =>
        new(new ArchitectureCapabilities(host, [host]), true);
}
