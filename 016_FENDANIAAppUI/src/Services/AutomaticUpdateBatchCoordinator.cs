using ZalnoRia.Core.Common.IO;
using ZalnoRia.Core.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using FENDANIA.App.Download;
using FENDANIA.App.Local;
using FENDANIA.App.Web;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using FENDANIA.Models.Shared.V1.ClientUpdates;
using FENDANIA.Models.Shared.V1.SoftwareInstall;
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
