/*
 * Immutable value grouping a failure classification, its local log level and two flags.
 */
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.Diagnostics;

public readonly record struct FailureDecision(
    FailureClassification Classification,
    LogLevel LocalLogLevel,
    bool ShouldPresent,
    bool IsDiagnosticEligible );
