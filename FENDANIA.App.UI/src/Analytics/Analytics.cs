using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FENDANIA.Models.Shared.V1.Analytics;

namespace FENDANIA.App.UI.Analytics;

/// <summary>Durable anonymous identity state. Product and machine secrets are excluded.</summary>
public sealed record AnalyticsLocalState
{
    /// <summary>
    /// Must match the store's SchemaVersion or every read and write is rejected.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    public static AnalyticsLocalState Empty { get; } = new();

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string? CurrentIdentifier { get; init; }
    public int CurrentIdentifierYear { get; init; }
    public int LastAttemptUtcDayNumber { get; init; }
    public long NextAttemptUtcTicks { get; init; }
    public int LastSuccessfulUtcDayNumber { get; init; }
    /// <summary>
    /// Defaults to an empty list, never null, so LINQ over it needs no null check.
    /// </summary>
    public IReadOnlyList<string> PendingDeletionIdentifiers { get; init; } = Array.Empty<string>();
}

public interface IAnalyticsStateStore
{
    Task<AnalyticsLocalState> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(AnalyticsLocalState state, CancellationToken cancellationToken);
}

/// <summary>
/// Supplies product metadata to the active-installation privacy boundary. The payload
/// owns only its vendor-signed freshness envelope for the exact activity fields.
/// </summary>
public interface IActiveInstallationAnalyticsMetadataProvider
{
    ActiveInstallationActivityRequest Create(string identifier);
}

public interface IAnalyticsIdentifierGenerator
{
    string Create();
}
