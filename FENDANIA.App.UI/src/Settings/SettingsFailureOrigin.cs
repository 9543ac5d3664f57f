/*
 * Classifies a settings failure as an expected environment failure or a product invariant failure.
 */
namespace FENDANIA.App.UI.Settings;

public enum SettingsFailureOrigin
{
    ExpectedEnvironment,
    ProductInvariant
}
