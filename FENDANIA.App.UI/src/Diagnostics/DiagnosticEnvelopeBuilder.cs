/*
 * Turns one classified failure into a size-bounded diagnostic report, or into null. TryBuild first
 * asks FailureClassifier whether the failure may be reported at all, then copies metadata and
 * failure context into the contract record, passing every text through the injected sanitizer with
 * that field's length cap. BuildTree and BuildNode walk the exception graph under depth, fan-out
 * and node-count budgets. BuildTrail keeps only the tail of the event trail. CreateFingerprint
 * hashes stable traits of the fault. FitEnvelope then serializes the result and trims it until it
 * fits or gives up; no state is kept between calls apart from the sanitizer.
 */
namespace FENDANIA.App.UI.Diagnostics;

using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZalnoRia.Core.Common.Json;
using FENDANIA.App.UI.Logging;
using FENDANIA.Models.Shared.V1.Diagnostics;

/// <summary>
/// Builds the v1 report from a classified failure: every text field is sanitized and capped to
/// its <see cref="DiagnosticContractLimits"/> bound, the exception tree is bounded, the newest
/// trail entries are kept, and the serialized envelope must fit MaxEnvelopeBytes.
/// </summary>
public sealed class DiagnosticEnvelopeBuilder(IDiagnosticSanitizer sanitizer) : IDiagnosticEnvelopeBuilder
{
    /// <summary>Frames of the base exception that take part in the fingerprint.</summary>
    private const int FingerprintFrames = 8;
    /// <summary>
    /// The primary-constructor parameter is checked here, so a missing sanitizer fails at
    /// construction rather than at the first build.
    /// </summary>
    private readonly IDiagnosticSanitizer _sanitizer = sanitizer ?? throw new ArgumentNullException(nameof(sanitizer));

    public DiagnosticReportRequest? TryBuild(FailureContext failure, DiagnosticEnvelopeMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(failure);
        ArgumentNullException.ThrowIfNull(metadata);

        // The classifier is the canonical authority: an ineligible failure, or an operation
        // outcome code that contradicts its classification, gets no envelope.
        var decision = FailureClassifier.Classify(failure);
        // Because && binds tighter than ||, the outcome comparison applies only when the operation
        // declares a code other than Unspecified. For example, a failure classified
        // UnexpectedProductFailure whose operation declares UserRequestedCancellation yields null.
        // A consent version below 1 is rejected as well.
        if (!decision.IsDiagnosticEligible
            || metadata.ConsentVersion < 1
            || failure.Operation is { OutcomeCode: not FailureOperationOutcomeCode.Unspecified } declared
            && declared.OutcomeCode != MapOutcome(decision.Classification))
        {
            return null;
        }

        // Every eligible classification other than UnrecoverableUnsafeState is reported as
        // UnexpectedProductFailure.
        var classification = decision.Classification == FailureClassification.UnrecoverableUnsafeState
            ? DiagnosticFailureClassification.UnrecoverableUnsafeState
            : DiagnosticFailureClassification.UnexpectedProductFailure;
        // Each built report describes a single occurrence, so the count is 1 and the first and
        // last times are both the metadata time. Package identity has its own sanitizer method,
        // and a null option-name list becomes empty before the count and length caps apply.
        var request = new DiagnosticReportRequest
        {
            SchemaVersion = DiagnosticContractLimits.CurrentSchemaVersion,
            ConsentVersion = metadata.ConsentVersion,
            ReportId = metadata.ReportId,
            FailureClassification = classification,
            Fingerprint = CreateFingerprint(classification, failure),
            OccurrenceCount = 1,
            FirstOccurredUtc = metadata.OccurredUtc,
            LastOccurredUtc = metadata.OccurredUtc,
            Product = new DiagnosticProductContext(
                Context(metadata.Product.Name),
                Context(metadata.Product.Version),
                Context(metadata.Product.ReleaseChannel),
                Context(metadata.Product.Build)),
            Environment = new DiagnosticEnvironmentContext(
                Context(metadata.Environment.OsVersion),
                Context(metadata.Environment.DotNetRuntime),
                Context(metadata.Environment.Culture),
                Context(metadata.Environment.ProcessArchitecture),
                Context(metadata.Environment.OsArchitecture),
                metadata.Environment.IsElevated),
            Operation = failure.Operation is { } operation
                ? new DiagnosticOperationContext(
                    Context(operation.ActiveView),
                    Context(operation.Kind),
                    Context(operation.Phase),
                    Context(operation.Outcome),
                    operation.CancellationRequested,
                    MapOutcome(operation.OutcomeCode))
                : null,
            Package = failure.Package is { } package
                ? new DiagnosticPackageContext(
                    _sanitizer.SanitizePackageIdentity(package.Identity, DiagnosticContractLimits.MaxContextValueLength) ?? string.Empty,
                    Context(package.Name),
                    Context(package.InstalledVersion),
                    Context(package.AvailableVersion),
                    Context(package.InstallerType),
                    (package.OptionNames ?? [])
                        .Take(DiagnosticContractLimits.MaxPackageOptionNames)
                        .Select(name => _sanitizer.Sanitize(name, DiagnosticContractLimits.MaxPackageOptionNameLength) ?? string.Empty)
                        .ToArray())
                : null,
            Exception = BuildTree(failure.Exception),
            Trail = BuildTrail(metadata.Trail),
        };

        // Null here means the report could not be brought under the envelope size limit.
        return FitEnvelope(request);
    }

    /// <summary>
    /// Shrinks an oversized envelope step by step: the older half of the trail first, then the
    /// inner stack traces, then the inner exceptions; one still too large is omitted.
    /// </summary>
    private static DiagnosticReportRequest? FitEnvelope(DiagnosticReportRequest request)
    {
        // Trimming removes entries from the front, which BuildTrail leaves as the oldest.
        // Math.Max(1, …) keeps a one-entry trail shrinking. Trace: 10 → 5 → 3 → 2 → 1 → 0 entries.
        while (!FitsEnvelope(request) && request.Trail.Count > 0)
        {
            request = request with { Trail = request.Trail.Skip(Math.Max(1, request.Trail.Count / 2)).ToArray() };
        }

        // Exception trimming starts only once the trail is empty. The root's own stack trace is
        // kept throughout.
        if (!FitsEnvelope(request) && request.Exception is { } root)
        {
            request = request with { Exception = root with { InnerExceptions = root.InnerExceptions.Select(WithoutStackTraces).ToArray() } };
            if (!FitsEnvelope(request))
            {
                // This is rebuilt from the untouched root, so every inner exception is dropped.
                // The root is marked truncated if it had any inner exceptions or was already
                // truncated.
                request = request with { Exception = root with { InnerExceptions = [], IsTruncated = root.InnerExceptions.Count > 0 || root.IsTruncated } };
            }
        }

        // This final check covers the case where even the bare root exception, with no trail, is
        // too large.
        return FitsEnvelope(request) ? request : null;
    }

    /// <summary>
    /// Recurses through the whole subtree, so no descendant keeps a stack trace.
    /// </summary>
    private static DiagnosticExceptionNode WithoutStackTraces(DiagnosticExceptionNode node) =>
        node with { StackTrace = string.Empty, InnerExceptions = node.InnerExceptions.Select(WithoutStackTraces).ToArray() };

    /// <summary>
    /// Size is the UTF-8 length of a full serialization. Each check serializes the whole request
    /// again.
    /// </summary>
    private static bool FitsEnvelope(DiagnosticReportRequest request) =>
        JsonSerializer.SerializeToUtf8Bytes(request, JsonHelper.DefaultJsonSerializer).Length
            <= DiagnosticContractLimits.MaxEnvelopeBytes;

    private DiagnosticExceptionNode BuildTree(Exception exception)
    {
        // The node budget is passed by ref, so all branches of the recursion draw from one shared
        // count.
        var remainingNodes = DiagnosticContractLimits.MaxExceptionNodes;
        return BuildNode(exception, 1, ref remainingNodes);
    }

    /// <summary>A node whose inner exceptions were cut by a depth, node or fan-out bound is marked truncated.</summary>
    private DiagnosticExceptionNode BuildNode(Exception exception, int depth, ref int remainingNodes)
    {
        // The budget is charged before the children are visited, so the root itself counts as one
        // node.
        remainingNodes--;
        // An AggregateException contributes all of its inner exceptions. Any other exception
        // contributes at most its single InnerException.
        IReadOnlyList<Exception> inner = exception is AggregateException aggregate
            ? aggregate.InnerExceptions
            : exception.InnerException is { } single ? [single] : [];
        var children = new List<DiagnosticExceptionNode>();
        // The fan-out cap cuts children before the depth and budget checks do. Because the flag
        // below compares against inner.Count, a cut made by that cap also marks the node
        // truncated.
        foreach (var child in inner.Take(DiagnosticContractLimits.MaxInnerExceptionsPerNode))
        {
            // The root is depth 1, so a node at MaxExceptionDepth gets no children. The budget is
            // rechecked before each sibling, because earlier siblings may have used it up.
            if (depth >= DiagnosticContractLimits.MaxExceptionDepth || remainingNodes <= 0)
            {
                break;
            }

            children.Add(BuildNode(child, depth + 1, ref remainingNodes));
        }

        // Null text fields become empty strings. Type name and source go through
        // SanitizeExceptionMetadata, while message and stack trace go through Sanitize.
        return new DiagnosticExceptionNode(
            _sanitizer.SanitizeExceptionMetadata(exception.GetType().FullName, DiagnosticContractLimits.MaxExceptionTypeLength) ?? string.Empty,
            _sanitizer.Sanitize(exception.Message, DiagnosticContractLimits.MaxExceptionMessageLength) ?? string.Empty,
            _sanitizer.SanitizeExceptionMetadata(exception.Source, DiagnosticContractLimits.MaxExceptionSourceLength) ?? string.Empty,
            _sanitizer.Sanitize(exception.StackTrace, DiagnosticContractLimits.MaxStackTraceLength) ?? string.Empty,
            children,
            children.Count < inner.Count);
    }

    /// <summary>
    /// Only the last MaxTrailEntries entries are kept, in their original order. With a cap of 50
    /// and 80 entries, the first 30 are skipped. The per-entry exception type is left null when the
    /// sanitizer returns null.
    /// </summary>
    private IReadOnlyList<DiagnosticTrailEntry> BuildTrail(IReadOnlyList<StructuredEventTrailEntry> trail) =>
        trail
            .Skip(Math.Max(0, trail.Count - DiagnosticContractLimits.MaxTrailEntries))
            .Select(entry => new DiagnosticTrailEntry(
                entry.TimestampUtc,
                _sanitizer.Sanitize(entry.Category, DiagnosticContractLimits.MaxTrailCategoryLength) ?? string.Empty,
                MapLevel(entry.Level),
                entry.EventId.Id,
                _sanitizer.Sanitize(entry.EventId.Name, DiagnosticContractLimits.MaxTrailEventNameLength) ?? string.Empty,
                _sanitizer.Sanitize(entry.MessageTemplate, DiagnosticContractLimits.MaxTrailMessageTemplateLength) ?? string.Empty,
                entry.Properties
                    .Take(DiagnosticContractLimits.MaxTrailProperties)
                    .Select(property => new DiagnosticProperty(
                        _sanitizer.Sanitize(property.Key, DiagnosticContractLimits.MaxTrailPropertyNameLength) ?? string.Empty,
                        _sanitizer.Sanitize(property.Value, DiagnosticContractLimits.MaxTrailPropertyValueLength) ?? string.Empty))
                    .ToArray(),
                _sanitizer.SanitizeExceptionMetadata(entry.ExceptionType, DiagnosticContractLimits.MaxExceptionTypeLength)))
            .ToArray();

    /// <summary>
    /// SHA-256 (64 lowercase hex digits) of the classification, operation kind, exception type
    /// chain and the method names of the base exception's top frames; messages, paths and line
    /// numbers stay out, so repeats of one fault share a fingerprint.
    /// </summary>
    private static string CreateFingerprint(DiagnosticFailureClassification classification, FailureContext failure)
    {
        // The classification is appended by its enum name. A missing operation kind appends
        // nothing, which leaves an empty field between the separators.
        var text = new StringBuilder()
            .Append(classification).Append('|')
            .Append(failure.Operation?.Kind).Append('|');
        // Only the single InnerException chain is followed, so siblings inside an
        // AggregateException do not affect the hash.
        for (Exception? current = failure.Exception; current is not null; current = current.InnerException)
        {
            text.Append(current.GetType().FullName).Append('>');
        }

        // File information is not requested and only method identities are appended, so line
        // numbers and paths stay out of the hash.
        foreach (var frame in new StackTrace(failure.Exception.GetBaseException(), false).GetFrames().Take(FingerprintFrames))
        {
            var method = frame.GetMethod();
            text.Append('|').Append(method?.DeclaringType?.FullName).Append('.').Append(method?.Name);
        }

        // The digest is 32 bytes, which prints as 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    private string Context(string? value) =>
        _sanitizer.Sanitize(value, DiagnosticContractLimits.MaxContextValueLength) ?? string.Empty;

    /// <summary>
    /// Any classification not listed, including UnrecoverableUnsafeState, maps to
    /// UnrecoverableUnsafeState.
    /// </summary>
    private static FailureOperationOutcomeCode MapOutcome(FailureClassification classification) => classification switch
    {
        FailureClassification.UserRequestedCancellation => FailureOperationOutcomeCode.UserRequestedCancellation,
        FailureClassification.InternalCancellation => FailureOperationOutcomeCode.InternalCancellation,
        FailureClassification.ExpectedExternalOutcome => FailureOperationOutcomeCode.ExpectedExternalOutcome,
        FailureClassification.UnexpectedProductFailure => FailureOperationOutcomeCode.UnexpectedProductFailure,
        _ => FailureOperationOutcomeCode.UnrecoverableUnsafeState,
    };

    /// <summary>
    /// This overload converts the domain outcome code into the contract's code. Values not listed
    /// become Unspecified.
    /// </summary>
    private static DiagnosticOperationOutcomeCode MapOutcome(FailureOperationOutcomeCode code) => code switch
    {
        FailureOperationOutcomeCode.UnexpectedProductFailure => DiagnosticOperationOutcomeCode.UnexpectedProductFailure,
        FailureOperationOutcomeCode.UnrecoverableUnsafeState => DiagnosticOperationOutcomeCode.UnrecoverableUnsafeState,
        FailureOperationOutcomeCode.ExpectedExternalOutcome => DiagnosticOperationOutcomeCode.ExpectedExternalOutcome,
        FailureOperationOutcomeCode.UserRequestedCancellation => DiagnosticOperationOutcomeCode.UserRequestedCancellation,
        FailureOperationOutcomeCode.InternalCancellation => DiagnosticOperationOutcomeCode.InternalCancellation,
        _ => DiagnosticOperationOutcomeCode.Unspecified,
    };

    /// <summary>
    /// Critical and any other value not listed, such as None, are reported as Critical.
    /// </summary>
    private static DiagnosticLogLevel MapLevel(LogLevel level) => level switch
    {
        LogLevel.Trace => DiagnosticLogLevel.Trace,
        LogLevel.Debug => DiagnosticLogLevel.Debug,
        LogLevel.Information => DiagnosticLogLevel.Information,
        LogLevel.Warning => DiagnosticLogLevel.Warning,
        LogLevel.Error => DiagnosticLogLevel.Error,
        _ => DiagnosticLogLevel.Critical,
    };
}
