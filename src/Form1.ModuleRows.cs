/*
 * Builds the data side of the print form: it turns spreadsheet rows into typed dates, named
 * columns and field dictionaries that the preview and print steps read. Voucher-cover tables are
 * detected by their date columns, then repaired by renaming positional columns, merging alias
 * columns and rebuilding typed date columns, after which the year/month/day text parts are
 * rewritten so both forms agree. Sign-off names and party bank details come from the registry
 * store, and they fill only blanks. Row navigation keeps the grid, the input boxes and the preview
 * in step. The status bar shows a total of the amount column for the selected grid rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PrintApp.Services;

namespace PrintApp;

/// <summary>主窗体 - 打开Excel → 选模板(.template.json / .dtz) → 预览 → 打印</summary>
public partial class Form1 : Form
{
    /// <summary>
    /// Returns subject-to-amount pairs from free text whose entries are separated by line breaks,
    /// ';' or '；'. Keys ignore case, and a later line for the same subject overwrites an earlier
    /// one. Null or blank input gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, decimal> ParseExpenseSubjectSummary(string summary)
    {
        var result = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(summary))
            return result;

        // Longest subjects are tried first, so when one known subject is a prefix of another (say
        // "A" and "AB"), a line starting "AB" is credited to "AB", not "A".
        var knownSubjects = DefaultExpenseSubjects
            .Concat(OptionalExpenseSubjects)
            .OrderByDescending(s => s.Length)
            .ToArray();

        var lines = summary
            .Replace("\r", "\n")
            .Split(['\n', ';', '；'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0);

        foreach (var line in lines)
        {
            // Total lines are skipped so they are not read as a subject of their own.
            if (line.StartsWith("汇总", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("合计", StringComparison.OrdinalIgnoreCase))
                continue;

            var matched = false;
            foreach (var subject in knownSubjects)
            {
                if (!line.StartsWith(subject, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The rest of the line after the subject loses separators and dashes from both
                // ends, so "X：¥1,200" leaves "¥1,200", which TryParseExpenseAmount reads as 1200.
                var amountText = line[subject.Length..].Trim(' ', '\t', ':', '：', ',', '，', '-', '—');
                // A longer name that only begins with a known subject ("办公费用 100") leaves no
                // amount here and goes on to the generic split below.
                if (!TryParseExpenseAmount(amountText, out var knownAmount))
                    continue;
                result[subject] = knownAmount;
                matched = true;
                break;
            }

            if (matched)
                continue;

            // Fallback for subjects that are not known: the last token is the amount and every
            // earlier token is joined without spaces. For example "Taxi fare: 35" gives the
            // subject "Taxifare" and the amount 35. A comma that groups thousands ("1,200") is
            // dropped first, so it does not split the amount.
            var parts = System.Text.RegularExpressions.Regex.Replace(line, @"(?<=\d),(?=\d{3}(?!\d))", "")
                .Split(new[] { ' ', '\t', ':', '：', ',', '，' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || !TryParseExpenseAmount(parts[^1], out var amount))
                continue;

            var subjectName = string.Join("", parts.Take(parts.Length - 1));
            if (!string.IsNullOrWhiteSpace(subjectName))
                result[subjectName] = amount;
        }

        return result;
    }

    /// <summary>
    /// Strips currency signs and commas, then tries the invariant culture and then the current one,
    /// so "1234.50" is 1234.5 even where the local group mark is a period. Blank text is a failure
    /// here, unlike TryParseStatusAmount.
    /// </summary>
    private static bool TryParseExpenseAmount(string? text, out decimal amount)
    {
        text = (text ?? "").Replace("¥", "").Replace("￥", "").Replace(",", "").Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            amount = 0;
            return false;
        }

        return BusinessValueParser.TryParseAmount(text, out amount);
    }

    /// <summary>
    /// Any one of these start/end date columns marks the table as a voucher cover, so a table with
    /// only "截止日期" still qualifies.
    /// </summary>
    private static bool IsVoucherCoverTable(DataTable table)
    {
        return table.Columns.Contains("开始年")
            || table.Columns.Contains("开始月")
            || table.Columns.Contains("开始日")
            || table.Columns.Contains("结束年")
            || table.Columns.Contains("结束月")
            || table.Columns.Contains("结束日")
            || table.Columns.Contains("起始日期")
            || table.Columns.Contains("截止日期")
            || table.Columns.Contains("起始时间")
            || table.Columns.Contains("截止时间");
    }

    /// <summary>
    /// Order matters here. Named data columns are created first. Alias columns are merged into
    /// "起始时间"/"截止时间" before those become DateTime columns. The start column is built before the end
    /// column because the end fallback reads the finished start value. Last of all, every row's
    /// text parts are rewritten from the typed dates.
    /// </summary>
    private static void EnsureVoucherCoverDateColumns(DataTable table)
    {
        EnsureVoucherCoverDataColumns(table);
        foreach (var column in new[] { "开始年", "开始月", "开始日", "结束年", "结束月", "结束日" })
            EnsureTextColumn(table, column);

        RemoveAliasColumn(table, "起始日期", "起始时间");
        RemoveAliasColumn(table, "截止日期", "截止时间");
        EnsureDateColumn(table, "起始时间", row => ReadDateFromParts(row, "开始年", "开始月", "开始日") ?? CurrentMonthStart());
        EnsureDateColumn(table, "截止时间", row =>
            ReadDateFromParts(row, "结束年", "结束月", "结束日")
            ?? CurrentMonthEnd(
                row.Table.Columns.Contains("起始时间") && row["起始时间"] is DateTime start
                    ? start
                    : ReadDateFromParts(row, "开始年", "开始月", "开始日") ?? CurrentMonthStart()));

        foreach (DataRow row in table.Rows)
            ApplyVoucherCoverDateParts(row);
    }

    /// <summary>
    /// Gives each expected field a column. If the name is missing but the generic column at the
    /// same position exists, that column is renamed: for example a missing "保管" (index 12) takes
    /// over "Column13". Otherwise an empty text column is added.
    /// </summary>
    private static void EnsureVoucherCoverDataColumns(DataTable table)
    {
        string[] voucherCoverColumns =
        [
            "单位名称", "开始年", "开始月", "开始日", "结束年", "结束月", "结束日",
            "第几册", "共几册", "起讫号数", "凭证张数", "附件张数",
            "保管", "复核", "装订"
        ];

        for (var i = 0; i < voucherCoverColumns.Length; i++)
        {
            var columnName = voucherCoverColumns[i];
            if (table.Columns.Contains(columnName))
                continue;

            var positionalName = $"Column{i + 1}";
            if (table.Columns.Contains(positionalName))
                table.Columns[positionalName].ColumnName = columnName;
            else
                table.Columns.Add(columnName);
        }
    }

    /// <summary>
    /// Each date prefers the typed column, then the three text parts, then the current month. The
    /// end date falls back to the last day of the start date's month, so an entry never lacks
    /// dates.
    /// </summary>
    private static VoucherCoverEntryData ReadVoucherCoverEntry(DataRow row)
    {
        var startDate = row.Table.Columns.Contains("起始时间") && row["起始时间"] is DateTime start
            ? start.Date
            : ReadDateFromParts(row, "开始年", "开始月", "开始日") ?? CurrentMonthStart();
        var endDate = row.Table.Columns.Contains("截止时间") && row["截止时间"] is DateTime end
            ? end.Date
            : ReadDateFromParts(row, "结束年", "结束月", "结束日") ?? CurrentMonthEnd(startDate);

        return new VoucherCoverEntryData
        {
            UnitName = RowText(row, "单位名称"),
            StartDate = startDate,
            EndDate = endDate,
            BookIndex = RowText(row, "第几册"),
            BookCount = RowText(row, "共几册"),
            VoucherRange = RowText(row, "起讫号数"),
            VoucherCount = RowText(row, "凭证张数"),
            AttachmentCount = RowText(row, "附件张数"),
            KeeperName = RowText(row, "保管"),
            ReviewerName = RowText(row, "复核"),
            BinderName = RowText(row, "装订")
        };
    }

    /// <summary>
    /// Only blank names are replaced with the stored defaults. Names already in the row win.
    /// </summary>
    private void ApplyVoucherCoverPersonDefaults(VoucherCoverEntryData data)
    {
        if (string.IsNullOrWhiteSpace(data.KeeperName))
            data.KeeperName = _checkRegistryStore.GetSetting(VoucherCoverKeeperSettingKey, "");
        if (string.IsNullOrWhiteSpace(data.ReviewerName))
            data.ReviewerName = _checkRegistryStore.GetSetting(VoucherCoverReviewerSettingKey, "");
        if (string.IsNullOrWhiteSpace(data.BinderName))
            data.BinderName = _checkRegistryStore.GetSetting(VoucherCoverBinderSettingKey, "");
    }

    /// <summary>
    /// Edits the stored sign-off names, starting from the current row when a voucher table with
    /// rows is loaded. The index is clamped, so -1 reads row 0 and an index past the end reads the
    /// last row.
    /// </summary>
    private void ShowVoucherCoverPeopleSettings()
    {
        DataRow? row = null;
        var data = new VoucherCoverEntryData();
        if (_excelData != null && IsVoucherCoverTable(_excelData) && _excelData.Rows.Count > 0)
        {
            var index = Math.Min(Math.Max(0, _currentRowIndex), _excelData.Rows.Count - 1);
            row = _excelData.Rows[index];
            data = ReadVoucherCoverEntry(row);
        }

        ApplyVoucherCoverPersonDefaults(data);
        using var dlg = new VoucherCoverPeopleDialog(data);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        // On OK the names always become the new defaults. They are written into the row and
        // persisted only when a voucher row was loaded. Cancel changes nothing.
        var updated = dlg.PeopleData;
        SaveVoucherCoverPersonDefaults(updated);
        if (row != null)
        {
            EnsureVoucherCoverDataColumns(row.Table);
            SetRowValueIfExists(row, "保管", updated.KeeperName);
            SetRowValueIfExists(row, "复核", updated.ReviewerName);
            SetRowValueIfExists(row, "装订", updated.BinderName);
            SaveActiveModuleTable();
            _dataGrid.Refresh();
            _previewPanel.Invalidate();
        }

        MessageBox.Show("人员设置已保存。", "人员设置", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void SaveVoucherCoverPersonDefaults(VoucherCoverEntryData data)
    {
        _checkRegistryStore.SetSetting(VoucherCoverKeeperSettingKey, data.KeeperName);
        _checkRegistryStore.SetSetting(VoucherCoverReviewerSettingKey, data.ReviewerName);
        _checkRegistryStore.SetSetting(VoucherCoverBinderSettingKey, data.BinderName);
    }


    /// <summary>
    /// Writes both the typed dates and their text parts, so the two representations stay
    /// consistent. The data columns are ensured first so the name fields have columns to land in.
    /// </summary>
    private static void ApplyVoucherCoverEntry(DataRow row, VoucherCoverEntryData data)
    {
        EnsureVoucherCoverDataColumns(row.Table);
        SetRowValueIfExists(row, "单位名称", data.UnitName);
        SetRowValueIfExists(row, "起始时间", data.StartDate.Date);
        SetRowValueIfExists(row, "截止时间", data.EndDate.Date);
        SetDateParts(row, data.StartDate.Date, "开始年", "开始月", "开始日");
        SetDateParts(row, data.EndDate.Date, "结束年", "结束月", "结束日");
        SetRowValueIfExists(row, "第几册", data.BookIndex);
        SetRowValueIfExists(row, "共几册", data.BookCount);
        SetRowValueIfExists(row, "起讫号数", data.VoucherRange);
        SetRowValueIfExists(row, "凭证张数", data.VoucherCount);
        SetRowValueIfExists(row, "附件张数", data.AttachmentCount);
        SetRowValueIfExists(row, "保管", data.KeeperName);
        SetRowValueIfExists(row, "复核", data.ReviewerName);
        SetRowValueIfExists(row, "装订", data.BinderName);
    }

    private static void EnsureTextColumn(DataTable table, string columnName)
    {
        if (!table.Columns.Contains(columnName))
            table.Columns.Add(columnName);
    }

    /// <summary>
    /// Folds an alias column into its target. If the target is absent the alias is simply renamed.
    /// Otherwise the alias value fills only blank target cells, a filled target wins, and the alias
    /// column is removed.
    /// </summary>
    private static void RemoveAliasColumn(DataTable table, string aliasColumn, string targetColumn)
    {
        if (!table.Columns.Contains(aliasColumn))
            return;

        if (!table.Columns.Contains(targetColumn))
        {
            table.Columns[aliasColumn].ColumnName = targetColumn;
            return;
        }

        foreach (DataRow row in table.Rows)
        {
            var target = row[targetColumn]?.ToString();
            var alias = row[aliasColumn]?.ToString();
            if (string.IsNullOrWhiteSpace(target) && !string.IsNullOrWhiteSpace(alias))
                row[targetColumn] = row[aliasColumn];
        }

        table.Columns.Remove(aliasColumn);
    }

    /// <summary>
    /// A column that already holds data cannot change its type, so a non-DateTime column is renamed
    /// to a unique helper ("__name", then "__name_", and so on). A typed column is added at the end
    /// and filled by parsing the old text, and the helper is dropped. Text that cannot be parsed,
    /// and empty typed cells, take the fallback, and every value is truncated to midnight.
    /// </summary>
    private static void EnsureDateColumn(DataTable table, string columnName, Func<DataRow, DateTime> fallback)
    {
        if (table.Columns.Contains(columnName) && table.Columns[columnName].DataType != typeof(DateTime))
        {
            var helper = "__" + columnName;
            while (table.Columns.Contains(helper))
                helper += "_";

            table.Columns[columnName].ColumnName = helper;
            table.Columns.Add(columnName, typeof(DateTime));
            foreach (DataRow row in table.Rows)
                row[columnName] = TryParseDateValue(row[helper]?.ToString(), out var date)
                    ? date.Date
                    : fallback(row).Date;
            table.Columns.Remove(helper);
            return;
        }

        if (!table.Columns.Contains(columnName))
            table.Columns.Add(columnName, typeof(DateTime));

        foreach (DataRow row in table.Rows)
        {
            row[columnName] = (row[columnName] is DateTime date ? date : fallback(row)).Date;
        }
    }

    /// <summary>
    /// Rebuilds the text parts from the typed dates. Missing dates fall back to the current month's
    /// first and last day.
    /// </summary>
    private static void ApplyVoucherCoverDateParts(DataRow row)
    {
        var start = (row.Table.Columns.Contains("起始时间") && row["起始时间"] is DateTime startValue ? startValue.Date : CurrentMonthStart().Date);
        var end = row.Table.Columns.Contains("截止时间") && row["截止时间"] is DateTime endValue
            ? endValue.Date
            : CurrentMonthEnd(start).Date;
        SetDateParts(row, start, "开始年", "开始月", "开始日");
        SetDateParts(row, end, "结束年", "结束月", "结束日");
    }

    /// <summary>
    /// Overwrites any existing dates with the current month's range, unlike the fallbacks above,
    /// which fill only blanks.
    /// </summary>
    private static void ApplyDefaultVoucherCoverDates(DataRow row)
    {
        var start = CurrentMonthStart();
        var end = CurrentMonthEnd(start);
        if (row.Table.Columns.Contains("起始时间"))
            row["起始时间"] = start;
        if (row.Table.Columns.Contains("截止时间"))
            row["截止时间"] = end;
        SetDateParts(row, start, "开始年", "开始月", "开始日");
        SetDateParts(row, end, "结束年", "结束月", "结束日");
    }

    private static DateTime CurrentMonthStart()
    {
        var today = DateTime.Today;
        return new DateTime(today.Year, today.Month, 1);
    }

    private static DateTime CurrentMonthEnd(DateTime date)
    {
        // Steps to the first of the next month and back one day, so month 2 of a leap year ends on
        // day 29.
        return new DateTime(date.Year, date.Month, 1).AddMonths(1).AddDays(-1);
    }

    /// <summary>
    /// Parts are stored as invariant text, with month and day zero-padded: month 3 becomes "03" and
    /// the year keeps four digits.
    /// </summary>
    private static void SetDateParts(DataRow row, DateTime date, string yearColumn, string monthColumn, string dayColumn)
    {
        if (row.Table.Columns.Contains(yearColumn))
            row[yearColumn] = date.Year.ToString(CultureInfo.InvariantCulture);
        if (row.Table.Columns.Contains(monthColumn))
            row[monthColumn] = date.Month.ToString("00", CultureInfo.InvariantCulture);
        if (row.Table.Columns.Contains(dayColumn))
            row[dayColumn] = date.Day.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Runs only when all three of "年", "月" and "日" exist. It builds a DateTime "日期" column, using
    /// the same helper-column swap as EnsureDateColumn when "日期" is untyped. Each value comes from
    /// the old text, then from the parts, then from today. The parts are then rewritten in the
    /// chosen style.
    /// </summary>
    private static void EnsureDateColumnFromParts(DataTable table, bool checkStyle)
    {
        if (!table.Columns.Contains("年") || !table.Columns.Contains("月") || !table.Columns.Contains("日"))
            return;

        if (table.Columns.Contains("日期") && table.Columns["日期"].DataType != typeof(DateTime))
        {
            var originalName = "日期";
            var helperName = "__日期";
            while (table.Columns.Contains(helperName))
                helperName += "_";

            table.Columns[originalName].ColumnName = helperName;
            table.Columns.Add(originalName, typeof(DateTime));
            foreach (DataRow row in table.Rows)
            {
                row[originalName] = TryParseDateValue(row[helperName]?.ToString(), out var parsed)
                    ? parsed.Date
                    : (ReadDateFromParts(row) ?? DateTime.Today);
                // The date just stored is pushed back into the parts, so parts that disagree with
                // a parsed "日期" are overwritten.
                ApplyDateParts(row, (DateTime)row[originalName], checkStyle);
            }
            table.Columns.Remove(helperName);
            return;
        }

        if (!table.Columns.Contains("日期"))
            table.Columns.Add("日期", typeof(DateTime));

        foreach (DataRow row in table.Rows)
        {
            var date = row["日期"] is DateTime value
                ? value.Date
                : (ReadDateFromParts(row) ?? DateTime.Today);
            row["日期"] = date;
            ApplyDateParts(row, date, checkStyle);
        }
    }

    private static DateTime? ReadDateFromParts(DataRow row)
    {
        return ReadDateFromParts(row, "年", "月", "日");
    }

    /// <summary>
    /// Each part must parse as an integer ("03" reads as 3). Combinations that are not valid dates,
    /// such as month 13 or day 30 of month 2, make the constructor throw, and that failure is
    /// returned as null.
    /// </summary>
    private static DateTime? ReadDateFromParts(DataRow row, string yearColumn, string monthColumn, string dayColumn)
    {
        if (!int.TryParse(RowText(row, yearColumn), out var year))
            return null;
        if (!int.TryParse(RowText(row, monthColumn), out var month))
            return null;
        if (!int.TryParse(RowText(row, dayColumn), out var day))
            return null;
        try
        {
            return new DateTime(year, month, day);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses with the current culture. Blank text fails without calling the parser.
    /// </summary>
    private static bool TryParseDateValue(string? text, out DateTime date)
    {
        if (!string.IsNullOrWhiteSpace(text) && DateTime.TryParse(text, out date))
            return true;

        date = default;
        return false;
    }

    private static void ApplyDateParts(DataRow row, DateTime date, bool checkStyle)
    {
        if (!row.Table.Columns.Contains("年") || !row.Table.Columns.Contains("月") || !row.Table.Columns.Contains("日"))
            return;

        // Check style hands the split to MoneyConvert.GetCheckDateParts. Otherwise the parts use
        // the same plain padded format as SetDateParts.
        if (checkStyle)
        {
            var (year, month, day) = MoneyConvert.GetCheckDateParts(date);
            row["年"] = year;
            row["月"] = month;
            row["日"] = day;
            return;
        }

        row["年"] = date.Year.ToString(CultureInfo.InvariantCulture);
        row["月"] = date.Month.ToString("00", CultureInfo.InvariantCulture);
        row["日"] = date.Day.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing column gives "". A DBNull cell also gives "" because its ToString is empty, so
    /// callers can treat both as blank.
    /// </summary>
    private static string RowText(DataRow row, string columnName)
    {
        return row.Table.Columns.Contains(columnName)
            ? row[columnName]?.ToString()?.Trim() ?? ""
            : "";
    }

    /// <summary>
    /// Looks up the payer or payee by trimmed name, ignoring case, and copies the account and bank
    /// from the first match. With a blank name or no match, the record is left unchanged.
    /// </summary>
    private void FillPartyInfo(PrintApp.Models.CheckRecord record, bool payer)
    {
        var name = payer ? record.PayerName : record.PayeeName;
        if (string.IsNullOrWhiteSpace(name))
            return;

        var info = (payer ? _checkRegistryStore.Data.Payers : _checkRegistryStore.Data.Payees)
            .FirstOrDefault(p => string.Equals(p.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (info == null)
            return;

        if (payer)
        {
            record.PayerAccount = info.Account;
            record.PayerBank = info.Bank;
        }
        else
        {
            record.PayeeAccount = info.Account;
            record.PayeeBank = info.Bank;
        }
    }

    private void OnRowChanged()
    {
        // While this flag is set the handler does nothing, so selection changes made from code do
        // not feed back into the row index.
        if (_suppressSelectionSync) return;

        // The selector is 1-based and the row index is 0-based.
        _currentRowIndex = (int)_rowSelector.Value - 1;

        if (_dataGrid.Rows.Count > _currentRowIndex && _currentRowIndex >= 0)
        {
            _dataGrid.ClearSelection();
            _dataGrid.Rows[_currentRowIndex].Selected = true;
            _dataGrid.FirstDisplayedScrollingRowIndex = _currentRowIndex;
        }

        if (_registeredPrintView != RegisteredPrintView.None)
        {
            // 仅当有数据行可供加载时才刷新 textbox
            if (_showingRegistryGrid || (_excelData?.Rows.Count ?? 0) > 0)
                LoadRecordToInputs();
        }

        _previewPanel.Invalidate();
    }

    /// <summary>
    /// The placeholder is used only when neither template nor data is known. The selection total is
    /// appended in either case.
    /// </summary>
    private void UpdateStatus()
    {
        string status = "";
        if (_templatePath != null)
            status += $"模板: {Path.GetFileName(_templatePath)}  ";

        if (_excelPath != null)
        {
            if (_registeredPrintView != RegisteredPrintView.None)
                status += $"数据: 开票登记-{GetRegisteredViewName(_registeredPrintView)} ({(_excelData?.Rows.Count ?? 0)}行)";
            else
                status += $"数据: {Path.GetFileName(_excelPath)} ({(_excelData?.Rows.Count ?? 0)}行)";
        }

        if (string.IsNullOrEmpty(status))
            status = "请先打开模板文件和数据文件";

        status += BuildSelectedAmountStatus();

        _statusLabel.Text = status;
    }

    private string BuildSelectedAmountStatus()
    {
        if (_dataGrid == null || _dataGrid.SelectedRows.Count == 0)
            return "";

        if (!TryGetStatusAmountColumnName(out var amountColumn))
            return "";

        // The grid's always-present new row is excluded, and Distinct guards against counting the
        // same row twice.
        var selectedRows = _dataGrid.SelectedRows
            .Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow)
            .Distinct()
            .ToList();
        if (selectedRows.Count == 0)
            return "";

        decimal total = 0;
        var hasAmount = false;
        foreach (var gridRow in selectedRows)
        {
            if (TryReadStatusAmount(gridRow, amountColumn, out var amount))
            {
                total += amount;
                hasAmount = true;
            }
        }

        // Blank amount cells count as 0 and still set hasAmount, so a selection of blank cells
        // shows a total of 0 rather than hiding the total.
        return hasAmount
            ? $"  选中: {selectedRows.Count}条  汇总金额: {FormatStatusAmount(total)}"
            : "";
    }

    /// <summary>
    /// The registered views total "金额" and the expense module totals "报销金额". Any other view shows
    /// no total.
    /// </summary>
    private bool TryGetStatusAmountColumnName(out string columnName)
    {
        if (_registeredPrintView != RegisteredPrintView.None)
        {
            columnName = "金额";
            return true;
        }

        if (IsExpenseModule())
        {
            columnName = "报销金额";
            return true;
        }

        columnName = "";
        return false;
    }

    /// <summary>
    /// Bound CheckRecord items use their Amount property whatever the column name is. Bound
    /// DataRowView items read the named DataTable column. Other rows look for a cell whose column's
    /// property name, name or header matches.
    /// </summary>
    private static bool TryReadStatusAmount(DataGridViewRow gridRow, string columnName, out decimal amount)
    {
        if (gridRow.DataBoundItem is PrintApp.Models.CheckRecord record)
        {
            amount = record.Amount;
            return true;
        }

        if (gridRow.DataBoundItem is DataRowView drv)
            return TryReadStatusAmount(drv.Row, columnName, out amount);

        var cell = gridRow.Cells.Cast<DataGridViewCell>().FirstOrDefault(c =>
            string.Equals(c.OwningColumn?.DataPropertyName, columnName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(c.OwningColumn?.Name, columnName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(c.OwningColumn?.HeaderText, columnName, StringComparison.OrdinalIgnoreCase));
        if (cell != null)
            return TryParseStatusAmount(cell.Value?.ToString(), out amount);

        amount = 0;
        return false;
    }

    private static bool TryReadStatusAmount(DataRow row, string columnName, out decimal amount)
    {
        if (!row.Table.Columns.Contains(columnName))
        {
            amount = 0;
            return false;
        }

        return TryParseStatusAmount(row[columnName]?.ToString(), out amount);
    }

    /// <summary>
    /// Unlike TryParseExpenseAmount, blank text succeeds as 0, so empty cells add nothing to the
    /// total but do not cancel it.
    /// </summary>
    private static bool TryParseStatusAmount(string? text, out decimal amount)
    {
        // The shared parser: blank is 0, the invariant culture goes first.
        return BusinessValueParser.TryParseAmount(text, out amount);
    }

    private static string FormatStatusAmount(decimal amount)
    {
        // Thousands separators with up to two decimals and no trailing zeros: 1234.5 shows
        // "1,234.5", 1234.567 shows "1,234.57" and 0 shows "0".
        return amount.ToString("#,0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>获取某行的数据（列名和列索引都作为 key，带自动修正）</summary>
    private Dictionary<string, string> GetRowData(int rowIndex)
    {
        // An out-of-range index or a missing table yields an empty dictionary, which still goes
        // through the field overrides.
        var dict = new Dictionary<string, string>();
        if (_excelData != null && rowIndex >= 0 && rowIndex < _excelData.Rows.Count)
        {
            var row = _excelData.Rows[rowIndex];
            foreach (DataColumn col in _excelData.Columns)
                dict[col.ColumnName] = row[col]?.ToString() ?? "";

            // 确保 "0".."N" 和 "1".."N+1" 都能访问（Excel 读经常是 1-based 列名）
            // The last column goes first, so each 1-based key overwrites the 0-based key of the
            // same number: "1" is the first column, "0" stays the first column too.
            for (int i = _excelData.Columns.Count - 1; i >= 0; i--)
            {
                // Index keys are written after the named columns, so a column whose header is
                // itself a number like "2" is replaced in the dictionary by the positional value.
                dict[i.ToString()] = row[i]?.ToString() ?? "";
                dict[(i + 1).ToString()] = row[i]?.ToString() ?? "";
            }
        }

        // Overrides run last, so they take precedence over every spreadsheet value.
        ApplyFieldOverrides(dict, rowIndex);
        return dict;
    }
}
