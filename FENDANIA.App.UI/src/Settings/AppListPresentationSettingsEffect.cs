using FENDANIA.App.Models;
using ZalnoRia.Core.WPF.Helpers;

namespace FENDANIA.App.UI.Settings;

/// <summary>
/// Tells the app lists that settings they show or load changed: the Prev* values of the model
/// mark which ones (null when unchanged), SettingsChanged is set and the lists are notified on the
/// UI thread.
/// </summary>
public sealed class AppListPresentationSettingsEffect : ISettingsEffect<SettingsSnapshot>
{
    private static readonly string[] ListValues =
    [
        nameof(SettingsModel.ShowAppIcons),
        nameof(SettingsModel.ShowSimpleListView),
        nameof(SettingsModel.GetDirSizes),
        nameof(SettingsModel.IncludeBetas)
    ];

    private readonly SettingsModel _settings;
    private readonly Action _notifyLists;

    public AppListPresentationSettingsEffect(SettingsModel settings, Action notifyLists)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _notifyLists = notifyLists ?? throw new ArgumentNullException(nameof(notifyLists));
    }

    public SettingsEffectId Id => SettingsEffectId.AppListPresentation;

    public ValueTask ApplyAsync(SettingsSnapshot previous, SettingsSnapshot current, CancellationToken cancellationToken)
    {
        if (!current.Differs(previous, ListValues))
        {
            return ValueTask.CompletedTask;
        }

        _settings.PrevShowAppIcons = GetPrevious(previous, current, nameof(SettingsModel.ShowAppIcons));
        _settings.PrevGetDirSizes = GetPrevious(previous, current, nameof(SettingsModel.GetDirSizes));
        _settings.PrevIncludeBetas = GetPrevious(previous, current, nameof(SettingsModel.IncludeBetas));
        _settings.SettingsChanged = true;
        WpfHelper.Invoke(_notifyLists);
        return ValueTask.CompletedTask;
    }

    private static bool? GetPrevious(SettingsSnapshot previous, SettingsSnapshot current, string name)
        => current.Differs(previous, name) ? previous.Get<bool?>(name, null) : null;
}
