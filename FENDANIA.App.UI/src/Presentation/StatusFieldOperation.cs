/*
 * Per-field instruction to keep the current value, set a new one, or clear it.
 */
namespace FENDANIA.App.UI.Presentation;

public enum StatusFieldOperation
{
    Preserve,
    Set,
    Clear
}
