using ZalnoRia.Core.WPF.Localization;
using ZalnoRia.Excel;
using ZalnoRia.InstalledApps.Models;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace FENDANIA.App.UI.ViewModels;

/// <summary>Valid rows parsed from an app list file.</summary>
public sealed class BrowseImportFile
{
    private BrowseImportFile(IReadOnlyList<LocalApp> apps)
    {
        Apps = apps;
        // Blank names and names over 255 characters are dropped, and case-only duplicates keep the
        // first spelling, so LookupNames can be shorter than Apps.
        LookupNames = apps.Select(app => app.AppName)
            .Where(name => !string.IsNullOrWhiteSpace(name) && name.Length <= 255)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Cast<string>()
            .ToList();
    }

    /// <summary>Parsed rows in source order, including rows already installed.</summary>
    public IReadOnlyList<LocalApp> Apps { get; }

    /// <summary>Distinct valid app names accepted by the lookup endpoint, in first-seen order.</summary>
    public IReadOnlyList<string> LookupNames { get; }

    /// <summary>Indicates that retaining the current selection would exceed the lookup endpoint limit.</summary>
    public bool ExceedsLookupLimit => LookupNames.Count > 1000;

    /// <summary>Reads either a CSV file or the Apps worksheet of an Excel workbook.</summary>
    public static BrowseImportFile Read(string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        // The suffix test has no dot, so any name ending in "csv" is read as text; every other
        // file goes through the workbook importer and its Apps sheet.
        IReadOnlyList<string> lines = fileName.EndsWith("csv", StringComparison.OrdinalIgnoreCase)
            ? File.ReadLines(fileName).ToList()
            : Importer.ImportAsCommaLines(fileName, "Apps");

        return Parse(lines);
    }

    /// <summary>Parses exported app-list lines, failing on the first line that cannot be parsed.</summary>
    public static BrowseImportFile Parse(IReadOnlyList<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        // Capacity equals the line count because every line either becomes one app or aborts the
        // whole parse.
        var apps = new List<LocalApp>(lines.Count);
        for (int index = 0; index < lines.Count; index++)
        {
            try
            {
                apps.Add(new LocalApp(lines[index]));
            }
            catch (ArgumentOutOfRangeException)
            {
                // Line numbers are reported one-based; only ArgumentOutOfRangeException from the
                // row constructor is translated, other exceptions pass through.
                throw new BrowseImportFileException { LineNumber = index + 1 };
            }
        }

        return new BrowseImportFile(apps);
    }
}

/// <summary>Indicates that an import row could not be parsed.</summary>
public sealed class BrowseImportFileException : FormatException
{
    public int LineNumber { get; init; }
}
