/*
 * Pairs a filesystem path with a display label as one immutable value.
 */
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.Diagnostics;

namespace FENDANIA.App.UI.Diagnostics;

public sealed record DiagnosticPathRoot(string Path, string Label);
