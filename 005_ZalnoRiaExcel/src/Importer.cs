using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalnoRia.Excel
{
    public class Importer
    {
        public static List<string> ImportAsCommaLines(string filePath, string? sheetName = null)
        {
            List<string> lines = new List<string>();

            using XLWorkbook workbook = new XLWorkbook(filePath);
            if (string.IsNullOrEmpty(sheetName))
            {
                // First throws if the workbook holds no worksheets.
                sheetName = workbook.Worksheets.First().Name;
            }
            IXLWorksheet worksheet = workbook.Worksheet(sheetName);

            foreach (IXLRow row in worksheet.RowsUsed(XLCellsUsedOptions.AllContents))
            {
                // Blank cells inside a row are skipped, so later values shift left and columns
                // need not line up across rows.
                IEnumerable<string> cells = row.CellsUsed().Select(cell =>
                {
                    string value = cell.GetValue<string>() ?? string.Empty;
                    // Inner quotes are doubled, so He said "hi" becomes "He said ""hi""".
                    return $"\"{value.Replace("\"", "\"\"")}\"";
                });
                lines.Add(string.Join(",", cells));
            }

            return lines;
        }
    }
}
