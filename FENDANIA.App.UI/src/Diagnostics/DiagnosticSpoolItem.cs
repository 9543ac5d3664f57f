using FENDANIA.Models.Shared.V1.Diagnostics;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// One locally durable item. Key is an opaque storage identifier validated by the store;
/// the deletion token lives exclusively in this inaccessible local spool, never server metadata.
/// CreatedUtc is metadata only and never answers whether an unknown-state report leaves the device.
/// </summary>
public sealed record DiagnosticSpoolItem(
    string Key,
    DiagnosticReportRequest Report,
    string DeletionToken,
    DateTimeOffset CreatedUtc);
