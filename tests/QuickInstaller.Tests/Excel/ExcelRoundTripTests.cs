using ZalnoRia.Excel;

namespace QuickInstaller.Tests.Excel;

[TestClass]
public class ExcelRoundTripTests
{
    public record AppRow(string Name, string Version, int Size);

    [TestMethod]
    public void ExportedList_ImportsBackAsQuotedCommaLines()
    {
        var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
        try
        {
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
    }
}
