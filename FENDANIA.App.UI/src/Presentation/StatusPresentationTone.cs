/*
 * The five status tones, with Neutral as the zero default.
 */
namespace FENDANIA.App.UI.Presentation;

public enum StatusPresentationTone
{
    Neutral,
    Information,
    Warning,
    Error,
    Critical
}
