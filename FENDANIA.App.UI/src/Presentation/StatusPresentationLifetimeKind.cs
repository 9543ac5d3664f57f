/*
 * Whether a status stays until it is replaced or lasts for a timed span.
 */
namespace FENDANIA.App.UI.Presentation;

public enum StatusPresentationLifetimeKind
{
    UntilReplaced,
    Timed
}
