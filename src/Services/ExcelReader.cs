/*
 * Reads Excel worksheets with EPPlus into DataTables of strings. The first row of a sheet's used
 * range becomes the column headers, and the rows below it become data. ReadExcelFile reads the
 * first worksheet, ReadExcelSheet reads one by name, and GetSheetNames lists the names in workbook
 * order. Each call opens and disposes its own package.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using OfficeOpenXml;

namespace PrintApp.Services
{
    public static class ExcelReader
    {
        /// <summary>
        /// Throws FileNotFoundException for a missing file. Returns an empty table when the
        /// worksheet is null or has no used range.
        /// </summary>
        public static DataTable ReadExcelFile(string filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("找不到 Excel 文件", filePath);

            DataTable dt = new DataTable();

            using (ExcelPackage package = new ExcelPackage(new FileInfo(filePath)))
            {
                ExcelWorksheet? worksheet = package.Workbook.Worksheets[0];
                if (worksheet == null || worksheet.Dimension == null)
                    return dt;

                // Dimension is the sheet's used range, so the table starts at the first used row
                // and column, not necessarily at A1.
                int startRow = worksheet.Dimension.Start.Row;
                int endRow = worksheet.Dimension.End.Row;
                int startCol = worksheet.Dimension.Start.Column;
                int endCol = worksheet.Dimension.End.Column;

                for (int col = startCol; col <= endCol; col++)
                {
                    // Cells are read through Text, the formatted display text, so every value is a
                    // string as shown in Excel. A blank header becomes Column plus the absolute
                    // column number, for example "Column3" for column C.
                    string header = worksheet.Cells[startRow, col].Text?.Trim();
                    if (string.IsNullOrEmpty(header))
                        header = $"Column{col}";

                    string uniqueHeader = header;
                    int suffix = 1;
                    // Duplicate headers get counting suffixes, so three "Name" headers become
                    // Name, Name_1 and Name_2.
                    while (dt.Columns.Contains(uniqueHeader))
                        uniqueHeader = $"{header}_{suffix++}";

                    dt.Columns.Add(uniqueHeader);
                }

                for (int row = startRow + 1; row <= endRow; row++)
                {
                    DataRow dataRow = dt.NewRow();
                    bool hasData = false;

                    for (int col = startCol; col <= endCol; col++)
                    {
                        string cellText = worksheet.Cells[row, col].Text ?? "";
                        // Subtracting startCol maps the worksheet column to the DataTable column
                        // position.
                        dataRow[col - startCol] = cellText;
                        if (!string.IsNullOrWhiteSpace(cellText))
                            hasData = true;
                    }

                    // Rows whose cells are all blank or whitespace are dropped, so table row
                    // indices stop matching sheet rows after such a gap.
                    if (hasData)
                        dt.Rows.Add(dataRow);
                }

                return dt;
            }
        }

        public static List<string> GetSheetNames(string filePath)
        {
            List<string> names = new List<string>();
            using (ExcelPackage package = new ExcelPackage(new FileInfo(filePath)))
            {
                foreach (ExcelWorksheet ws in package.Workbook.Worksheets)
                    names.Add(ws.Name);
                return names;
            }
        }

        /// <summary>
        /// Reads the named sheet with the same rules as ReadExcelFile, but does not check that the
        /// file exists first. When the indexer returns null for the name, an empty table is
        /// returned.
        /// </summary>
        public static DataTable ReadExcelSheet(string filePath, string sheetName)
        {
            DataTable dt = new DataTable();
            using (ExcelPackage package = new ExcelPackage(new FileInfo(filePath)))
            {
                ExcelWorksheet? worksheet = package.Workbook.Worksheets[sheetName];
                if (worksheet == null || worksheet.Dimension == null)
                    return dt;

                int startRow = worksheet.Dimension.Start.Row;
                int endRow = worksheet.Dimension.End.Row;
                int startCol = worksheet.Dimension.Start.Column;
                int endCol = worksheet.Dimension.End.Column;

                for (int col = startCol; col <= endCol; col++)
                {
                    string header = worksheet.Cells[startRow, col].Text?.Trim();
                    if (string.IsNullOrEmpty(header))
                        header = $"Column{col}";

                    string uniqueHeader = header;
                    int suffix = 1;
                    while (dt.Columns.Contains(uniqueHeader))
                        uniqueHeader = $"{header}_{suffix++}";

                    dt.Columns.Add(uniqueHeader);
                }

                for (int row = startRow + 1; row <= endRow; row++)
                {
                    DataRow dataRow = dt.NewRow();
                    bool hasData = false;

                    for (int col = startCol; col <= endCol; col++)
                    {
                        string cellText = worksheet.Cells[row, col].Text ?? "";
                        dataRow[col - startCol] = cellText;
                        if (!string.IsNullOrWhiteSpace(cellText))
                            hasData = true;
                    }

                    if (hasData)
                        dt.Rows.Add(dataRow);
                }

                return dt;
            }
        }
    }
}
