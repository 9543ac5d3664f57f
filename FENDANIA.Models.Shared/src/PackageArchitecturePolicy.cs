/*
 * Chooses the CPU architecture a package will run as on a machine and ranks candidate packages by
 * that choice. The policy keeps the machine's runnable architectures in a fixed preference order.
 * Resolve picks the first of them that a package's platform mask admits, and Rank, Specificity and
 * Order turn that pick into sort keys. ResolveUpdate and its rank helpers apply stricter rules
 * when an architecture was already observed for an installed app.
 */
using System.Linq;
using ZalnoRia.Core;
using ZalnoRia.Core.Common.IO;
namespace FENDANIA.Models.Shared
{
    /// <summary>Pure executable package architecture policy.</summary>
    public sealed class PackageArchitecturePolicy
    {
        public const InstallPlatformType ConcretePlatforms = InstallPlatformType.x86 | InstallPlatformType.x64 | InstallPlatformType.Arm32 | InstallPlatformType.Arm64;
        private static readonly CpuArch[] PreferenceOrder = new[] { CpuArch.Arm64, CpuArch.X64, CpuArch.X86, CpuArch.Arm32 };
        private readonly CpuArch[] _runnable;
        /// <summary>
        /// An empty capability list aggregates to Unknown, which the other constructor's validation
        /// rejects with ArgumentOutOfRangeException.
        /// </summary>
        public PackageArchitecturePolicy(ArchitectureCapabilities capabilities) : this(ToRequestMask(capabilities)) { }
        public PackageArchitecturePolicy(InstallPlatformType runnableMask)
        {
            ValidateRunnableMask(runnableMask);
            RunnableMask = runnableMask;
            // Filtering PreferenceOrder rather than the mask keeps the preference order, so a mask
            // of x86 | Arm64 gives [Arm64, X86].
            _runnable = PreferenceOrder.Where(architecture => (ToPlatform(architecture) & runnableMask) != 0).ToArray();
        }
        public InstallPlatformType RunnableMask { get; }
        public static string GetPackageName(InstallPlatformType mask)
        {
            switch (mask)
            {
                case InstallPlatformType.Unknown: return string.Empty;
                case InstallPlatformType.AnyCpu: return "AnyCPU";
                default:
                    // For x86 | x64 this yields "x64/x86", because names follow PreferenceOrder
                    // rather than flag order; a mask with bits outside the concrete flags throws.
                    if (IsValidPackageMask(mask)) return string.Join("/", PreferenceOrder.Where(architecture => Admits(mask, architecture)).Select(GetArchitectureName));
                    throw new System.ArgumentOutOfRangeException(nameof(mask));
            }
        }
        public static string GetArchitectureName(CpuArch architecture)
        {
            switch(architecture)
            {
                case CpuArch.X86: return "x86";
                case CpuArch.X64: return "x64";
                case CpuArch.Arm32: return "ARM32";
                case CpuArch.Arm64: return "ARM64";
                default: throw new System.ArgumentOutOfRangeException(nameof(architecture));
            }
        }
        public static void ValidateRunnableMask(InstallPlatformType mask)
        {
            if (!IsValidRunnableMask(mask)) throw new System.ArgumentOutOfRangeException(nameof(mask), "Runnable platforms must contain only concrete supported architectures.");
        }
        public static bool IsValidRunnableMask(InstallPlatformType mask)
        {
            return mask != InstallPlatformType.Unknown && (mask & ~ConcretePlatforms) == 0;
        }
        public static InstallPlatformType ToRequestMask(ArchitectureCapabilities capabilities)
        {
            return capabilities.RunnableArchitectures.Aggregate(InstallPlatformType.Unknown, (mask, architecture) => mask | ToPlatform(architecture));
        }
        public static InstallPlatformType ToPlatform(CpuArch architecture)
        {
            switch(architecture)
            {
                case CpuArch.X86: return InstallPlatformType.x86;
                case CpuArch.X64: return InstallPlatformType.x64;
                case CpuArch.Arm32: return InstallPlatformType.Arm32;
                case CpuArch.Arm64: return InstallPlatformType.Arm64;
                default: throw new System.ArgumentOutOfRangeException(nameof(architecture));
            }
        }
        public static bool IsValidPackageMask(InstallPlatformType mask) => mask == InstallPlatformType.AnyCpu || (mask != InstallPlatformType.Unknown && (mask & ~ConcretePlatforms) == 0);
        public static bool Admits(InstallPlatformType mask, CpuArch architecture) => IsValidPackageMask(mask) && (mask & ToPlatform(architecture)) != 0;
        public CpuArch? Resolve(InstallPlatformType mask)
        {
            if (!IsValidPackageMask(mask)) return null;
            // Walks the runnable architectures in preference order, so on a machine running ARM64
            // and x64 a package for x64 | Arm64 resolves to Arm64; null means the package cannot
            // run here.
            foreach (var architecture in _runnable) if (Admits(mask, architecture)) return architecture;
            return null;
        }
        /// <summary>
        /// Lower is better; packages that do not resolve get int.MaxValue and sort last.
        /// </summary>
        public int Rank(InstallPlatformType mask) => Resolve(mask) is CpuArch c ? System.Array.IndexOf(_runnable, c) : int.MaxValue;
        public CpuArch? ResolveUpdate(InstallPlatformType packageMask, InstallPlatformType observed)
        {
            // With no observed architecture, a machine that can run ARM64 returns null for every
            // package except AnyCpu ones; otherwise normal resolution applies.
            if (observed == InstallPlatformType.Unknown) return (RunnableMask & InstallPlatformType.Arm64) != 0 && packageMask != InstallPlatformType.AnyCpu ? null : Resolve(packageMask);
            if (observed == InstallPlatformType.AnyCpu) return Resolve(packageMask);
            // A concrete observation must equal one runnable architecture exactly and be admitted
            // by the package; a combined observed mask never equals a single platform, so it
            // yields null.
            foreach (var architecture in _runnable) if (ToPlatform(architecture) == observed && Admits(packageMask, architecture)) return architecture;
            return null;
        }
        public int UpdateRank(InstallPlatformType packageMask, InstallPlatformType observed) => ResolveUpdate(packageMask, observed) is CpuArch c ? System.Array.IndexOf(_runnable, c) : int.MaxValue;
        public int UpdateSpecificity(InstallPlatformType packageMask, InstallPlatformType observed) => ResolveUpdate(packageMask, observed) is CpuArch c && packageMask == ToPlatform(c) ? 0 : 1;
        /// <summary>
        /// 0 only when the package targets exactly the resolved architecture; multi-architecture or
        /// unresolved packages get 1, so single-target builds sort first within a rank.
        /// </summary>
        public int Specificity(InstallPlatformType mask) => Resolve(mask) is CpuArch c && mask == ToPlatform(c) ? 0 : 1;
        public System.Linq.IOrderedEnumerable<SWInstaller> Order(System.Collections.Generic.IEnumerable<SWInstaller> packages, System.Collections.Generic.IEnumerable<int> preferredLanguages = null)
        {
            var languages = preferredLanguages?.Distinct().ToList() ?? new System.Collections.Generic.List<int>();
            // Unresolvable packages are dropped, and the rest sort by rank, specificity, position
            // in the preferred languages (unlisted last), non-beta before beta, newest version
            // first, then LCID and PackageUid as final tie-breakers; sorting runs only when the
            // result is enumerated.
            return packages.Where(package => Resolve(package.Platforms) != null)
                .OrderBy(package => Rank(package.Platforms))
                .ThenBy(package => Specificity(package.Platforms))
                .ThenBy(package => languages.IndexOf(package.DisplayLCID) is var i && i >= 0 ? i : int.MaxValue)
                .ThenBy(package => package.IsBeta)
                .ThenByDescending(package => package.AppDisplayVersion.ToVersion(true))
                .ThenBy(package => package.DisplayLCID)
                .ThenBy(package => package.PackageUid);
        }
    }
}
