/*
 * Builds lookups from update key to client-side objects. Each response lists several update keys,
 * and each key is mapped to that response's installer or submission record.
 */
using System.Globalization;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;
using FENDANIA.Models.Shared.V1.Updates;

namespace FENDANIA.App.Models;

public static class AppUpdateResponseMapper
{
    public static Dictionary<Guid, SWInstaller> MapAppUpdatesByUpdateKey(
        this List<AppUpdateKeysResponse> appUpdatesKeys)
    {
        // Capacity is the response count, not the key count. A key that appears again later
        // overwrites the earlier entry.
        var dictionary = new Dictionary<Guid, SWInstaller>(appUpdatesKeys.Count);

        foreach (AppUpdateKeysResponse appUpdateKeys in appUpdatesKeys)
        {
            foreach (Guid updateKey in appUpdateKeys.UpdateKeys)
            {
                dictionary[updateKey] = appUpdateKeys.AppUpdate.MapToSWInstaller();
            }
        }

        return dictionary;
    }

    public static Dictionary<Guid, SWAppSubmission> MapAppSubmissionsByUpdateKey(
        this List<AppSubmissionResponse> appUpdatesKeys, string openAppSubmissionUrlFormat)
    {
        var dictionary = new Dictionary<Guid, SWAppSubmission>(
            appUpdatesKeys.SelectMany(x => x.UpdateKeys).Count());

        foreach (AppSubmissionResponse appUpdateKeys in appUpdatesKeys)
        {
            // Mapped once per response, and the result is reused for each of its keys.
            var submissionKeys = appUpdateKeys.MapToSWAppSubmission(openAppSubmissionUrlFormat);
            foreach (Guid updateKey in appUpdateKeys.UpdateKeys)
            {
                dictionary[updateKey] = submissionKeys;
            }
        }

        return dictionary;
    }

    public static SWAppSubmission MapToSWAppSubmission(this AppSubmissionResponse a, string openSubmissionUrlFormat)
    {
        return new SWAppSubmission
        {
            OpenUrl = string.Format(CultureInfo.InvariantCulture, openSubmissionUrlFormat, a.SubmissionId),
            SubmitStatus = a.SubmitStatus,
            SubmittedByMe = a.SubmittedByMe
        };
    }
}
