/*
 * Shared enumerations and size limits for diagnostic payloads. Each enum carries
 * JsonStringEnumConverter, so JSON holds member names rather than integers. The limits are
 * compile-time constants giving byte sizes, string lengths and item counts.
 */
using System.Text.Json.Serialization;

namespace FENDANIA.Models.Shared.V1.Diagnostics;

/// <summary>
/// Because names go over JSON, renaming a member changes the wire format, while reordering members
/// does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DiagnosticLogLevel
{
	Trace,
	Debug,
	Information,
	Warning,
	Error,
	Critical
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DiagnosticFailureClassification
{
	UnexpectedProductFailure,
	UnrecoverableUnsafeState
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DiagnosticOperationOutcomeCode
{
	/// <summary>
	/// Unspecified is member zero, so it is the value of an unset or default outcome field.
	/// </summary>
	Unspecified,
	UnexpectedProductFailure,
	UnrecoverableUnsafeState,
	ExpectedExternalOutcome,
	UserRequestedCancellation,
	InternalCancellation
}

public static class DiagnosticContractLimits
{
	public const int CurrentSchemaVersion = 1;
	/// <summary>
	/// 64 * 1024 = 65536 bytes, which is 512 bytes more than MaxEnvelopeBytes below.
	/// </summary>
	public const int MaxRequestBytes = 64 * 1024;
	public const int MaxEnvelopeBytes = 65024;
	public const int MaxFingerprintLength = 128;
	public const int MaxOccurrenceCount = 1_000_000;
	public const int MaxDeletionTokenLength = 128;
	public const int MaxContextValueLength = 256;
	public const int MaxPackageOptionNames = 32;
	public const int MaxPackageOptionNameLength = 128;
	public const int MaxExceptionDepth = 8;
	public const int MaxExceptionNodes = 16;
	public const int MaxInnerExceptionsPerNode = 8;
	public const int MaxExceptionTypeLength = 256;
	public const int MaxExceptionSourceLength = 256;
	public const int MaxExceptionMessageLength = 4 * 1024;
	/// <summary>
	/// 16 * 1024 = 16384, four times MaxExceptionMessageLength.
	/// </summary>
	public const int MaxStackTraceLength = 16 * 1024;
	public const int MaxTrailEntries = 50;
	public const int MaxTrailCategoryLength = 256;
	public const int MaxTrailEventNameLength = 256;
	public const int MaxTrailMessageTemplateLength = 1024;
	public const int MaxTrailProperties = 16;
	public const int MaxTrailPropertyNameLength = 64;
	public const int MaxTrailPropertyValueLength = 256;
}
