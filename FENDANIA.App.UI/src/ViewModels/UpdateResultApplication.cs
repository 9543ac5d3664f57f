using FENDANIA.Models.Shared.V1;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// An update check result prepared for a set of rows: how it is applied to them, what runs after
/// it was applied, and the request each row is checked with.
/// </summary>
internal sealed record UpdateResultApplication<TItem>(
    Func<IReadOnlyList<TItem>, CancellationToken, Task> ApplyAsync,
    Action<IReadOnlyList<TItem>> Applied,
    Func<TItem, AppSoftwareRequest> CreateRequest);
