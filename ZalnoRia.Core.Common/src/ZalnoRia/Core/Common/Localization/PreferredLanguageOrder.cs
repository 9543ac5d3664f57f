using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalnoRia.Core.Common.Localization {
    /// <summary>
    /// One ranked candidate: the ranked item and whether it belongs to the promoted
    /// preferred-language group or the rest group.
    /// </summary>
    public readonly record struct RankedLanguage<T>(T Item, LanguageGroup Group);

    /// <summary>
    /// Computes a deterministic "preferred first = grouping, not filtering" ordering
    /// over discovered candidates. Preferred languages are promoted; everything else
    /// is alphabetical. Callers supply which tags count as preferred, in priority order.
    /// </summary>
    public static class PreferredLanguageOrder {
        public static List<RankedLanguage<T>> Rank<T>(
            IEnumerable<T> items,
            Func<T, string> cultureTag,
            Func<T, string> englishName,
            IReadOnlyList<string> preferredCultureTags) {
            ArgumentNullException.ThrowIfNull(items);
            ArgumentNullException.ThrowIfNull(cultureTag);
            ArgumentNullException.ThrowIfNull(englishName);

            var remaining = items.ToList();
            var result = new List<RankedLanguage<T>>(remaining.Count);

            // Each preferred tag adds one block in list order; a null list yields only the
            // alphabetical rest group.
            foreach (var preferredTag in preferredCultureTags ?? []) {
                var exact = remaining
                    .Where(x => string.Equals(cultureTag(x), preferredTag, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(englishName, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Neutral matching is a fallback only: with "fr" preferred and no "fr" item,
                // "fr-CA" and "fr-FR" are both promoted, but an exact "fr" item suppresses them.
                var promotedBlock = exact.Count > 0
                    ? exact
                    : remaining
                        .Where(x => NeutralMatches(cultureTag(x), preferredTag))
                        .OrderBy(englishName, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                foreach (var item in promotedBlock) {
                    result.Add(new RankedLanguage<T>(item, LanguageGroup.Promoted));
                    // Removing promoted items keeps a later preferred tag from promoting the same
                    // item twice.
                    remaining.Remove(item);
                }
            }

            // Items matching no preferred tag keep their place in the output, sorted by English
            // name.
            foreach (var item in remaining.OrderBy(englishName, StringComparer.OrdinalIgnoreCase)) {
                result.Add(new RankedLanguage<T>(item, LanguageGroup.Rest));
            }

            return result;
        }

        private static bool NeutralMatches(string itemTag, string preferredTag) {
            var itemNeutral = TwoLetter(itemTag);
            var preferredNeutral = TwoLetter(preferredTag);
            // A null item language never matches, even when the preferred language is also null.
            return itemNeutral != null
                && string.Equals(itemNeutral, preferredNeutral, StringComparison.OrdinalIgnoreCase);
        }

        private static string TwoLetter(string tag) {
            if (tag == null) {
                return null;
            }
            try {
                return new CultureInfo(tag).TwoLetterISOLanguageName;
            } catch (CultureNotFoundException) {
                // Unknown culture: fall back to the part before the first dash,
                // so a preferred base tag still qualifies a region-specific tag.
                var dash = tag.IndexOf('-');
                // "xx-YY" yields "xx"; a tag without a dash, or starting with one, is returned
                // whole.
                return dash > 0 ? tag.Substring(0, dash) : tag;
            }
        }
    }
}
