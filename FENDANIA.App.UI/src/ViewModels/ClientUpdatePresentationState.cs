/*
 * Client update display state: unavailable, available or applying.
 */
namespace FENDANIA.App.UI.ViewModels;

public enum ClientUpdatePresentationState
{
    Unavailable,

    Available,

    Applying
}
