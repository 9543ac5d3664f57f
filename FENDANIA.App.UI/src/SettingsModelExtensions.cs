/*
 * Confirms and stores the user's email through message boxes, and copies server-supplied app-name
 * and location lists into static settings of the app-inventory helpers.
 */
using ZalnoRia.Core;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Localization;
using FENDANIA.App.Models;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using System.Collections.Immutable;
using System.Net.NetworkInformation;
using System.Security.Authentication;
using System.Windows;

namespace FENDANIA.App.UI;

public static class SettingsModelExtensions
{
    public static bool ConfirmEmailOnSubmit(this SettingsModel settings, string emailToSave)
    {
        if (String.IsNullOrEmpty(emailToSave))
        {
            // Answering No to sending without an email cancels the submit. Yes carries on and
            // stores the empty value.
            if (MessageBoxExtensions.ShowYesNoBox(Loc.Get("FeedbackView.NoEmailConfirm"), Loc.Get("FeedbackView.Title"), MessageBoxImage.Question) == false)
                return false;
        }

        return settings.ConfirmSaveEmail(emailToSave);
    }

    public static bool ConfirmSaveEmail(this SettingsModel settings, string emailToSave)
    {
        // An invalid address shows an error and returns false, leaving UserEmail unchanged.
        if (!String.IsNullOrEmpty(emailToSave) && !emailToSave.IsValidEmailAddress())
        {
            MessageBoxExtensions.ShowErrorBox(Loc.Get("FeedbackView.InvalidEmail", emailToSave), Loc.Get("FeedbackView.Title"));
            return false;
        }

        // The save prompt appears only when no email is stored yet. A stored address is
        // overwritten without asking, and an empty value clears it.
        if (string.IsNullOrEmpty(settings.UserEmail) && emailToSave.IsValidEmailAddress())
        {
            if (MessageBoxExtensions.ShowYesNoBox(Loc.Get("FeedbackView.SaveEmailConfirm"), Loc.Get("FeedbackView.Title"), MessageBoxImage.Question) == false)
                emailToSave = string.Empty;
        }

        settings.UserEmail = emailToSave;

        return true;
    }

    /// <summary>
    /// Only non-empty lists are copied, so an empty list keeps whatever static value was set
    /// before.
    /// </summary>
    public static void SetClientServerSettings(this ClientSettings settings)
    {
        if (settings.AppNameCleanList.IsNotEmpty())
            AppNameVersionExtensions.AppNameCleanList = settings.AppNameCleanList;

        if (settings.AppNameExcludeList.IsNotEmpty())
            AppNameVersionExtensions.AppNameExcludeList = settings.AppNameExcludeList;

        if (settings.AppNameExcludeIfNumberAfterList.IsNotEmpty())
            AppNameVersionExtensions.AppNameExcludeIfNumberAfterList = settings.AppNameExcludeIfNumberAfterList;

        if (settings.AppNameSkipLocationList.IsNotEmpty())
        {
            // Entries are split on ';' and ':', then trimmed, with empties dropped, and the result
            // is written back to the settings too. For example, ["Temp; Cache", " "] becomes
            // ["Temp", "Cache"].
            settings.AppNameSkipLocationList = settings.AppNameSkipLocationList
                .Where(value => value.IsNotNullOrWhiteSpace())
                .SelectMany(value => value.Split(new[] { ';', ':' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                .ToList();

            ZalnoRia.InstalledApps.InstalledAppPropertiesExtension.AppNameSkipLocationList = settings.AppNameSkipLocationList;
        }

        if (settings.MainExecValueNames.IsNotEmpty())
            ZalnoRia.InstalledApps.InstalledAppPropertiesExtension.MainExecValueNames = settings.MainExecValueNames;
    }
}
