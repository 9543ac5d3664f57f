/*
 * Combines the base class's update verdict, operation state and pending-restart flag into one
 * presented StatusText and a set of download-progress flags. Text is held in three slots (update,
 * operation, restart), and each slot has a flag that says whether its text was generated by
 * GetSWStatusText or set by a caller. When the base raises a PresentedStatus change, the handler
 * attached in the constructor picks a slot in the order restart, then operation, then update, and
 * falls back to generated text. The Status setter maps each SWPackageStatus onto base-class calls,
 * and those calls drive that selection. A staged update can be prepared on a MemberwiseClone copy
 * and later copied back onto this instance.
 */
using ZalnoRia.Core;
using ZalnoRia.Core.WPF.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using FENDANIA.App.Models.ClientMessages;
using FENDANIA.Models.Shared;
using System.Windows;

namespace FENDANIA.App.Models
{
    public class SWStatusModel : AppStatusModel
    {
        /// <summary>
        /// A positive total shows progress and zero hides it; a negative total makes
        /// ProgressVisible and ProgressInvisible both false.
        /// </summary>
        private long _totalBytesToReceive = 0;
        private long _bytesReceived = 0;

        private double _percentage = 0;

        private bool _showProgress = false;
        private System.Exception? _lastException;

        private string _statusText = string.Empty;
        private string _updatePresentationText = string.Empty;
        private string _operationPresentationText = string.Empty;
        private string _restartPresentationText = string.Empty;
        /// <summary>
        /// These flags are true when the matching slot holds text produced by GetSWStatusText and
        /// false when a caller supplied it.
        /// </summary>
        private bool _updatePresentationTextIsAuto;
        private bool _operationPresentationTextIsAuto;
        private bool _restartPresentationTextIsAuto;
        private string _updateStatusText = string.Empty;
        private bool _isSuperseded;
        /// <summary>
        /// Describes the text currently shown; RefreshAutoStatusText does nothing unless it is
        /// true.
        /// </summary>
        private bool _statusTextIsAuto;

        public SWStatusModel() : base()
        {
            // Without this handler, StatusText and the progress flags would not follow changes to
            // the base-class state.
            this.AttachPresentedStatusHandler();
            // On a language change, only generated update text is rebuilt; text set by callers
            // stays as it is.
            Loc.LanguageChanged += (_, __) => this.RefreshAutoStatusText();
        }

        /// <summary>
        /// Returns a detached copy suitable for staging an update. The clone gets its
        /// notifications reset and its own status handler re-attached; it is applied
        /// via <see cref="ApplyDetachedUpdateOutcome"/>.
        /// </summary>
        internal SWStatusModel CreateDetachedUpdateCopy()
        {
            // MemberwiseClone copies every field shallowly, so the copy starts with the same
            // texts, flags and progress. Any handler copied along would still point at this
            // instance's lambda, so a handler of the copy's own is attached next.
            var copy = (SWStatusModel)this.MemberwiseClone();
            copy.ResetNotificationsForDetachedClone();
            copy.AttachPresentedStatusHandler();
            return copy;
        }

        /// <summary>
        /// Applies a staged update outcome from <paramref name="staged"/> — a detached clone —
        /// onto this model, raising notifications for the changed values.
        /// </summary>
        internal void ApplyDetachedUpdateOutcome(SWStatusModel staged)
        {
            // Only the update-side fields are taken from the copy; this instance keeps its own
            // operation text, restart text and progress.
            this._updatePresentationText = staged._updatePresentationText;
            this._updatePresentationTextIsAuto = staged._updatePresentationTextIsAuto;
            this._updateStatusText = staged._updateStatusText;
            // The comparison is made before the overwrite, so IsSuperseded is only announced when
            // the value really changes.
            var supersededChanged = this._isSuperseded != staged._isSuperseded;
            this._isSuperseded = staged._isSuperseded;
            // The cast selects the base-class overload rather than calling this method again.
            this.ApplyDetachedUpdateOutcome((AppStatusModel)staged);
            this.OnPropertyChanged(nameof(this.UpdateStatusText));
            if (supersededChanged)
                this.OnPropertyChanged(nameof(this.IsSuperseded));
            // Update text is pushed only while no restart is pending and no operation is running,
            // because those states take priority in the shown text.
            if (!this.HasPendingRestart && this.OperationState == AppOperationState.None)
                this.SetPresentedText(this.GetPresentedUpdateText(), this._updatePresentationTextIsAuto);
        }

        private void AttachPresentedStatusHandler()
        {
            this.PropertyChanged += (_, args) =>
            {
                // The return keeps a PresentedStatus change from also being treated as a staleness
                // change.
                if (args.PropertyName == nameof(AppStatusModel.PresentedStatus))
                {
                    this.OnPresentedStatusChanged();
                    return;
                }
                if (args.PropertyName == nameof(AppStatusModel.IsUpdateVerdictStale))
                    this.RefreshStaleUpdatePresentation();
            };
        }

        public long TotalBytesToReceive
        {
            get => _totalBytesToReceive;
            set
            {
                // The old visibility is read before the set, so the visibility notifications fire
                // only when the total crosses zero. For example, going from 0 to 500 notifies, but
                // going from 500 to 800 does not.
                var oldVisible = this.ProgressVisible;
                SetProperty(ref _totalBytesToReceive, value);
                if (oldVisible != ProgressVisible)
                    this.SetProgressVisibleChanged();
            }
        }

        private void SetProgressVisibleChanged()
        {
            OnPropertyChanged(nameof(ProgressVisibility));
            OnPropertyChanged(nameof(ProgressVisible));
            OnPropertyChanged(nameof(ProgressInvisible));
        }

        public Visibility ProgressVisibility => TotalBytesToReceive > 0 ? Visibility.Visible : Visibility.Collapsed;
        public bool ProgressVisible => TotalBytesToReceive > 0;
        public bool ProgressInvisible => TotalBytesToReceive == 0;

        public long BytesReceived
        {
            get => this._bytesReceived; 
            set => this.SetProperty(ref this._bytesReceived, value);
        }

        public double Percentage
        {
            get => this._percentage;
            set
            {
                // Status is announced again on each percentage change, so bindings that read
                // Status refresh along with the progress.
                this.SetProperty(ref this._percentage, value);
                this.OnPropertyChanged(nameof(Status));
            }
        }
        /// <summary>
        /// Compatibility adapter while callers migrate to independent update/operation axes.
        /// Update verdict values route to <see cref="AppStatusModel.SetUpdate(AppUpdateState)"/>;
        /// lifecycle values route to <see cref="AppStatusModel.SetOperation(AppOperationState)"/>;
        /// <see cref="SWPackageStatus.RestartRequired"/> routes to the pending-restart flag.
        /// </summary>
        public SWPackageStatus Status
        {
            get => this.PresentedStatus;
            set
            {
                // Setting the current value again is skipped, so it cannot reset the text slots or
                // state.
                if (this.Status == value)
                    return;

                this.SetCompatibilityStatus(value);
            }
        }

        private void SetCompatibilityStatus(SWPackageStatus status)
        {
            // For an update verdict, such as UpToDate, the generated text is stored as automatic
            // update text; a null result leaves the slot unchanged.
            if (IsUpdateStatus(status))
            {
                var statusText = this.GetSWStatusText(status);
                if (statusText is not null)
                {
                    this._updatePresentationText = statusText;
                    this._updatePresentationTextIsAuto = true;
                }
            }
            else if (status != SWPackageStatus.RestartRequired)
                this._operationPresentationText = string.Empty;
            switch (status)
            {
                case SWPackageStatus.NotChecked:
                    this.SetUpdate(AppUpdateState.NotChecked);
                    break;
                case SWPackageStatus.CheckingForUpdate:
                    this.SetUpdate(AppUpdateState.Checking);
                    break;
                case SWPackageStatus.UpToDate:
                    this.SetUpdate(AppUpdateState.UpToDate);
                    break;
                case SWPackageStatus.MajorUpdateAvailable:
                    this.SetUpdate(AppUpdateState.MajorUpdateAvailable);
                    break;
                case SWPackageStatus.MinorUpdateAvailable:
                    this.SetUpdate(AppUpdateState.MinorUpdateAvailable);
                    break;
                case SWPackageStatus.Ignored:
                    this.SetUpdate(AppUpdateState.Ignored);
                    break;
                case SWPackageStatus.NoDefinitionAvailable:
                    this.SetUpdate(AppUpdateState.NoDefinitionAvailable);
                    break;
                case SWPackageStatus.HasServerError:
                    this.SetUpdate(AppUpdateState.DefinitionError);
                    break;
                case SWPackageStatus.IsInstalled:
                    this.SetUpdate(AppUpdateState.IsInstalled);
                    break;
                case SWPackageStatus.Submitted:
                    this.SetUpdate(AppUpdateState.Submitted);
                    break;
                case SWPackageStatus.SubmittedByMe:
                    this.SetUpdate(AppUpdateState.SubmittedByMe);
                    break;
                case SWPackageStatus.RestartRequired:
                    this.SetPendingRestart(true);
                    break;
                case SWPackageStatus.Queued:
                    this.SetOperationForCompatibility(AppOperationState.Queued);
                    break;
                case SWPackageStatus.Preparing:
                    this.SetOperationForCompatibility(AppOperationState.Preparing);
                    break;
                case SWPackageStatus.Processing:
                    this.SetOperationForCompatibility(AppOperationState.Processing);
                    break;
                case SWPackageStatus.ProgressChanged:
                    this.SetOperationForCompatibility(AppOperationState.ProgressChanged);
                    break;
                case SWPackageStatus.Completed:
                    this.SetOperationForCompatibility(AppOperationState.Completed);
                    break;
                case SWPackageStatus.Cancelled:
                    this.SetOperationForCompatibility(AppOperationState.Cancelled);
                    break;
                case SWPackageStatus.NotCompleted:
                    this.SetOperationForCompatibility(AppOperationState.NotCompleted);
                    break;
                case SWPackageStatus.Warning:
                    this.SetOperationForCompatibility(AppOperationState.Warning);
                    break;
                case SWPackageStatus.Error:
                    this.SetOperationForCompatibility(AppOperationState.Error);
                    break;
                default:
                    // Any enum value not listed above throws.
                    throw new ArgumentOutOfRangeException(nameof(status), status, null);
            }
        }

        /// <summary>
        /// The text is marked as non-automatic, so a later language change will not replace it.
        /// </summary>
        public void SetUpdate(AppUpdateState state, string statusText)
        {
            this._updatePresentationText = statusText;
            this._updatePresentationTextIsAuto = false;
            this.SetUpdate(state);
            if (!this.HasPendingRestart && this.OperationState == AppOperationState.None)
                this.SetPresentedText(this.GetPresentedUpdateText(), this._updatePresentationTextIsAuto);
        }

        private void OnPresentedStatusChanged()
        {
            // This only turns ShowProgress off, for any status other than Preparing, Processing or
            // ProgressChanged; it never turns it on.
            var isProcessing = (this.Status == SWPackageStatus.Preparing || this.Status == SWPackageStatus.Processing) || this.Status == SWPackageStatus.ProgressChanged;
            if (!isProcessing)
                this.ShowProgress = false;
            // The order is restart text, then operation text, then update text, then generated
            // text. For example, with a restart pending and restart text set, that text wins even
            // while Processing is running.
            if (this.HasPendingRestart && !string.IsNullOrEmpty(this._restartPresentationText))
                this.SetPresentedText(this._restartPresentationText, this._restartPresentationTextIsAuto);
            else if (this.OperationState != AppOperationState.None && !string.IsNullOrEmpty(this._operationPresentationText))
                this.SetPresentedText(this._operationPresentationText, this._operationPresentationTextIsAuto);
            else if (this.OperationState == AppOperationState.None && !string.IsNullOrEmpty(this._updatePresentationText))
                this.SetPresentedText(this.GetPresentedUpdateText(), this._updatePresentationTextIsAuto);
            else
            {
                // Reached when the slot that matches the current state is empty; the generated
                // text is marked automatic.
                var statusText = this.GetSWStatusText(this.Status);
                if (statusText is not null)
                    this.SetPresentedText(statusText, true);
            }
            // Status and the visibility flags both derive from base-class state, so they are
            // announced after every change.
            this.OnPropertyChanged(nameof(this.Status));
            this.SetProgressVisibleChanged();
        }

        private void SetPresentedText(string text, bool isAuto)
        {
            this._statusTextIsAuto = isAuto;
            // The auto flag is stored even when the text is unchanged and no notification is
            // raised.
            this.SetProperty(ref this._statusText, text, nameof(this.StatusText));
        }

        private string GetPresentedUpdateText() => this._updatePresentationText;

        private void RefreshStaleUpdatePresentation()
        {
            if (!this.HasPendingRestart && this.OperationState == AppOperationState.None
                && !string.IsNullOrEmpty(this._updatePresentationText))
                this.SetPresentedText(this.GetPresentedUpdateText(), this._updatePresentationTextIsAuto);
        }

        private static bool IsUpdateStatus(SWPackageStatus status) => status switch
        {
            SWPackageStatus.NotChecked or SWPackageStatus.CheckingForUpdate or SWPackageStatus.UpToDate or SWPackageStatus.MajorUpdateAvailable or SWPackageStatus.MinorUpdateAvailable or SWPackageStatus.Ignored or SWPackageStatus.NoDefinitionAvailable or SWPackageStatus.HasServerError or SWPackageStatus.IsInstalled or SWPackageStatus.Submitted or SWPackageStatus.SubmittedByMe => true,
            _ => false,
        };
        public bool ShowProgress
        {
            get => _showProgress;
            set => SetProperty(ref _showProgress, value);
        }

        public System.Exception? LastException
        {
            get => _lastException;
            private set => SetProperty(ref _lastException, value);
        }

        public string StatusText
        {
            get => _statusText;
            // The value goes into the slot chosen by the same priority order used for display, so
            // later status changes within that state keep showing it.
            set
            {
                this._statusTextIsAuto = false;
                if (this.HasPendingRestart)
                {
                    this._restartPresentationText = value;
                    this._restartPresentationTextIsAuto = false;
                }
                else if (this.OperationState != AppOperationState.None)
                {
                    this._operationPresentationText = value;
                    this._operationPresentationTextIsAuto = false;
                }
                else
                {
                    this._updatePresentationText = value;
                    this._updatePresentationTextIsAuto = false;
                }

                // In the update case GetPresentedUpdateText returns the slot just written, so the
                // shown text always equals the value.
                this.SetProperty(ref this._statusText, this.HasPendingRestart || this.OperationState != AppOperationState.None ? value : this.GetPresentedUpdateText());
            }
        }

        private void RefreshAutoStatusText()
        {
            // Only generated text shown in the update state is rebuilt; restart and operation text
            // is left untouched.
            if (!this._statusTextIsAuto || this.HasPendingRestart || this.OperationState != AppOperationState.None)
                return;

            var statusText = this.GetSWStatusText(this.Status);
            if (statusText is not null)
            {
                this._updatePresentationText = statusText;
                // The auto flags stay as they were, because the rebuilt text is still generated
                // text.
                this.SetProperty(ref this._statusText, this.GetPresentedUpdateText(), nameof(this.StatusText));
            }
        }

        public string UpdateStatusText
        {
            get => _updateStatusText;
            set => SetProperty(ref _updateStatusText, value);
        }

        public bool IsSuperseded
        {
            get => _isSuperseded;
            set
            {
                if (this._isSuperseded == value)
                    return;

                this._isSuperseded = value;
                this.OnPropertyChanged(nameof(this.IsSuperseded));
                // Generated update text is rebuilt from the current Status after the superseded
                // flag changes.
                this.RefreshAutoStatusText();
            }
        }

        public void SetStatus(SWPackageStatus status, string? text = null)
        {
            // Status is set first, so that StatusText then writes into the slot for the new state.
            // For example, SetError sets Error, which changes the operation state, and the text
            // then lands in the operation slot. Null or empty text keeps the generated text.
            Status = status;
            if (!string.IsNullOrEmpty(text))
                StatusText = text;
        }

        public void SetException(System.Exception e)
        {
            var exception = e.GetException();
            this.LastException = exception;
            // The stored exception is kept in LastException, and the shown text comes from the
            // Common.ErrorOccured key.
            this.SetStatus(SWPackageStatus.Error, Loc.Get("Common.ErrorOccured"));
        }
        public void SetError(string text)
        {
            this.SetStatus(SWPackageStatus.Error, text);
        }
        public void SetWarning(string text)
        {
            this.SetStatus(SWPackageStatus.Warning, text);
        }

        /// <summary>
        /// Produces the status and the shown text, for example "Error: text".
        /// </summary>
        public override string ToString() => $"{Status}: {StatusText}";
    }
}
