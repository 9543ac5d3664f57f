namespace FENDANIA.App.UI.ViewModels;

/// <summary>Count of direct lookup results added to a browse session.</summary>
public sealed record BrowseImportSummary(
    int Selected,
    int AlreadyInstalled,
    int NotFound);
