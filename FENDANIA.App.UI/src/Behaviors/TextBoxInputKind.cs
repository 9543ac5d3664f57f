/*
 * Enumerates text box input modes: none, whole number and time.
 */
namespace FENDANIA.App.UI.Behaviors;

public enum TextBoxInputKind
{
    None = 0,
    WholeNumber = 1,
    Time = 2,
}
