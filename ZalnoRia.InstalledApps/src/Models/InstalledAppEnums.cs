namespace ZalnoRia.InstalledApps.Models
{
    /// <summary>
    /// Determines which kinds of installed items should be included when filtering results.
    /// </summary>
    [System.Flags]
    public enum InstalledAppFilterOptions
    {
        /// <summary>
        /// Include standard applications.
        /// </summary>
        Applications = 1 << 0,

        /// <summary>
        /// Include updates.
        /// </summary>
        Updates = 1 << 1,

        /// <summary>
        /// Include system components.
        /// </summary>
        SystemComponents = 1 << 2,

        /// <summary>
        /// A scan for apps not listed yet: standard applications.
        /// </summary>
        New = Applications,

        /// <summary>
        /// Include all entries.
        /// </summary>
        All = Applications | Updates | SystemComponents
    }

    /// <summary>
    /// Describes the outcome of a silent uninstall-key replacement lookup.
    /// </summary>
    public enum InstalledAppReplacementDisposition
    {
        /// <summary>
        /// No silent replacement could be found for the requested installed-app identity.
        /// </summary>
        NotFound = 0,

        /// <summary>
        /// A unique silent replacement was found.
        /// </summary>
        Matched = 1,

        /// <summary>
        /// Multiple silent replacement candidates remained after deterministic ranking.
        /// The silent contract stays conservative and does not auto-bind one candidate.
        /// </summary>
        Ambiguous = 2
    }
}
