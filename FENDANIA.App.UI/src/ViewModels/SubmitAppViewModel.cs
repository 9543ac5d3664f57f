/*
 * A WPF view model for a dialog where the user fills in an installed application's package details
 * and submits them to a service: download URLs for each platform, silent switches, logo,
 * descriptions, category and license. Setting CurrentApp resets the form and leaves IsSubmitting
 * true. RunSumbitGet then fetches any earlier submission in the background, and SetSubmittedApp
 * copies it into the properties on the UI thread before the busy flag clears. The submit command
 * validates with ValidateSubmit, builds the payload in GetSubmitAppInstaller and posts it. Most
 * setters call RaiseSubmitCanExecute, which re-announces the derived flags and command states
 * through the dispatcher.
 */
using ZalnoRia.Core.Common.Http;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.Core.WPF.Images;
using ZalnoRia.InstalledApps.Models;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Logging;
using FENDANIA.App.Models;
using FENDANIA.App.Web;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Logging.Abstractions;

namespace FENDANIA.App.UI.ViewModels
{
    public class SubmitAppViewModel : CommonViewModel
    {
        /// <summary>
        /// Parent view model that receives the same info, warning and error messages this dialog
        /// shows, so the outcome is visible after the dialog closes.
        /// </summary>
        private readonly IUpdateSWInstallerViewModel _appViewModel;
        private IUpdateSWInstaller? _currentApp;
        private bool _isSubmitting;
        private bool _isSubmitted;
        private bool _isDownloadVerified;
        private bool _isBeta;
        private string? _appLogoUrl;
        private ImageSource? _appLogoSource;
        private bool _isLoadingAppLogo;
        private string _languageText = string.Empty;
        private string? _description;
        private string? _shortDescription;
        private string? _descriptionUrl;
        private int _categoryId;
        /// <summary>
        /// Read directly by CanSubmit, so an Approved status blocks submitting.
        /// </summary>
        private SubmitStatusEnum _submitStatus;
        private string? _statusNotes;
        private LicenseTypeEnum _licenseTypeId;
        private InstallPlatformType _packagePlatformType = InstallPlatformTypeExtensions.GetDefaultPlatform();
        private string _directDownloadUrl64 = string.Empty;
        private string _directDownloadUrl32 = string.Empty;
        private string _silentInstallSwitch = string.Empty;
        private string _silentUninstallSwitch = string.Empty;
        private string _installPackageDescription = string.Empty;
        /// <summary>
        /// Replaced by each fetch or submit; CancelCommand only reads it.
        /// </summary>
        private CancellationTokenSource? _cancelSource;
        private RelayCommand? _cancelCommand;
        private RelayCommand? _submitCommand;
        private double _percentage;
        private string _progressText;
        private string? _selectedLicenseDescription;
        private DateTime? _submittedTime;
        private bool _isReadOnly;

        /// <summary>
        /// LicenseTypes is assigned before CurrentApp because the CurrentApp setter sets
        /// LicenseTypeId, and that setter looks up LicenseTypes.
        /// </summary>
        public SubmitAppViewModel(ILogger logger, IUpdateSWInstallerViewModel appViewModel, SettingsModel settings, List<SWCategoryModel> categories, List<SWLicenseType> licenseTypes, IUpdateSWInstaller appModel) : base(logger, settings)
        {
            _appViewModel = appViewModel;
            // Copies the caller's list and puts a placeholder with id 0 first; ValidateSubmit
            // reports "Missing Category" while CategoryId is still 0.
            Categories = new(categories);
            Categories.Insert(0, new SWCategoryModel
            {
                CategoryName = "Select Category",
                SoftwareCategoryId = 0
            });
            LicenseTypes = licenseTypes;
            Percentage = 0;
            // The four platform choices offered in the picker, each labelled with its platform
            // string.
            AvailablePlatforms =
            [
                new(InstallPlatformTypeExtensions.ToPlatformString(InstallPlatformType.Win64), InstallPlatformType.Win64),
                new(InstallPlatformTypeExtensions.ToPlatformString(InstallPlatformType.Win32), InstallPlatformType.Win32),
                new(InstallPlatformTypeExtensions.ToPlatformString(InstallPlatformType.WinArm64), InstallPlatformType.WinArm64),
                new(InstallPlatformTypeExtensions.ToPlatformString(InstallPlatformType.Win32And64), InstallPlatformType.Win32And64),
            ];
            // Seeds the earlier submission time and id from the parent's app settings;
            // SubmittedUid is later sent in both the lookup request and the submission.
            SubmittedTime = appViewModel.AppSettings?.SubmittedTime;
            SubmittedUid = appViewModel.AppSettings?.SubmittedUid;
            // Assigned last, so the setter's resets and notifications run against fully
            // initialised lists.
            CurrentApp = appModel;
            UserNote = string.Empty;
        }

        public List<TextValueItem<InstallPlatformType>> AvailablePlatforms { get; }

        public List<SWCategoryModel> Categories { get; }

        public List<SWLicenseType> LicenseTypes { get; }

        public IUpdateSWInstaller? CurrentApp
        {
            get => _currentApp;
            set
            {
                // Only a different app clears the switches, package description, both URLs and the
                // license; setting the same app again keeps what was typed.
                if (_currentApp != value)
                {
                    SilentUninstallSwitch = InstallPackageDescription = SilentInstallSwitch = DirectDownloadUrl64 = DirectDownloadUrl32 = string.Empty;
                    LicenseTypeId = LicenseTypeEnum.Other;
                }
                SetProperty(ref _currentApp, value);
                // When the app carries installer data, its license, category, logo, descriptions
                // and description URL are copied into the form.
                if (_currentApp!.HasSoftwareInstallerError)
                {
                    LicenseTypeId = _currentApp.SoftwareInstaller.LicenseTypeId;
                    CategoryId = _currentApp.SoftwareInstaller.SoftwareCategoryId;
                    AppLogoUrl = _currentApp.SoftwareInstaller.AppLogoUrl;
                    Description = _currentApp.SoftwareInstaller.Description;
                    DescriptionUrl = _currentApp.SoftwareInstaller.DescriptionUrl;
                    ShortDescription = _currentApp.SoftwareInstaller.ShortDescription;
                }

                var culture = CultureHelper.GetCultureInfo(_currentApp.Language);
                // Example: a culture whose EnglishName is "English (United States)" with LCID 1033
                // gives "English (United States) (1033)"; an unresolved culture gives "N/A".
                LanguageText = culture is not null ? $"{culture.EnglishName} ({culture.LCID})" : "N/A";
                ProgressText = string.Empty;
                IsDownloadVerified = IsSubmitted = false;
                // Left true so the form stays busy until GetDownloadDetails or SubmitApp clears it
                // in their finally blocks.
                IsSubmitting = true;
                if (CurrentApp.IsPortable)
                {
                    InstallPackageDescription = "Portable App";
                }
                // The search links are computed from CurrentApp and have no backing fields, so
                // they must be re-announced by hand.
                OnPropertyChanged(nameof(AppLogoSearch));
                OnPropertyChanged(nameof(AppDescriptionSearch));
                OnPropertyChanged(nameof(AppShortDescriptionSearch));
                OnPropertyChanged(nameof(AppNameSearch));
                OnPropertyChanged(nameof(AppDownloadSearch));
                try
                {
                    // Converts the app's platform value through short into the package platform
                    // enum; going through the PackagePlatformType setter also re-runs URL
                    // validation.
                    PackagePlatformType = (InstallPlatformType)(short)_currentApp.Platform;
                }
                catch (Exception)
                {
                    PackagePlatformType = InstallPlatformType.Win32;
                }
                RaiseSubmitCanExecute();
            }
        }

        public bool IsSubmitting
        {
            get => _isSubmitting;
            set
            {
                SetProperty(ref _isSubmitting, value);
                // Mirrors the flag into IsBusy, which CanSubmit reads.
                IsBusy = _isSubmitting;
                RaiseSubmitCanExecute();
            }
        }

        /// <summary>
        /// Submitting needs all four: not busy, not already submitted, not read-only and not
        /// Approved. SubmitCommand also requires IsDownloadVerified.
        /// </summary>
        public bool CanSubmit => !IsBusy && !_isSubmitted && !IsReadOnly && _submitStatus != SubmitStatusEnum.Approved;

        public bool IsSubmitted
        {
            get => _isSubmitted;
            set
            {
                SetProperty(ref _isSubmitted, value);
                RaiseSubmitCanExecute();
            }
        }

        public string LanguageText
        {
            get => _languageText;
            set
            {
                // Returns early when the text is unchanged, so no change notification is raised.
                if (_languageText == value) return;
                SetProperty(ref _languageText, value);
            }
        }

        public InstallPlatformType PackagePlatformType
        {
            get => _packagePlatformType;
            set 
            {
                SetProperty(ref _packagePlatformType, value);
                // Carries the 32-bit URL into an empty 64-bit field when the new platform shows
                // the 64-bit box. Example: switching from Win32 with a URL to Win32And64 fills
                // both fields with that URL.
                if (Is64BitUrlVisible && string.IsNullOrEmpty(_directDownloadUrl64))
                {
                    DirectDownloadUrl64 = _directDownloadUrl32;
                }
                IsDownloadVerified = ValidateDownloadUrls();
            }
        }

        /// <summary>
        /// WinArm64 also uses the 64-bit field; GetSubmitAppInstaller tags that URL as WinArm64.
        /// </summary>
        public bool Is64BitUrlVisible => PackagePlatformType == InstallPlatformType.Win64
            || PackagePlatformType == InstallPlatformType.Win32And64
            || PackagePlatformType == InstallPlatformType.WinArm64;


        public bool Is32BitUrlVisible => PackagePlatformType == InstallPlatformType.Win32
            || PackagePlatformType == InstallPlatformType.Win32And64;

        public string DirectDownloadUrl64
        {
            get => _directDownloadUrl64;
            set
            {
                // The equality check avoids re-validating on a no-op assignment.
                if (_directDownloadUrl64 == value) return;
                SetProperty(ref _directDownloadUrl64, value);
                // Each URL change re-validates, and the result gates SubmitCommand through
                // IsDownloadVerified.
                IsDownloadVerified = ValidateDownloadUrls();
            }
        }

        public string DirectDownloadUrl32
        {
            get => _directDownloadUrl32;
            set 
            {
                if (_directDownloadUrl32 == value) return;
                SetProperty(ref _directDownloadUrl32, value);
                IsDownloadVerified = ValidateDownloadUrls();
            }
        }

        /// <summary>
        /// Cached result of ValidateDownloadUrls; it is updated by the URL and platform setters and
        /// cleared by the CurrentApp setter.
        /// </summary>
        public bool IsDownloadVerified
        {
            get => _isDownloadVerified;
            set
            {
                SetProperty(ref _isDownloadVerified, value);
                RaiseSubmitCanExecute();
            }
        }

        public bool IsBeta
        {
            get => _isBeta;
            set => SetProperty(ref _isBeta, value);
        }

        public string SilentInstallSwitch
        {
            get => _silentInstallSwitch;
            set => SetProperty(ref _silentInstallSwitch, value);
        }

        public string SilentUninstallSwitch
        {
            get => _silentUninstallSwitch;
            set => SetProperty(ref _silentUninstallSwitch, value);
        }

        public string InstallPackageDescription
        {
            get => _installPackageDescription;
            set => SetProperty(ref _installPackageDescription, value);
        }

        /// <summary>
        /// Adds " portable" to the query for portable apps so the search targets the portable
        /// download.
        /// </summary>
        public string AppDownloadSearch => SearchWeb.GetGoogleSearchUrl(CurrentApp.AppDisplayName.CleanAppName() + " download" + (CurrentApp?.IsPortable ?? false ? " portable" : string.Empty));
        public string AppLogoSearch => SearchWeb.GetGoogleSearchImageUrl(CurrentApp.AppDisplayName.CleanAppName());
        public string AppNameSearch => SearchWeb.GetGoogleSearchUrl(CurrentApp.AppDisplayName.CleanAppName());
        public string AppDescriptionSearch => SearchWeb.GetGoogleSearchUrl(CurrentApp.AppDisplayName.CleanAppName() + " description");
        public string AppShortDescriptionSearch => SearchWeb.GetGoogleSearchUrl(CurrentApp.AppDisplayName.CleanAppName() + " short description");
        public string? AppLogoUrl
        {
            get => _appLogoUrl;
            set
            {
                SetProperty(ref _appLogoUrl, value);

                // A value that is not a well-formed absolute URI, including null, clears the
                // preview without starting a download.
                if (!Uri.IsWellFormedUriString(AppLogoUrl, UriKind.Absolute)) 
                {
                    AppLogoSource = null;
                    return;
                }
                IsLoadingAppLogo = true;
                // Captures the dispatcher of the calling thread, before switching to the pool
                // thread, for the image loader to use.
                var currentDispatcher = Dispatcher.CurrentDispatcher;
                if (currentDispatcher == null) return;
                Task.Run(async () =>
                {
                    try
                    {
                        // Reads the field when the task runs rather than the value passed to the
                        // setter.
                        var newLogo = await ImageHelper.GetImageFromUrlAsync(currentDispatcher, _appLogoUrl, true);
                        // The image is assigned through WpfHelper.Invoke at Normal priority, which
                        // is how the other background paths here update the UI.
                        WpfHelper.Invoke(() => AppLogoSource = newLogo, DispatcherPriority.Normal);
                    }
                    catch (Exception ex)
                    {
                        // A failed download is shown in a message box and does not stop the
                        // loading flag from being cleared below.
                        ex.ShowErrorMessageBox(true, "App Logo Error");
                    }
                    finally
                    {
                        // Always clears the loading flag and refreshes command states, whether the
                        // load succeeded or failed.
                        WpfHelper.Invoke(() =>
                        {
                            IsLoadingAppLogo = false;
                            RaiseSubmitCanExecute();
                        }, DispatcherPriority.Normal);
                    }
                });
            } 
        }

        public ImageSource? AppLogoSource
        {
            get => _appLogoSource;
            set => SetProperty(ref _appLogoSource, value);
        }

        public bool IsLoadingAppLogo
        {
            get => _isLoadingAppLogo;
            set => SetProperty(ref _isLoadingAppLogo, value);
        }

        public string? Description
        {
            get => _description;
            set
            {
                SetProperty(ref _description, value);
                // Re-raises command states after the change, although neither CanSubmit nor
                // IsDownloadVerified reads the description.
                RaiseSubmitCanExecute();
            }
        }

        public string? ShortDescription
        {
            get => _shortDescription;
            set => SetProperty(ref _shortDescription, value);
        }

        public string? DescriptionUrl
        {
            get => _descriptionUrl;
            set
            {
                SetProperty(ref _descriptionUrl, value);
                RaiseSubmitCanExecute();
            }
        }

        public int CategoryId
        {
            get => _categoryId;
            set 
            { 
                SetProperty(ref _categoryId, value); 
                RaiseSubmitCanExecute(); 
            }
        }

        public SubmitStatusEnum SubmitStatus
        {
            get => _submitStatus;
            set
            {
                SetProperty(ref _submitStatus, value);
                RaiseSubmitCanExecute();
            }
        }

        /// <summary>
        /// Reviewer notes on the earlier submission; set only by SetSubmittedApp.
        /// </summary>
        public string? StatusNotes { get => _statusNotes; private set => SetProperty(ref _statusNotes, value); }

        public LicenseTypeEnum LicenseTypeId
        {
            get => _licenseTypeId;
            set
            {
                SetProperty(ref _licenseTypeId, value);
                RaiseSubmitCanExecute();
                // SingleOrDefault gives null when no license type matches and throws when more
                // than one entry has the same id.
                SelectedLicenseDescription = LicenseTypes.SingleOrDefault(x => x.LicenseTypeId == _licenseTypeId)?.Description;
            }
        }

        public string? SelectedLicenseDescription
        {
            get => _selectedLicenseDescription;
            set => SetProperty(ref _selectedLicenseDescription, value);
        }

        /// <summary>
        /// Computed properties such as CanSubmit and the visibility flags have no setters, so they
        /// are re-announced here together with both commands' can-execute state. The work runs
        /// through WpfHelper.Invoke because callers include background tasks such as
        /// GetDownloadDetails and the logo loader.
        /// </summary>
        private void RaiseSubmitCanExecute()
        {
            WpfHelper.Invoke(() =>
            {
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(Is64BitUrlVisible));
                OnPropertyChanged(nameof(Is32BitUrlVisible));
                OnPropertyChanged(nameof(CanSubmit));
                OnPropertyChanged(nameof(IsReadOnly));
                CancelCommand.NotifyCanExecuteChanged();
                SubmitCommand.NotifyCanExecuteChanged();
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Enabled only while a token source exists, has not been cancelled and an operation is
        /// marked as submitting.
        /// </summary>
        public RelayCommand CancelCommand => _cancelCommand ??= new(CancelOperation, () => _cancelSource is not null && !_cancelSource.IsCancellationRequested && IsSubmitting);

        private void CancelOperation()
        {
            // Cancelling does not clear IsSubmitting; the running operation's finally block clears
            // it.
            _cancelSource?.Cancel(throwOnFirstException: true);
            CancelCommand.NotifyCanExecuteChanged();
        }

        private bool ValidateDownloadUrls()
        {
            return ValidateDownloadUrls(out _);
        }

        /// <summary>
        /// Builds one message line per failure, and an empty message means valid. Example:
        /// Win32And64 with both fields empty yields two lines and returns false. WinArm64 checks
        /// only the 64-bit field and reports a generic message.
        /// </summary>
        private bool ValidateDownloadUrls(out string validationMsg)
        {
            validationMsg = string.Empty;
            if (PackagePlatformType == InstallPlatformType.WinArm64)
            {
                if (!DirectDownloadUrl64.IsValidUrl(true))
                {
                    validationMsg += "Invalid download url\n";
                }
            }
            else
            {
                if (Is32BitUrlVisible && !DirectDownloadUrl32.IsValidUrl(true))
                {
                    validationMsg += "Invalid 32-bit download url\n";
                }
                if (Is64BitUrlVisible && !DirectDownloadUrl64.IsValidUrl(true))
                {
                    validationMsg += "Invalid 64-bit download url\n";
                }
            }
            return string.IsNullOrEmpty(validationMsg);
        }

        private bool ValidateSubmit(bool setStatus)
        {
            // Clears the error flag first, so it reflects only this run.
            this.HasErrors = false;

            // Starts from the URL messages and adds the remaining field checks, so one warning
            // lists every problem.
            ValidateDownloadUrls(out string validationMsg);
            if (PackagePlatformType == InstallPlatformType.None)
            {
                validationMsg += "Missing Package Platform type\n";
            }
            if (!AppLogoUrl.IsValidUrl())
            {
                validationMsg += "Invalid logo url\n";
            }
            if (!DescriptionUrl.IsValidUrl(true))
            {
                validationMsg += "Invalid Description Url\n";
            }
            if (CategoryId == 0)
            {
                validationMsg += "Missing Category\n";
            }
            if (LicenseTypeId == LicenseTypeEnum.Unknown)
            {
                validationMsg += "Missing License Type\n";
            }
            if (!string.IsNullOrWhiteSpace(validationMsg))
            {
                HasErrors = true;
                if (setStatus) 
                {
                    // The trailing newline is trimmed before the combined message is shown as a
                    // warning.
                    SetWarn(validationMsg.TrimEnd(), handler: null, scrollToEnd: true);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Created on first use; it runs only when CanSubmit is true and the download URLs have
        /// passed validation.
        /// </summary>
        public RelayCommand SubmitCommand => _submitCommand ??= new(async () => await SubmitApp(), () => CanSubmit && IsDownloadVerified);

        public Guid? SubmittedUid { get; set; }

        private SubmitAppInstaller GetSubmitAppInstaller()
        {
            // Holds at most two entries: WinArm64 adds one; Win32And64 adds Win32 and then Win64;
            // Win32 or Win64 adds one.
            var platforms = new List<SubmitAppInstallPlatform>(2);
            if (PackagePlatformType == InstallPlatformType.WinArm64)
            {
                platforms.Add(new SubmitAppInstallPlatform
                    {
                        DownloadUrl = DirectDownloadUrl64,
                        Platform = InstallPlatformType.WinArm64
                    });
            }
            else
            {
                if (Is32BitUrlVisible)
                {
                    platforms.Add(new SubmitAppInstallPlatform
                    {
                        DownloadUrl = DirectDownloadUrl32,
                        Platform = InstallPlatformType.Win32
                    });
                }
                if (Is64BitUrlVisible)
                {
                    platforms.Add(new SubmitAppInstallPlatform
                    {
                        DownloadUrl = DirectDownloadUrl64,
                        Platform = InstallPlatformType.Win64
                    });
                }
            }
            // Combines the form fields with the app's identity (name, version, language,
            // publisher, MSI and portable flags, executable) into the submission payload.
            return new SubmitAppInstaller
            {
                UserEmail = Settings.UserEmail,
                SubmittedUid = SubmittedUid,
                AppName = CurrentApp!.AppName,
                DisplayName = CurrentApp.DisplayName,
                DisplayVersion = CurrentApp.DisplayVersion,
                Lcid = (short)CurrentApp.Language,
                SilentSwitch = SilentInstallSwitch,
                SilentUninstallSwitch = SilentUninstallSwitch,
                IsPortable = CurrentApp.IsPortable,
                Publisher = CurrentApp.Publisher,
                IsMsi = CurrentApp.IsMsi,
                IsBeta = IsBeta,
                ExecPath = CurrentApp.InstallExecutableName,
                DescriptionUrl = DescriptionUrl,
                AppLogoUrl = AppLogoUrl,
                ShortDescription = ShortDescription,
                Description = Description,
                InstallPlatforms = platforms,
                CategoryId = CategoryId,
                LicenseTypeId = LicenseTypeId
            };
        }

        /// <summary>
        /// Copies a lookup result into the form on the UI thread. A null result unlocks the form
        /// and marks it unsubmitted.
        /// </summary>
        private void SetSubmittedApp(SubmitAppInstaller? submittedApp)
        {
            WpfHelper.Invoke(() =>
            {
                if (submittedApp is null)
                {
                    IsReadOnly = false;
                    IsSubmitted = false;
                    return;
                }
                bool isReadOnly = false;
                // A record with an id gets its local flag from whether its status is not Approved.
                // IsReadOnly below is set to the opposite of that flag.
                if (submittedApp.SubmittedUid != Guid.Empty)
                {
                    isReadOnly = submittedApp.SubmitStatus != SubmitStatusEnum.Approved;
                }
                else if (CurrentApp!.Language != submittedApp.Lcid)
                {
                    isReadOnly = true;
                    submittedApp.SubmittedUid = SubmittedUid = Guid.Empty;
                    var langName = CultureHelper.GetCultureInfo(submittedApp.Lcid)?.EnglishName ?? submittedApp.Lcid.ToString();
                    UserNote = $"This application has been submitted before but with a different language: {langName}";
                    // UserNote is a plain auto-property, so the change must be announced
                    // explicitly.
                    OnPropertyChanged(nameof(UserNote));
                }
                // Example: a record with an id and Approved status leaves the local flag false, so
                // IsReadOnly and IsSubmitted both become true and CanSubmit turns false.
                IsReadOnly = !isReadOnly;
                IsSubmitted = IsReadOnly;
                SubmittedTime = submittedApp.AddedDate;
                SubmitStatus = submittedApp.SubmitStatus.GetValueOrDefault();
                StatusNotes = submittedApp.StatusNotes;
                SilentInstallSwitch = submittedApp.SilentSwitch;
                SilentUninstallSwitch = submittedApp.SilentUninstallSwitch;
                IsBeta = submittedApp.IsBeta;
                DescriptionUrl = submittedApp.DescriptionUrl;
                AppLogoUrl = submittedApp.AppLogoUrl;
                ShortDescription = submittedApp.ShortDescription;
                Description = submittedApp.Description;
                CategoryId = submittedApp.CategoryId;
                LicenseTypeId = submittedApp.LicenseTypeId;
                // Two or more entries are treated as Win32And64; otherwise the first entry's
                // platform is used.
                var platform = submittedApp.InstallPlatforms.First().Platform;
                if (submittedApp.InstallPlatforms.Count >= 2)
                {
                    platform = InstallPlatformType.Win32And64;
                }
                foreach (var package in submittedApp.InstallPlatforms)
                {
                    // A Win32 entry fills the 32-bit field; any other platform, WinArm64 included,
                    // fills the 64-bit field.
                    if (package.Platform == InstallPlatformType.Win32)
                    {
                        DirectDownloadUrl32 = package.DownloadUrl;
                    }
                    else 
                    {
                        DirectDownloadUrl64 = package.DownloadUrl;
                    }
                }
                // Set after both URLs, so the setter's copy and validation see the final values.
                PackagePlatformType = platform;
            }, DispatcherPriority.Normal);
        }

        private async Task GetDownloadDetails()
        {
            var login = Settings.GetLoginValue();
            // Without a login the parent is told and the busy flag clears, leaving the form
            // unlocked with no lookup.
            if (login is null)
            {
                _appViewModel.SetError("User not logged in.");
                IsSubmitting = false;
                return;
            }
            // An app without a display name clears the busy flag without reporting anything.
            if (string.IsNullOrWhiteSpace(CurrentApp?.DisplayName))
            {
                IsSubmitting = false;
                return;
            }

            try
            {
                IsSubmitting = true;
                // The lookup gets a 15-second timeout; CancelCommand can also cancel it sooner.
                _cancelSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var client = new AppSubmissionClient(Settings.ServiceUrl, login, Logger);
                var request = new SubmitAppRequest
                {
                    SubmittedUid = SubmittedUid,
                    AppName = CurrentApp.AppName,
                    AppDisplayName = CurrentApp.AppDisplayName,
                    IsCurrentUser = CurrentApp.IsCurrentUser,
                    IsMsi = CurrentApp.IsMsi,
                    IsPortable = CurrentApp.IsPortable,
                    Lcid = (short)CurrentApp.Language,
                    Platform = (InstallPlatformType)(short)CurrentApp.Platform,
                };
                var submittedApp = await client.GetSubmittedAppAsync(request, _cancelSource.Token);
                SetSubmittedApp(submittedApp);
            }
            catch (Exception ex)
            {
                // Failures, timeouts included, are reported on both view models; passing null then
                // unlocks the form for manual entry.
                _appViewModel.SetError(ex, "Error getting download url.");
                SetError(ex, handler: null, scrollToEnd: true);
                SetSubmittedApp(null);
            }
            finally
            {
                // This runs on a pool thread; the IsSubmitting setter's RaiseSubmitCanExecute
                // moves the UI refresh to the dispatcher.
                IsSubmitting = false;
            }
        }

        /// <summary>
        /// Fire-and-forget: the caller does not wait, and the form stays busy until the lookup
        /// finishes.
        /// </summary>
        internal void RunSumbitGet()
        {
            Task.Run(async () => await GetDownloadDetails());
        }

        public double Percentage
        {
            get => _percentage;
            private set => SetProperty(ref _percentage, value);
        }

        public string ProgressText
        {
            get => _progressText;
            private set => SetProperty(ref _progressText, value);
        }

        public DateTime? SubmittedTime
        {
            get => _submittedTime;
            set => SetProperty(ref _submittedTime, value);
        }

        public bool IsReadOnly
        {
            get => _isReadOnly;
            set => SetProperty(ref _isReadOnly, value);
        }

        /// <summary>
        /// Has no change notification; SetSubmittedApp raises it by hand.
        /// </summary>
        public string? UserNote { get; private set; }

        private async Task SubmitApp()
        {
            // Invalid input shows the combined warning and returns before any busy state or token
            // source is set up.
            if (!ValidateSubmit(true))
            {
                return; 
            }
            // Unlike the lookup, the submission has no timeout and ends only on completion,
            // failure or CancelCommand.
            _cancelSource = new CancellationTokenSource();
            var cancelToken = _cancelSource.Token;
            IsSubmitting = true;
            CancelCommand.NotifyCanExecuteChanged();
            // Logging is turned off for the submission and turned back on in the finally block.
            LoggingEnabled = false;
            try
            {
                // Progress moves through fixed steps: 1 at start, 50 before the call, 100 on
                // response, then back to 0.
                Percentage = 1;
                var submittedApp = GetSubmitAppInstaller();
                var statusText = $"Submitting {CurrentApp!.DisplayName} {CurrentApp.DisplayVersion}";
                var statusHtml = string.Empty;
                ProgressText = statusText;
                Percentage = 50;
                Logger.LogInformation($"{statusText} {submittedApp.InstallPlatforms.Count}...");
                using var client = new QuickInstallerClient(Settings.ServiceUrl, Logger);
                var result = await client.SubmitAppAsync(submittedApp, cancelToken);
                if (result is null)
                {
                    // A missing response is raised as an exception so the catch below reports it
                    // like any other failure.
                    throw new ApplicationException("Could not submit application.");
                }
                Percentage = 100;
                var submitStatus = "Submit application";
                var isSubmitted = result.IsSubmitted;
                // Keeps the id returned by the service, so a later submission sends it.
                SubmittedUid = result.SubmittedUid;
                IsSubmitted = isSubmitted;
                Percentage = 0;
                if (isSubmitted)
                {
                    _appViewModel.SetInfo($"{statusText} completed");

                    SetInfo($"{statusText} completed");

                    // On success the dialog closes after the info message is recorded.
                    DialogHost.CloseDialogCommand.Execute(null, null);
                }
                else
                {
                    // A response that was not accepted is reported below on both view models and
                    // in a warning box.
                    statusHtml = $"{statusText}: Not submitted.";
                }
                if (!string.IsNullOrEmpty(statusHtml))
                {
                    _appViewModel.SetWarning($"{statusHtml}");
                    SetWarn(statusHtml, scrollToEnd: true);
                    MessageBoxExtensions.ShowWarningBox(statusHtml, submitStatus);
                }
            }
            catch (Exception ex) 
            {
                _appViewModel.SetError(ex);
                SetError(ex, scrollToEnd: true);
            }
            finally
            {
                // Resets progress, logging and the busy flag even after an error or cancellation,
                // then refreshes the cancel command's state.
                Percentage = 0;
                LoggingEnabled = true;
                IsSubmitting = false;
                CancelCommand.NotifyCanExecuteChanged();
            }
        }

    }
}
