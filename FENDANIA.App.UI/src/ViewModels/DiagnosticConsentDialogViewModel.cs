using CommunityToolkit.Mvvm.ComponentModel;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>
/// Provides the observable state bound by the diagnostic preference content.
/// </summary>
public sealed class DiagnosticConsentDialogViewModel : ObservableObject
{
    private bool _shareBoth;
    private bool _shareDiagnostics;
    private bool _shareAnalytics;
    private bool _isApplyingShareBoth;

    public bool ShareBoth
    {
        // The aggregate property counts only as selected when both individual choices are selected.
        get => _shareBoth;
        set
        {
            if (!SetProperty(ref _shareBoth, value))
            {
                return;
            }

            // The flag makes the nested setters skip the aggregate recompute, so setting ShareBoth
            // to true with one choice already true is not read back mid-way as false.
            _isApplyingShareBoth = true;
            try
            {
                // Copy the aggregate state to the concrete consent categories.
                ShareDiagnostics = value;
                ShareAnalytics = value;
            }
            finally
            {
                _isApplyingShareBoth = false;
            }
        }
    }

    public bool ShareDiagnostics
    {
        get => _shareDiagnostics;
        set
        {
            // Refresh the aggregate and selection properties only for real value changes.
            if (SetProperty(ref _shareDiagnostics, value))
            {
                UpdateShareBothFromIndividualChoices();
                // HasSelection has no backing field, so it must be raised by hand whenever either
                // choice really changes.
                OnPropertyChanged(nameof(HasSelection));
            }
        }
    }

    public bool ShareAnalytics
    {
        get => _shareAnalytics;
        set
        {
            // Refresh the aggregate and selection properties only for real value changes.
            if (SetProperty(ref _shareAnalytics, value))
            {
                UpdateShareBothFromIndividualChoices();
                OnPropertyChanged(nameof(HasSelection));
            }
        }
    }

    public bool HasSelection => ShareDiagnostics || ShareAnalytics;

    private void UpdateShareBothFromIndividualChoices()
    {
        // Avoid recomputing the aggregate while ShareBoth is already applying its value.
        if (!_isApplyingShareBoth)
        {
            // Passing the name raises ShareBoth for the binding without running its setter, which
            // would push the value back onto both choices.
            SetProperty(ref _shareBoth, ShareDiagnostics && ShareAnalytics, nameof(ShareBoth));
        }
    }
}
