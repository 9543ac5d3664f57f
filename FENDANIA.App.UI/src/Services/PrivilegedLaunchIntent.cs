/*
 * Whether a privileged launch is manual or background, with Manual as zero.
 */
namespace FENDANIA.App.UI.Services;

public enum PrivilegedLaunchIntent
{
    Manual,

    Background
}
