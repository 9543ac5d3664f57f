using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;

namespace FENDANIA.App.Models
{
    /// <summary>
    /// The matches an app update check produced: the submissions waiting on the server and the
    /// definitions matching a locally installed app.
    /// </summary>
    public class SWUpdateCheckResult
    {
        /// <summary>
        /// Every app key (installer key or submission key) that this check resolved.
        /// </summary>
        public HashSet<Guid> CheckedAppKeys { get; init; } = [];

        /// <summary>
        /// Server-side submissions, keyed by submission key.
        /// </summary>
        public Dictionary<Guid, SWAppSubmission>? Submissions { get; init; } = null;

        /// <summary>
        /// The installed-app matches, keyed by installer key.
        /// </summary>
        public Dictionary<Guid, SWInstaller>? Matches { get; init; } = null;
    }
}
