/*
 * Writes a sequence of app records to a CSV or Excel file. Each CSV line comes from GetCsvLine,
 * which accepts ILocalApp or SWInstaller items and puts ten fields in one fixed order; the Excel
 * export projects ILocalApp items onto the same ten fields and passes them to Exporter.
 */
using ZalnoRia.Excel;
using ZalnoRia.InstalledApps;
using ZalnoRia.InstalledApps.Models;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;

namespace FENDANIA.App.Models;

/// <summary>
/// Provides export capabilities for a collection of applications.
/// </summary>
public static class ExportAppListExtensions
{
    /// <summary>
    /// Exports the provided collection to a CSV file.
    /// </summary>
    public static void ExportListToCsv(this IEnumerable<object> list, string csvFile, bool append)
    {
        // Every line is built in memory before any write, so an unsupported item throws before the
        // file is created or changed.
        var csvLines = new List<string>();

        foreach (var itemObject in list)
        {
            csvLines.Add(GetCsvLine(itemObject));
        }

        // Either way no header row is written; with append false an empty list leaves an empty
        // file, overwriting any previous content.
        if (append)
        {
            File.AppendAllLines(csvFile, csvLines);
        }
        else
        {
            File.WriteAllLines(csvFile, csvLines);
        }
    }

    /// <summary>
    /// Exports the provided collection to an Excel file.
    /// </summary>
    public static void ExportListToExcel(this IEnumerable<ILocalApp> list, string excelFile)
    {
        var objectToExport = list.Select(
                    app => new
                    {
                        app.AppName,
                        app.DisplayVersion,
                        app.Publisher,
                        app.Language,
                        app.Platform,
                        app.IsMsi,
                        app.IsCurrentUser,
                        app.IsPortable,
                        app.IsMsix,
                        app.PackageFamilyName
                    });

        Exporter.Export2Excel(objectToExport, "Apps", excelFile);
    }

    /// <summary>
    /// Formats an object as a CSV line based on its runtime type.
    /// </summary>
    private static string GetCsvLine(object appObject)
    {
        string result;

        if (appObject is ILocalApp app)
        {
            // Text fields are wrapped in quotes, while language, platform and the flags are
            // written bare.
            result = $"\"{app.AppName}\",\"{app.DisplayVersion}\",\"{app.Publisher}\",{app.Language},{app.Platform}," +
                $"{app.IsMsi},{app.IsCurrentUser},{app.IsPortable},{app.IsMsix},\"{app.PackageFamilyName}\"";
        }
        else if (appObject is SWInstaller swInstaller)
        {
            // An installer fills the same ten columns: LCID stands in for language, and the
            // current-user column comes from InstallScope.IsUserScope().
            result = $"\"{swInstaller.AppName}\",\"{swInstaller.AppDisplayVersion}\",\"{swInstaller.Publisher}\",{swInstaller.LCID},{swInstaller.Platforms}," +
                $"{swInstaller.IsMsi},{swInstaller.InstallScope.IsUserScope()},{swInstaller.IsPortable},{swInstaller.IsMsix},\"{swInstaller.PackageFamilyName}\"";
        }
        else
        {
            // Any other runtime type, including null, ends the whole export with this exception.
            throw new NotSupportedException("GetCsvLine: appObject type not supported.");
        }

        return result;
    }
}
