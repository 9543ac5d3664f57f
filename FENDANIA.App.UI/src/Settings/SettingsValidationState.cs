/*
 * Validation states, with NotValidated as the zero default.
 */
namespace FENDANIA.App.UI.Settings;

public enum SettingsValidationState
{
    NotValidated,
    Valid,
    Invalid
}
