/*
 * Reads one worksheet of an Excel workbook with ClosedXML and turns each used row into a CSV-style
 * line of quoted, comma-separated cell values.
 */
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
            // A null or empty name falls back to the workbook's first worksheet.
            if (string.IsNullOrEmpty(sheetName))
            {
                sheetName = workbook.Worksheets.First().Name;
            }
            IXLWorksheet worksheet = workbook.Worksheet(sheetName);
            int lastColumn = worksheet.LastColumnUsed()?.ColumnNumber() ?? 0;

            // Rows without content are skipped, so the result can have fewer lines than the sheet
            // spans.
            foreach (IXLRow row in worksheet.RowsUsed(XLCellsUsedOptions.AllContents))
            {
                // Cells are read by position up to the sheet's last column, blank ones included,
                // so the columns line up across rows.
                IEnumerable<string> cells = row.Cells(1, lastColumn).Select(cell =>
                {
                    string value = cell.GetValue<string>() ?? string.Empty;
                    // Every value is quoted and inner quotes are doubled, so a"b becomes "a""b".
                    return $"\"{value.Replace("\"", "\"\"")}\"";
                });
                lines.Add(string.Join(",", cells));
            }

            return lines;
        }
    }
}
