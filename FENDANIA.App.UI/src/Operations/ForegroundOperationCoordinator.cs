/*
 * Small enums for foreground operations: the fetch and apply stages of an app batch, its terminal
 * states, and the kind of cancellation recorded.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using FENDANIA.App.UI.Diagnostics;

namespace FENDANIA.App.UI.Operations;

internal enum AppBatchStage
{
    Fetch = 0,
    Apply = 1,
}

internal enum AppBatchTerminalState
{
    Completed = 0,
    Failed = 1,
    Cancelled = 2,
}

/// <summary>Bounded cancellation provenance attached independently of the failure reporter.</summary>
public enum ForegroundOperationCancellationKind
{
    None = 0,
    User = 1,
    Internal = 2,
}
