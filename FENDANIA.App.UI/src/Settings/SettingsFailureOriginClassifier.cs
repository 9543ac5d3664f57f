/*
 * Labels a settings failure as an expected environment problem when LocalEnvironmentFailure
 * recognizes its exception chain, and otherwise as a product-invariant failure.
 */
using FENDANIA.App.UI.Diagnostics;

namespace FENDANIA.App.UI.Settings;

internal static class SettingsFailureOriginClassifier
{
    public static SettingsFailureOrigin Classify(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);

        return LocalEnvironmentFailure.IsChain(error)
            ? SettingsFailureOrigin.ExpectedEnvironment
            : SettingsFailureOrigin.ProductInvariant;
    }
}
