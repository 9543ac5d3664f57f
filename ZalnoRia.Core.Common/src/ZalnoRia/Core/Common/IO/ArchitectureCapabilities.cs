using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalnoRia.Core.Common.IO;

/// <summary>
/// Small immutable view of the host architecture and the architectures that can
/// run alongside it.
/// </summary>
public sealed class ArchitectureCapabilities
{
    /// <summary>
    /// Creates capabilities from the directly detected host architecture and the
    /// set of architectures that can run alongside that host.
    /// </summary>
    public ArchitectureCapabilities(CpuArch host, IEnumerable<CpuArch> runnableArchitectures)
    {
        // Preference order per host; an Arm64 host lists its native architecture first, then
        // emulated ones.
        CpuArch[] order = host switch
        {
            CpuArch.X86 => [CpuArch.X86],
            CpuArch.X64 => [CpuArch.X64, CpuArch.X86],
            CpuArch.Arm64 => [CpuArch.Arm64, CpuArch.X64, CpuArch.X86, CpuArch.Arm],
            _ => throw new ArgumentOutOfRangeException(nameof(host)),
        };
        HashSet<CpuArch> candidates = runnableArchitectures.ToHashSet();
        // The host itself must be runnable, and every candidate must appear in the host's order,
        // e.g. Arm on an X64 host is rejected.
        if (!candidates.Contains(host) || candidates.Any(architecture => !order.Contains(architecture)))
            throw new ArgumentException(
                "Runnable architectures must contain the host and only supported concrete architectures.",
                nameof(runnableArchitectures));

        Host = host;
        // Filtering the fixed order rather than the input set makes the result follow the host
        // preference regardless of input order, and drops duplicates.
        RunnableArchitectures = Array.AsReadOnly(order.Where(candidates.Contains).ToArray());
    }

    /// <summary>The directly detected host architecture.</summary>
    public CpuArch Host { get; }

    /// <summary>
    /// Runnable architectures in the host's order of preference.
    /// </summary>
    public IReadOnlyList<CpuArch> RunnableArchitectures { get; }
}
