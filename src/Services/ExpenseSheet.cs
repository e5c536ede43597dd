/*
 * Maps one expense row of a DataTable to and from an ExpenseEntryData. EnsureColumns brings any
 * table to the seven Columns in a fixed order. ReadEntry parses the row's 科目 text into per-subject
 * amounts, and ApplyEntry writes the total, the payment columns and a rebuilt 科目 text back. The 科目
 * cell holds one "subject amount" line per subject plus a closing total line, which
 * ParseSubjectSummary skips when reading it back. ReadEntry and ApplyEntry both call EnsureColumns
 * first, so reading or writing any row also reshapes the whole table it belongs to.
 */
using System.Data;
using System.Text.RegularExpressions;
namespace PrintApp.Services;

public static class ExpenseSheet
{
    /// <summary>
    /// With OptionalSubjects these form AllSubjects, the names that ParseSubjectSummary recognises
    /// by prefix and that ReadEntry always lists, defaults first.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultSubjects =
    [
        "办公费", "印刷费", "水费", "电费", "邮电费", "物业管理费", "差旅费",
        "维修（护）费", "租赁费", "培训费", "劳务费", "工会经费", "其他商品和服务支出",
        "办公设备购置", "班主任费", "绩效工资", "退休教师公用经费", "退休一次性补贴"
    ];

    public static readonly IReadOnlyList<string> OptionalSubjects =
    [
        "手续费", "取暖费", "因公出国（境）费用", "会议费", "公务接待费", "被装购置费",
        "专用燃料费", "委托业务费", "福利费", "公务用车运行维护费", "其他交通费用",
        "税金及附加费用", "专用材料费"
    ];

    /// <summary>
    /// BuildSubjectSummary writes this as the last line. ParseSubjectSummary skips lines that start
    /// with it or with 合计, so the total never comes back as a subject.
    /// </summary>
    private const string TotalLinePrefix = "汇总";

    public static IEnumerable<string> AllSubjects => DefaultSubjects.Concat(OptionalSubjects);

    public static readonly IReadOnlyList<string> Columns =
    [
        "项目", "报账单位", "报销金额", "未付款金额", "实际付款金额", "支付令", "科目"
    ];

    public static DataTable CreateTable(string tableName)
    {
        var table = new DataTable(tableName);
        EnsureColumns(table);
        return table;
    }

    /// <summary>
    /// Adds every name in Columns that is still missing after the SheetColumns calls, drops the
    /// listed obsolete columns, then sets ordinals so that Columns[i] sits at position i. The
    /// SetOrdinal loop depends on the add loop, because every name it looks up must exist by then.
    /// </summary>
    public static void EnsureColumns(DataTable table)
    {
        SheetColumns.RenameIfExists(table, "Column1", "项目");
        SheetColumns.RenameIfExists(table, "Column2", "报账单位");
        SheetColumns.RenameIfExists(table, "Column3", "报销金额");
        SheetColumns.RenameIfExists(table, "Column4", "未付款金额");
        SheetColumns.RenameIfExists(table, "Column5", "实际付款金额");
        SheetColumns.RenameIfExists(table, "Column6", "支付令");
        SheetColumns.RenameIfExists(table, "Column9", "科目");
        SheetColumns.RemoveAlias(table, "未报销金额", "未付款金额");
        SheetColumns.RemoveAlias(table, "挂账金额", "未付款金额");
        foreach (var column in Columns)
        {
            if (!table.Columns.Contains(column))
                table.Columns.Add(column);
        }

        foreach (var removedColumn in new[] { "同城转账", "支付方式", "Column7", "Column8" })
        {
            if (table.Columns.Contains(removedColumn))
                table.Columns.Remove(removedColumn);
        }

        for (var index = 0; index < Columns.Count; index++)
            table.Columns[Columns[index]].SetOrdinal(index);

        // Cleans each row: a blank 支付令 is filled from 实际付款金额, and an unpaid amount that parses as
        // 0 becomes empty, which is the same form ApplyEntry writes when there is no unpaid
        // amount.
        foreach (DataRow row in table.Rows)
        {
            if (string.IsNullOrWhiteSpace(row["支付令"]?.ToString()))
                row["支付令"] = row["实际付款金额"]?.ToString() ?? "";
            if (TryParseAmount(row["未付款金额"]?.ToString(), out var unpaid) && unpaid == 0)
                row["未付款金额"] = "";
        }
    }

    public static ExpenseEntryData ReadEntry(DataRow row, string fallbackUnitName)
    {
        EnsureColumns(row.Table);
        var data = new ExpenseEntryData
        {
            UnitName = SheetColumns.FirstNonEmpty(
                SheetColumns.Text(row, "报账单位"), fallbackUnitName)
        };
        if (TryParseAmount(SheetColumns.Text(row, "未付款金额"), out var unpaid))
            data.UnpaidAmount = unpaid;

        var amountMap = ParseSubjectSummary(SheetColumns.Text(row, "科目"));
        // Known subjects come first, in AllSubjects order, each with its parsed amount or 0. For
        // example, the text "电费 120" gives 电费=120 and 0 for every other known subject.
        data.Subjects = AllSubjects.Select(subject => new ExpenseSubjectAmount
        {
            Subject = subject,
            Amount = amountMap.TryGetValue(subject, out var amount) ? amount : 0
        }).ToList();
        // Keep subjects saved in older records that are not part of the current defaults.
        foreach (var pair in amountMap)
        {
            // The comparison ignores case, matching the dictionary's comparer, so a key that
            // differs from a known subject only by letter case is not added twice.
            if (!data.Subjects.Any(s => string.Equals(s.Subject, pair.Key, StringComparison.OrdinalIgnoreCase)))
                data.Subjects.Add(new ExpenseSubjectAmount { Subject = pair.Key, Amount = pair.Value });
        }

        return data;
    }

    public static void ApplyEntry(DataRow row, ExpenseEntryData data)
    {
        EnsureColumns(row.Table);
        // Blank subjects and amounts of 0 or less are dropped, so they count toward neither the
        // total nor the 科目 text.
        var entries = data.Subjects
            .Where(s => !string.IsNullOrWhiteSpace(s.Subject) && s.Amount > 0)
            .ToList();
        var total = entries.Sum(s => s.Amount);
        // The unpaid amount is clamped to 0..total. With subjects of 300 and 200 (total 500), an
        // UnpaidAmount of 600 becomes 500 and gives an actual payment of 0, while -10 becomes 0
        // and leaves 未付款金额 empty.
        var unpaid = Math.Min(Math.Max(0, data.UnpaidAmount), total);
        var actualPayment = SheetColumns.FormatAmount(Math.Max(0, total - unpaid));

        SheetColumns.SetIfExists(row, "项目", "报账");
        SheetColumns.SetIfExists(row, "报账单位", data.UnitName);
        SheetColumns.SetIfExists(row, "报销金额", SheetColumns.FormatAmount(total));
        SheetColumns.SetIfExists(row, "未付款金额", unpaid > 0 ? SheetColumns.FormatAmount(unpaid) : "");
        SheetColumns.SetIfExists(row, "实际付款金额", actualPayment);
        SheetColumns.SetIfExists(row, "支付令", actualPayment);
        SheetColumns.SetIfExists(row, "科目", BuildSubjectSummary(entries, total));
    }

    /// <summary>
    /// Returns an empty string when there are no entries, so an empty record gets no total line
    /// either. The total is taken as passed and is not recomputed here.
    /// </summary>
    public static string BuildSubjectSummary(IReadOnlyList<ExpenseSubjectAmount> entries, decimal total)
    {
        if (entries.Count == 0)
            return "";

        var lines = entries
            .Select(entry => $"{entry.Subject} {SheetColumns.FormatAmount(entry.Amount)}")
            .ToList();
        lines.Add($"{TotalLinePrefix} {SheetColumns.FormatAmount(total)}");
        return string.Join(Environment.NewLine, lines);
    }

    private static readonly string[] TotalLinePrefixes = ["汇总", "合计"];
    private static readonly char[] SummaryLineSeparators = ['\n', ';', '；'];
    private static readonly char[] SubjectAmountSeparators = [' ', '\t', ':', '：', ',', '，'];
    private static readonly char[] AmountTrimChars = [' ', '\t', ':', '：', ',', '，', '-', '—'];
    private static readonly Regex MultiSpaceRun = new(@"[ \t]{2,}", RegexOptions.Compiled);
    private static readonly Regex ThousandsComma = new(@"(?<=\d),(?=\d{3}(?!\d))", RegexOptions.Compiled);
    private static readonly Regex TrailingAmount = new(
        @"^(?<subject>.*?\D)(?<amount>[¥￥]?\d[\d,]*(?:\.\d+)?)$",
        RegexOptions.Compiled);

    public static Dictionary<string, decimal> ParseSubjectSummary(string? summary)
    {
        var result = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(summary))
            return result;

        // Longest names are tried first, so when one known name begins with another, the longer
        // name wins.
        var knownSubjects = AllSubjects
            .OrderByDescending(s => s.Length)
            .ToArray();
        // Split on newlines, semicolons, and 2+ consecutive spaces only,
        // so a single space inside a subject name like "维修 护" is not split.
        var normalized = summary.Replace("\r", "\n");
        normalized = MultiSpaceRun.Replace(normalized, "\n");
        var lines = normalized
            .Split(SummaryLineSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0);

        foreach (var line in lines)
        {
            if (TotalLinePrefixes.Any(prefix => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                continue;

            var matched = false;
            foreach (var subject in knownSubjects)
            {
                if (!line.StartsWith(subject, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Separators and dashes around the amount are trimmed, so "电费：120" and "电费 - 120"
                // both give 120.
                var amountText = line[subject.Length..].Trim(AmountTrimChars);
                // A longer name that only begins with a known subject ("办公费用 100") leaves no
                // amount here and falls through to the unknown-subject rules.
                if (!TryParseAmount(amountText, out var amount))
                    continue;
                // A later line for the same subject overwrites the earlier amount, and keys
                // compare without regard to case.
                result[subject] = amount;
                matched = true;
                break;
            }

            if (matched)
                continue;

            // A line with no known subject is split on spaces, colons and commas, and the last
            // piece is taken as the amount; "餐费 120" gives subject "餐费" and amount 120. A comma
            // that groups thousands ("1,200") is dropped first, so it does not split the amount.
            var parts = ThousandsComma.Replace(line, "").Split(SubjectAmountSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && TryParseAmount(parts[^1], out var lastPartAmount))
            {
                // The pieces before the amount are joined with no separator, so "交通 补贴 50" gives
                // the subject "交通补贴".
                var unknownSubject = string.Concat(parts.Take(parts.Length - 1));
                if (!string.IsNullOrWhiteSpace(unknownSubject))
                    result[unknownSubject] = lastPartAmount;
                continue;
            }

            // Handles text with no separator before the amount, such as "餐费120". The lazy subject
            // group ends at the last non-digit before the trailing number, giving 餐费 and 120.
            var match = TrailingAmount.Match(line);
            if (!match.Success)
                continue;

            var trailingSubject = match.Groups["subject"].Value.Trim(AmountTrimChars);
            if (TryParseAmount(match.Groups["amount"].Value, out var unknownAmount)
                && !string.IsNullOrWhiteSpace(trailingSubject))
                result[trailingSubject] = unknownAmount;
        }

        return result;
    }

    /// <summary>
    /// Null or blank text returns false with an amount of 0, without calling BusinessValueParser.
    /// </summary>
    private static bool TryParseAmount(string? text, out decimal amount)
    {
        amount = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        return BusinessValueParser.TryParseAmount(text, out amount);
    }
}
