/*
 * Writes a sequence of objects to a one-sheet Excel workbook, with one row per item and one column
 * per public property found by reflection, then saves it to the given path or a temporary .xlsx
 * path and returns that path.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZalnoRia.Excel;

public class Exporter
{
    public static string Export2Excel<T>(IEnumerable<T> list, string sheetTitle, string? saveToFileName = null, string[]? header = null)
    {
        // Use ClosedXML library
        using var worksheets = new ClosedXML.Excel.XLWorkbook();
        var sheet = worksheets.Worksheets.Add(sheetTitle);
        // Rows are 1-based, so when a header is given the data begins at row 2.
        var startRow = 1;
        if (header != null)
        {
            for (int i = 0; i < header.Length; i++)
            {
                sheet.Cell(startRow, i + 1).Value = header[i];
            }
            startRow++;
        }

        var props = typeof(T).GetProperties();
        foreach (var item in list)
        {
            for (int i = 0; i < props.Length; i++)
            {
                var value = props[i].GetValue(item);
                // Each value is stored as its ToString text, and a null value becomes an empty
                // cell.
                sheet.Cell(startRow, i + 1).SetValue(value?.ToString() ?? string.Empty);
            }
            startRow++;
        }

        sheet.Columns().AdjustToContents();
        var filepath = string.IsNullOrEmpty(saveToFileName) ? GetNewFile().FullName : saveToFileName!;
        worksheets.SaveAs(filepath);
        return filepath;
    }

    static FileInfo GetNewFile()
    {
        // GetTempFileName returns a full path, so Path.Combine yields it unchanged and only its
        // .tmp text becomes .xlsx.
        var path = Path.Combine(Path.GetTempPath(), Path.GetTempFileName().Replace(".tmp", ".xlsx"));
        var f = new FileInfo(path);
        if (f.Exists)
        {
            f.Delete();
        }
        return f;
    }
}
