/*
 * Two proposal modes for a privileged launch: reuse or transfer.
 */
namespace FENDANIA.App.UI.Services;

public enum PrivilegedLaunchProposalMode
{
    Reuse,

    Transfer
}
