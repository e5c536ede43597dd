/*
 * Loads a monthly funding-plan workbook with NPOI and returns, for each month column found, the
 * amounts on three category subtotal rows. Read picks the first sheet whose opening cells include
 * 预算项目 and an "N月申请数" header. It finds month columns anywhere in that sheet and category rows
 * within the first five columns, then reads each row-column intersection with ReadAmount. Year,
 * suggested month and unit name come from regexes over the formatted cell text. All header and
 * label matching goes through Normalize, so whitespace inside a cell does not block a match.
 */
using System.Text.RegularExpressions;
using NPOI.SS.UserModel;
using PrintApp.Models;

namespace PrintApp.Services;

public static class FundingPlanExcelReader
{
    private const string PersonnelCategory = "工资福利支出";
    private const string PublicCategory = "商品和服务支出";
    private const string FamilyCategory = "对个人和家庭的补助";

    public static FundingPlanWorkbook Read(string filePath)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException("找不到用款计划明细 Excel 文件。", filePath);

        // FileShare.ReadWrite lets the file be read while another process still has it open for
        // writing.
        using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var workbook = WorkbookFactory.Create(stream);
        if (workbook.NumberOfSheets == 0)
            throw new InvalidDataException("Excel 文件中没有工作表。");

        // Formatted text follows the current culture's formats. Amounts do not come from this
        // text; ReadAmount reads them from the cells.
        var formatter = new DataFormatter(System.Globalization.CultureInfo.CurrentCulture);
        var evaluator = workbook.GetCreationHelper().CreateFormulaEvaluator();
        var sheet = FindFundingPlanSheet(workbook, formatter, evaluator)
            ?? throw new InvalidDataException("没有找到包含“预算项目”和月份申请数的工作表。");

        var monthColumns = FindMonthColumns(sheet, formatter, evaluator);
        if (monthColumns.Count == 0)
            throw new InvalidDataException("没有找到“1月申请数”至“12月申请数”列。");

        var categoryRows = FindCategoryRows(sheet, formatter, evaluator);
        var missingCategories = new[] { PersonnelCategory, PublicCategory, FamilyCategory }
            .Where(category => !categoryRows.ContainsKey(category))
            .ToArray();
        if (missingCategories.Length != 0)
            throw new InvalidDataException("缺少分类小计行：" + string.Join("、", missingCategories));

        // One entry per month column found: a sheet with only 1月 to 3月 headers yields three
        // months. Every category row exists here because of the check above.
        var months = monthColumns.ToDictionary(
            pair => pair.Key,
            pair => new FundingPlanMonthAmounts(
                pair.Key,
                ReadAmount(sheet, categoryRows[PersonnelCategory], pair.Value, evaluator),
                ReadAmount(sheet, categoryRows[PublicCategory], pair.Value, evaluator),
                ReadAmount(sheet, categoryRows[FamilyCategory], pair.Value, evaluator)));

        var formattedCells = EnumerateFormattedCells(sheet, formatter, evaluator).ToArray();
        // Only the first 20 non-blank cells, joined by spaces, are searched for the year and the
        // month.
        var headerText = string.Join(" ", formattedCells.Take(20));
        var year = ReadYear(headerText);
        var suggestedMonth = ReadSuggestedMonth(headerText, Path.GetFileNameWithoutExtension(filePath));
        // A suggested month with no column falls back to the lowest month present. For example, a
        // title with 5月份 but only months 1 to 3 gives 1.
        if (!months.ContainsKey(suggestedMonth))
            suggestedMonth = monthColumns.Keys.OrderBy(value => value).First();

        return new FundingPlanWorkbook
        {
            SourcePath = Path.GetFullPath(filePath),
            UnitName = ReadUnitName(formattedCells),
            Year = year,
            SuggestedMonth = suggestedMonth,
            Months = months
        };
    }

    private static ISheet? FindFundingPlanSheet(
        IWorkbook workbook,
        DataFormatter formatter,
        IFormulaEvaluator evaluator)
    {
        // Sheets are checked in workbook order, and only the first 100 non-blank cells of each, so
        // headers placed further down are not seen.
        for (var index = 0; index < workbook.NumberOfSheets; index++)
        {
            var sheet = workbook.GetSheetAt(index);
            var cells = EnumerateFormattedCells(sheet, formatter, evaluator).Take(100).ToArray();
            var hasBudgetItem = cells.Any(value => Normalize(value) == "预算项目");
            var hasMonthHeader = cells.Any(value =>
                Regex.IsMatch(Normalize(value), @"^(?:[1-9]|1[0-2])月申请数$"));
            if (hasBudgetItem && hasMonthHeader)
                return sheet;
        }
        return null;
    }

    private static Dictionary<int, int> FindMonthColumns(
        ISheet sheet,
        DataFormatter formatter,
        IFormulaEvaluator evaluator)
    {
        var result = new Dictionary<int, int>();
        for (var rowIndex = sheet.FirstRowNum; rowIndex <= sheet.LastRowNum; rowIndex++)
        {
            var row = sheet.GetRow(rowIndex);
            if (row == null)
                continue;
            // LastCellNum is exclusive. A negative index is skipped before GetCell is called.
            for (short columnIndex = row.FirstCellNum; columnIndex < row.LastCellNum; columnIndex++)
            {
                if (columnIndex < 0)
                    continue;
                var text = Normalize(FormatCell(row.GetCell(columnIndex), formatter, evaluator));
                var match = Regex.Match(text, @"^(?<month>[1-9]|1[0-2])月申请数$");
                // The whole sheet is scanned, and a month header found again further down
                // overwrites the earlier column for that month.
                if (match.Success)
                    result[int.Parse(match.Groups["month"].Value,
                        System.Globalization.CultureInfo.InvariantCulture)] = columnIndex;
            }
        }
        return result;
    }

    private static Dictionary<string, int> FindCategoryRows(
        ISheet sheet,
        DataFormatter formatter,
        IFormulaEvaluator evaluator)
    {
        var categories = new HashSet<string>(StringComparer.Ordinal)
        {
            PersonnelCategory, PublicCategory, FamilyCategory
        };
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var rowIndex = sheet.FirstRowNum; rowIndex <= sheet.LastRowNum; rowIndex++)
        {
            var row = sheet.GetRow(rowIndex);
            if (row == null)
                continue;
            // Only columns 0 to 4 are checked for the category labels, and the top-most row
            // holding each label is kept.
            var lastColumn = Math.Min(Math.Max((int)row.LastCellNum, 0), 5);
            for (var columnIndex = 0; columnIndex < lastColumn; columnIndex++)
            {
                var text = Normalize(FormatCell(row.GetCell(columnIndex), formatter, evaluator));
                if (categories.Contains(text) && !result.ContainsKey(text))
                    result[text] = rowIndex;
            }
        }
        return result;
    }

    private static decimal ReadAmount(
        ISheet sheet,
        int rowIndex,
        int columnIndex,
        IFormulaEvaluator evaluator)
    {
        // RETURN_BLANK_AS_NULL makes a blank cell come back as null, so blank and absent cells
        // both read as 0.
        var cell = sheet.GetRow(rowIndex)?.GetCell(columnIndex, MissingCellPolicy.RETURN_BLANK_AS_NULL);
        if (cell == null)
            return 0m;

        try
        {
            if (cell.CellType == CellType.Numeric)
                return Convert.ToDecimal(cell.NumericCellValue,
                    System.Globalization.CultureInfo.InvariantCulture);

            // The formula is evaluated live first. The cached result is used only when evaluation
            // gives no number.
            if (cell.CellType == CellType.Formula)
            {
                var evaluated = evaluator.Evaluate(cell);
                if (evaluated != null && evaluated.CellType == CellType.Numeric)
                    return Convert.ToDecimal(evaluated.NumberValue,
                        System.Globalization.CultureInfo.InvariantCulture);
                if (cell.CachedFormulaResultType == CellType.Numeric)
                    return Convert.ToDecimal(cell.NumericCellValue,
                        System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        catch (NotImplementedException)
        {
            // Some workbooks include custom formulas unsupported by NPOI. Cached
            // calculated values still carry the amount written by the plan.
            if (cell.CellType == CellType.Formula &&
                cell.CachedFormulaResultType == CellType.Numeric)
                return Convert.ToDecimal(cell.NumericCellValue,
                    System.Globalization.CultureInfo.InvariantCulture);
        }

        // A formula with no numeric result (empty text, an error) counts as 0: its source text
        // is no amount.
        if (cell.CellType == CellType.Formula)
            return 0m;

        // Text cells are parsed by BusinessValueParser. Unparseable text throws with 1-based
        // positions: rowIndex 9 and columnIndex 3 are reported as 第 10 行、第 4 列.
        var text = cell.ToString()?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(text))
            return 0m;
        if (BusinessValueParser.TryParseAmount(text, out var amount))
            return amount;
        throw new InvalidDataException(
            $"单元格第 {rowIndex + 1} 行、第 {columnIndex + 1} 列不是有效金额：{text}");
    }

    /// <summary>
    /// Yields lazily, row by row and left to right, skipping blank cells, so callers that Take a
    /// prefix stop reading once they have enough.
    /// </summary>
    private static IEnumerable<string> EnumerateFormattedCells(
        ISheet sheet,
        DataFormatter formatter,
        IFormulaEvaluator evaluator)
    {
        for (var rowIndex = sheet.FirstRowNum; rowIndex <= sheet.LastRowNum; rowIndex++)
        {
            var row = sheet.GetRow(rowIndex);
            if (row == null)
                continue;
            for (var columnIndex = Math.Max(0, row.FirstCellNum);
                columnIndex < row.LastCellNum;
                columnIndex++)
            {
                var text = FormatCell(row.GetCell(columnIndex), formatter, evaluator);
                if (!string.IsNullOrWhiteSpace(text))
                    yield return text.Trim();
            }
        }
    }

    private static string FormatCell(ICell? cell, DataFormatter formatter, IFormulaEvaluator evaluator)
    {
        if (cell == null)
            return "";
        // When the evaluator throws NotImplementedException for an unsupported function, the cell
        // is formatted again without the evaluator.
        try
        {
            return formatter.FormatCellValue(cell, evaluator)?.Trim() ?? "";
        }
        catch (NotImplementedException)
        {
            return formatter.FormatCellValue(cell)?.Trim() ?? "";
        }
    }

    private static string ReadUnitName(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            // Takes the text after 预算单位 or 预算单位盖章 and a half- or full-width colon, up to two or
            // more spaces, a further 单位: label, or the end. "预算单位：第一中学  单位：元" gives 第一中学. The
            // first matching cell wins, and no match gives an empty name.
            var match = Regex.Match(
                value,
                @"预算单位(?:盖章)?\s*[:：]\s*(?<name>.+?)(?:\s{2,}|单位\s*[:：]|$)");
            if (match.Success)
                return match.Groups["name"].Value.Trim();
        }
        return "";
    }

    private static int? ReadYear(string value)
    {
        // Takes the first four-digit number beginning with 20 that is followed by 年, and returns
        // null when the header has none.
        var match = Regex.Match(value, @"(?<year>20\d{2})\s*年");
        if (!match.Success)
            return null;
        return int.Parse(match.Groups["year"].Value,
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tries "N月份" in the header text, then "第N次" in the file name, then today's month. Read still
    /// replaces the result when that month has no column.
    /// </summary>
    private static int ReadSuggestedMonth(string titleText, string fileName)
    {
        var match = Regex.Match(titleText, @"(?<month>1[0-2]|[1-9])\s*月份");
        if (match.Success)
            return int.Parse(match.Groups["month"].Value,
                System.Globalization.CultureInfo.InvariantCulture);

        match = Regex.Match(fileName, @"第\s*(?<month>1[0-2]|[1-9])\s*次");
        if (match.Success)
            return int.Parse(match.Groups["month"].Value,
                System.Globalization.CultureInfo.InvariantCulture);

        return DateTime.Today.Month;
    }

    /// <summary>
    /// Strips all whitespace, including the full-width space, so "1 月申请数" matches the same as
    /// "1月申请数".
    /// </summary>
    private static string Normalize(string? value) =>
        Regex.Replace(value ?? "", @"[\s　]+", "").Trim();
}
