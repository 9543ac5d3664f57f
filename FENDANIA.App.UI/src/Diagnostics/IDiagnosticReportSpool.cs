/*
 * Holds diagnostic reports paired with deletion tokens. Admission can coalesce and reports the
 * item and whether it was added; snapshot, keyed removal and clearing are also supported.
 */
using System.Collections.Generic;
using FENDANIA.Models.Shared.V1.Diagnostics;

namespace FENDANIA.App.UI.Diagnostics;

public interface IDiagnosticReportSpool
{
    bool TryAdmit(
        DiagnosticReportRequest report,
        string deletionToken,
        out DiagnosticSpoolItem item,
        out bool added,
        bool allowCoalescing = true);
    IReadOnlyList<DiagnosticSpoolItem> Snapshot();
    void Remove(string key);
    void Clear();
}
