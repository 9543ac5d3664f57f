using System.Collections.Generic;

namespace FENDANIA.App.UI.Logging;

/// <summary>
/// Exposes only the model's bounded diagnostic preview. Producers append after redaction.
/// </summary>
public interface IRecentStructuredEventTrail
{
    /// <summary>
    /// Snapshot never holds more than Capacity entries.
    /// </summary>
    int Capacity { get; }
    IReadOnlyList<StructuredEventTrailEntry> Snapshot();
}
