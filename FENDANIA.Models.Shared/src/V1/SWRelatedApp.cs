/*
 * Parses a pipe-separated list of related apps, where each entry is a name optionally followed by
 * a semicolon and a publisher. For example, "Foo;Acme|Bar" gives (Foo, Acme) and (Bar, null).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENDANIA.Models.Shared.V1;

public static class SwRelatedAppMapper
{
    public static List<SWRelatedApp> ToRelatedApps(this string relatedAppString)
    {
        if (string.IsNullOrWhiteSpace(relatedAppString))
        {
            return new();
        }

        var strParts = relatedAppString.Split('|').ToList();
        var relatedApps = new List<SWRelatedApp>(strParts.Count);

        foreach (var taregetApp in strParts)
        {
            // Empty pieces are dropped before indexing, so ";Acme" makes Acme the app name. Empty
            // entries such as those in "||" are skipped, and any parts after the second are
            // ignored.
            var relatedAppParts = taregetApp.Split(';', StringSplitOptions.RemoveEmptyEntries);
            if (relatedAppParts.Length == 0)
            {
                continue;
            }
            var publisher = relatedAppParts.Skip(1).FirstOrDefault();

            relatedApps.Add(new SWRelatedApp(relatedAppParts[0], publisher));
        }

        return relatedApps;
    }
}

public record SWRelatedApp(string AppName, string? Publisher);
