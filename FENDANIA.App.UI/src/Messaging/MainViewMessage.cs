/*
 * Immutable message carrying a view model, message id and optional failure context, which defaults
 * to null.
 */
using FENDANIA.App.UI.Diagnostics;

namespace FENDANIA.App.UI.Messaging
{
    internal sealed record MainViewMessage(object AppsViewModel, MainViewMessageIds MessageId, FailureContext? Failure = null)
    {
    }
}
