/*
 * These tests write app lists to temporary spreadsheet or CSV files and read them back. One path
 * goes through Exporter and Importer, which must turn records into quoted comma lines. The other
 * goes through the list export extensions and BrowseImportFile, which must bring back the same app
 * fields. Every file is deleted in a finally block.
 */
using FENDANIA.App.Models;
using FENDANIA.App.UI.ViewModels;
using ZalnoRia.Excel;
using ZalnoRia.InstalledApps.Models;

namespace QuickInstaller.Tests.Excel;

[TestClass]
public class ExcelRoundTripTests
{
    /// <summary>
    /// The property order matches the header array passed to the export, giving columns Name,
    /// Version, Size.
    /// </summary>
    public record AppRow(string Name, string Version, int Size);

    [TestMethod]
    public void ExportedList_ImportsBackAsQuotedCommaLines()
    {
        // A random name under the temp path keeps concurrent runs from sharing a file.
        var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
        try
        {
            // The expected lines show how values round-trip. Every cell is quoted, embedded quotes
            // are doubled ("x64" becomes ""x64""), and the number 1500 comes back as the text
            // "1500".
            Exporter.Export2Excel(
                [new AppRow("7-Zip \"x64\"", "24.08", 1500), new AppRow("Notepad++", "8.6", 4200)],
                "Apps", file, ["Name", "Version", "Size"]);

            Importer.ImportAsCommaLines(file).ShouldBe([
                "\"Name\",\"Version\",\"Size\"",
                "\"7-Zip \"\"x64\"\"\",\"24.08\",\"1500\"",
                "\"Notepad++\",\"8.6\",\"4200\"",
            ]);
        }
        finally
        {
            File.Delete(file);
        }

        // Without a file name the workbook goes to a new temporary file, which is returned.
        file = Exporter.Export2Excel([new AppRow("Tool", "1.0", 1)], "Apps");
        try
        {
            Importer.ImportAsCommaLines(file).ShouldBe(["\"Tool\",\"1.0\",\"1\""]);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [TestMethod]
    public void The_programs_own_csv_and_excel_exports_import_back_into_the_browse_page()
    {
        ILocalApp[] apps =
        [
            new InstalledAppModel { AppName = "Example Editor", DisplayVersion = "2.0", Publisher = "Example", Platform = ZalnoRia.InstalledApps.PlatformType.x64 },
            new InstalledAppModel { AppName = "Tool", Platform = ZalnoRia.InstalledApps.PlatformType.x86 },
        ];
        // The same two apps go through both formats. The extension is passed as the assertion's
        // message, so a failure names the format.
        foreach (var extension in new[] { ".csv", ".xlsx" })
        {
            var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);
            try
            {
                if (extension == ".csv") apps.ExportListToCsv(file, append: false);
                else apps.ExportListToExcel(file);

                // Missing versions and publishers are compared as empty strings, so a format that
                // returns "" for an absent value still matches the null it started from.
                BrowseImportFile.Read(file).Apps.Select(app => (app.AppName, app.DisplayVersion ?? "", app.Publisher ?? "", app.Platform))
                    .ShouldBe(apps.Select(app => (app.AppName, app.DisplayVersion ?? "", app.Publisher ?? "", app.Platform)), extension);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
