namespace FENDANIA.App.UI.Services;

/// <summary>
/// Factory for automatic-update task registration adapters.
/// This type only supplies fresh instances for each explicit operation.
/// </summary>
public sealed class AutomaticUpdateTaskRegistrationFactory :
    IAutomaticUpdateTaskRegistrationFactory
{
    private readonly Func<IAutomaticUpdateTaskRegistration> _create;

    public AutomaticUpdateTaskRegistrationFactory(
        Func<IAutomaticUpdateTaskRegistration> create)
    {
        _create = create ?? throw new ArgumentNullException(nameof(create));
    }

    /// <summary>
    /// Each call asks the delegate for a new adapter, so callers own and dispose each one. A null
    /// adapter throws.
    /// </summary>
    public IAutomaticUpdateTaskRegistration Create() =>
        _create() ?? throw new InvalidOperationException(
            "The automatic-update task registration factory returned no adapter.");
}
