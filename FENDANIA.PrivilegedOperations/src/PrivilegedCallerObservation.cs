namespace FENDANIA.PrivilegedOperations
{
    /// <summary>
    /// Authenticated runtime observation of the exact same-user process that submitted a privileged request.
    /// The observation is executable-owned: SDK callers do not provide it or simulate phases of evidence.
    /// </summary>
    public sealed record PrivilegedCallerObservation(
        int ObservedPipePeerProcessId,
        int ProcessId,
        DateTimeOffset ProcessCreationTimeUtc,
        string CanonicalExecutablePath,
        string CanonicalCodeRoot,
        int WindowsSessionId,
        string AccountSid,
        string ExecutableProductName,
        string ExecutableChannelMarker,
        string SignerThumbprint,
        bool IsSignerTrusted,
        bool IsExecutableProtected,
        bool IsCodeRootProtected,
        bool IsPathStable)
    {
        /// <summary>
        /// Unset means false, so a caller counts as portable only when the service says so.
        /// Portable callers face the admission policy's extra rules: the executable must resolve
        /// beneath code\&lt;SemanticVersion&gt; under the product root, and its ExecutableVersion
        /// must match RequiredPortableCallerVersion exactly.
        /// </summary>
        public bool IsPortable { get; init; }

        /// <summary>
        /// File version resource embedded in the authenticated executable image.
        /// Empty when the executable does not expose the FENDANIA version resource.
        /// </summary>
        public string ExecutableVersion { get; init; } = string.Empty;

        /// <summary>
        /// Indicates whether the same-user caller process is elevated inside the caller session.
        /// This advisory fact may trigger an independent trusted prompt, but it never authorizes work.
        /// </summary>
        public bool IsElevated { get; init; }
    }
}
