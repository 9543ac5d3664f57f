using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

public static class CultureHelper
{
    public static readonly CultureInfo[] AllCultures = CultureInfo.GetCultures(CultureTypes.AllCultures);

    /// <summary>
    ///     List of cultures with a unique LCID. <c>GroupBy</c> and <c>Where</c> are used to filter out all cultures
    ///     that share their LCID with another culture. The list is ordered by the English name.
    /// </summary>
    /// <param name="includeNeutralCulture">
    ///     If set to <c>true</c>, neutral cultures are included. A neutral culture is a language without a country,
    ///     like fr (French), in contrast to fr-FR where the language is attached to the country France.
    /// </param>
    public static List<CultureInfo> GetLanguageList(bool includeNeutralCulture)
    {
        var cultures = CultureInfo.GetCultures(CultureTypes.AllCultures);

        // Cultures that share an LCID with any other culture are dropped entirely, not reduced to
        // one.
        return cultures.GroupBy(x => x.LCID)
            .Where(x => x.Count() == 1).SelectMany(x => x.ToList())
            .Where(x => includeNeutralCulture || x.IsNeutralCulture == false)
            .OrderBy(x => x.EnglishName)
            .ToList();
    }


    /// <summary>
    ///     Returns a normalized culture name that is known eg "en-US" or "nb-NO"
    /// </summary>
    public static string ToKnownCultureName(string cultureName = null, string defaultCulture = "nb-NO")
    {
        if (string.IsNullOrEmpty(cultureName))
        {
            cultureName = CultureInfo.CurrentUICulture.Name;
        }

        cultureName = cultureName.Replace('_', '-');
        string testName = cultureName.ToLower();
        // Any name beginning or ending in "no", such as "nn-NO" or "no", maps to Norwegian Bokmål.
        if (testName.StartsWith("no") || testName.EndsWith("no"))
        {
            return "nb-NO";
        }

        // Every English variant, such as "en-GB", collapses to "en-US"; anything else not matched
        // gets the caller's default.
        if (testName.StartsWith("en"))
        {
            return "en-US";
        }

        return defaultCulture;
    }

    /// <summary>
    /// Expands the bare codes "en" and "no" to full culture names so that exact name matching finds
    /// them.
    /// </summary>
    private static string GetFullName(string languageName)
    {
        // ReSharper disable StringLiteralTypo
        if (languageName.EqualsX("en"))
        {
            languageName = "en-US";
        }

        if (languageName.EqualsX("no"))
        {
            languageName = "nb-NO";
        }

        // ReSharper restore StringLiteralTypo

        return languageName;
    }

    /// <summary>
    ///     Gets the LCID from the name.
    /// </summary>
    /// <param name="languageName">Name of the language.</param>
    /// <example>GetLCIDFromName("German")</example>
    public static int GetLCIDFromName(this string languageName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(languageName))
            {
                return 0;
            }

            languageName = GetFullName(languageName);

            // Exact matches on any of the names or codes take priority; only when none matches is
            // a substring match on the names tried. The result is 0 when neither finds a culture.
            return (from x in AllCultures
                    where
                        x.EnglishName.EqualsX(languageName) || x.NativeName.EqualsX(languageName) ||
                        x.DisplayName.EqualsX(languageName) || x.Name.EqualsX(languageName) ||
                        x.IetfLanguageTag.EqualsX(languageName) || x.ThreeLetterISOLanguageName.EqualsX(languageName) ||
                        x.ThreeLetterWindowsLanguageName.EqualsX(languageName) ||
                        x.TwoLetterISOLanguageName.EqualsX(languageName)
                    select x).FirstOrDefault()
                   ?.LCID ?? (from x in AllCultures
                              where x.EnglishName.IndexOfX(languageName) != -1 || x.NativeName.IndexOfX(languageName) != -1 ||
                                    x.DisplayName.IndexOfX(languageName) != -1 || x.Name.IndexOfX(languageName) != -1
                              select x).FirstOrDefault()?.LCID ?? 0;
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
            return 0;
        }
    }

    public static CultureInfo GetCultureInfo(this string languageName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(languageName))
            {
                return null;
            }

            languageName = GetFullName(languageName);

            // Only the culture Name is compared here, unlike the LCID lookup, which also checks
            // English, native and ISO names.
            return (from x in AllCultures where x.Name.EqualsX(languageName) select x).FirstOrDefault();
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
            return null;
        }
    }

    /// <summary>
    ///     Gets the culture information.
    /// </summary>
    /// <param name="lcid">The LCID.</param>
    /// <param name="throwIfNotExist">
    ///     if set to <c>true</c> [throw if not exist].
    /// </param>
    /// <exception cref="ArgumentOutOfRangeException">$"LCID {lcid} doesn't exist</exception>
    /// <example>GetCultureInfo(1031)</example>
    public static CultureInfo GetCultureInfo(this int lcid, bool throwIfNotExist = false)
    {
        // 0 means "no culture", so the result is null even when throwIfNotExist is set.
        if (lcid == 0)
        {
            return null;
        }

        var culture = (from x in AllCultures where x.LCID == lcid select x).FirstOrDefault();

        if (throwIfNotExist && culture == null)
        {
            throw new ArgumentOutOfRangeException("lcid", lcid, $"LCID {lcid} doesn't exist.");
        }

        return culture;
    }
}
