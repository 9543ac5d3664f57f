/*
 * Distinguishes whether a placed window shows restored, maximized or minimized.
 */
namespace ZalnoRia.Core.Windows.Placement;

public enum WindowPlacementVisualState
{
    Normal,
    Maximized,
    Minimized
}
