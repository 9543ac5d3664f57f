/*
 * Per-item outcome of an automatic update run: updated, skipped or failed.
 */
namespace FENDANIA.App.UI.Services;

public enum AutomaticUpdateRunItemOutcome
{
    Updated,

    Skipped,

    Failed
}
