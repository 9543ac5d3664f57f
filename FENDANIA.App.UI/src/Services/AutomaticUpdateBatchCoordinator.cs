using ZalnoRia.Core.Common.IO;
using ZalnoRia.Core.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.Web;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using FENDANIA.Models.Shared.V1.ClientUpdates;
using FENDANIA.PrivilegedOperations;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// One entry per package in an automatic update run, recording its outcome and the reason for it.
/// Both versions may be null.
/// </summary>
public sealed record AutomaticUpdateRunItem(
    string? DisplayName,
    Guid PackageUid,
    string? FromVersion,
    string? ToVersion,
    AutomaticUpdateRunItemOutcome Outcome,
    AutomaticUpdateRunItemReason Reason);

/// <summary>
/// The callback is awaited with a cancellation token and reports whether a retained host exists.
/// </summary>
public sealed record AutomaticUpdateBatchOptions(Func<CancellationToken, Task<bool>> HasRetainedHostAsync);

/// <summary>
/// Coordinates one automatic apply sweep over a list's rows. The update pipeline marks rows with
/// a reason and records each group's terminal state; Complete then gives one item per row. Rows
/// are keyed by AppKey, and their names and versions are taken when the batch starts, before an
/// update changes them.
/// </summary>
public sealed class AutomaticUpdateBatch
{
    private readonly object _sync = new();
    private readonly Dictionary<Guid, AutomaticUpdateRunItem> _items = [];
    private readonly Dictionary<Guid, AutomaticUpdateRunItemReason> _marks = [];
    private readonly HashSet<Guid> _recorded = [];

    /// <summary>
    /// Rows is the list's rows with an available update. A row that cannot update silently is
    /// reported as skipped for that reason unless the pipeline records it.
    /// </summary>
    public AutomaticUpdateBatch(
        AutomaticUpdateBatchOptions options,
        IEnumerable<IUpdateSWInstaller> rows)
    {
        Options = options ?? throw new ArgumentNullException(nameof(options));
        ArgumentNullException.ThrowIfNull(rows);
        foreach (IUpdateSWInstaller row in rows)
        {
            _items[row.AppKey] = Describe(row) with
            {
                Reason = row.CanUpdateSilent
                    ? AutomaticUpdateRunItemReason.None
                    : AutomaticUpdateRunItemReason.CannotUpdateSilently,
            };
        }
    }

    public AutomaticUpdateBatchOptions Options { get; }

    /// <summary>
    /// The administrator access resolved once for the whole run and reused by every group.
    /// </summary>
    public AdministratorAccessResolution? AdministratorAccess { get; set; }

    /// <summary>
    /// A later mark replaces an earlier one for the same row.
    /// </summary>
    public void Mark(IEnumerable<IUpdateSWInstaller> rows, AutomaticUpdateRunItemReason reason)
    {
        ArgumentNullException.ThrowIfNull(rows);
        lock (_sync)
        {
            foreach (IUpdateSWInstaller row in rows)
            {
                _marks[row.AppKey] = reason;
            }
        }
    }

    public bool IsMarked(IUpdateSWInstaller row, AutomaticUpdateRunItemReason reason)
    {
        ArgumentNullException.ThrowIfNull(row);
        lock (_sync)
        {
            return _marks.TryGetValue(row.AppKey, out AutomaticUpdateRunItemReason marked) && marked == reason;
        }
    }

    /// <summary>
    /// Completed rows are updated, unless marked already current or unchanged (skipped). Failed
    /// rows keep their mark as the reason, else the stage they failed in. A cancellation is a
    /// skip: for missing administrator access when so marked and the run itself was not
    /// cancelled, else as cancelled.
    /// </summary>
    internal void RecordTerminal(
        IEnumerable<IUpdateSWInstaller> rows,
        AppBatchTerminalState state,
        AppBatchStage stage,
        bool cancellationRequested)
    {
        ArgumentNullException.ThrowIfNull(rows);
        lock (_sync)
        {
            foreach (IUpdateSWInstaller row in rows)
            {
                _marks.TryGetValue(row.AppKey, out AutomaticUpdateRunItemReason marked);
                (AutomaticUpdateRunItemOutcome outcome, AutomaticUpdateRunItemReason reason) = state switch
                {
                    AppBatchTerminalState.Completed => marked is AutomaticUpdateRunItemReason.AlreadyUpToDate
                            or AutomaticUpdateRunItemReason.VersionUnchanged
                        ? (AutomaticUpdateRunItemOutcome.Skipped, marked)
                        : (AutomaticUpdateRunItemOutcome.Updated, AutomaticUpdateRunItemReason.None),
                    AppBatchTerminalState.Failed => (AutomaticUpdateRunItemOutcome.Failed,
                        marked != AutomaticUpdateRunItemReason.None ? marked
                        : stage == AppBatchStage.Fetch ? AutomaticUpdateRunItemReason.DownloadFailed
                        : AutomaticUpdateRunItemReason.InstallFailed),
                    AppBatchTerminalState.Cancelled => (AutomaticUpdateRunItemOutcome.Skipped,
                        marked == AutomaticUpdateRunItemReason.AdministratorAccessUnavailable && !cancellationRequested
                            ? marked
                            : AutomaticUpdateRunItemReason.Cancelled),
                    _ => throw new ArgumentOutOfRangeException(nameof(state)),
                };
                AutomaticUpdateRunItem item = _items.TryGetValue(row.AppKey, out AutomaticUpdateRunItem? known)
                    ? known
                    : Describe(row);
                _items[row.AppKey] = item with { Outcome = outcome, Reason = reason };
                _recorded.Add(row.AppKey);
            }
        }
    }

    /// <summary>
    /// Rows the pipeline never recorded are skipped: with their mark, or for not updating
    /// silently, or as cancelled when the run was cancelled.
    /// </summary>
    public IReadOnlyList<AutomaticUpdateRunItem> Complete(bool cancellationRequested)
    {
        lock (_sync)
        {
            return _items
                .Select(entry => _recorded.Contains(entry.Key)
                    ? entry.Value
                    : entry.Value with
                    {
                        Reason = _marks.TryGetValue(entry.Key, out AutomaticUpdateRunItemReason marked) ? marked
                            : entry.Value.Reason == AutomaticUpdateRunItemReason.None && cancellationRequested
                                ? AutomaticUpdateRunItemReason.Cancelled
                                : entry.Value.Reason,
                    })
                .ToArray();
        }
    }

    private static AutomaticUpdateRunItem Describe(IUpdateSWInstaller row) =>
        new(
            row.AppDisplayName ?? row.DisplayName,
            row.SoftwareInstaller?.PackageUid ?? Guid.Empty,
            row.DisplayVersion,
            row.SoftwareInstaller?.AppDisplayVersion,
            AutomaticUpdateRunItemOutcome.Skipped,
            AutomaticUpdateRunItemReason.None);
}
