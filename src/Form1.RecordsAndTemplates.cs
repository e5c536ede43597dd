/*
 * Edits the two kinds of print data behind the main window, and finds, caches and loads print
 * templates. The cheque register is a list of CheckRecord objects kept by _checkRegistryStore.
 * BuildRegisteredPrintTable flattens it into _excelData for the active printed view. Standalone
 * module tables are edited row by row in _excelData and saved under _activeModuleKey. Each editing
 * action branches on _showingRegistryGrid; after any record change it calls
 * SyncRegistryGridToStore and then RefreshRegisteredPrintData, so the store, print table, row
 * selector and preview all agree through _currentRowIndex. Loading a template resolves the file
 * across several folders, reads it through a cache checked by write time and length, and then
 * tries to auto-load the matching Excel data file.
 */
using System.Data;
using System.Drawing.Printing;
using System.Text.Encodings.Web;
using System.Text.Json;
using OfficeOpenXml;
using PrintApp.Models;
using PrintApp.Services;

namespace PrintApp;

public partial class Form1 : Form
{
    /// <summary>
    /// 复制当前登记库数据
    /// </summary>
    private void CopyRegisteredDataRecord()
    {
        // In the registry grid the rows are bound to CheckRecord objects, so CopyRegistryRecord
        // handles the copy; below this point _currentRowIndex indexes the generated print table
        // instead.
        if (_showingRegistryGrid)
        {
            CopyRegistryRecord();
            return;
        }

        var source = GetPrintableRecordByPreviewIndex(_currentRowIndex);
        if (source == null)
        {
            MessageBox.Show("当前没有可复制的数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var copy = CloneRecord(source);
        // The ticket number comes first from NextTicketNumberForPayer for the same payer; when
        // that gives an empty result, it falls back to the source ticket incremented by
        // TicketNumberHelper.
        copy.TicketNumber = FirstNonEmpty(NextTicketNumberForPayer(source.PayerName, null), NextTicketNumber(source.TicketNumber));
        // This runs after the ticket is set, so the copy keeps the payer, payee and purpose
        // details but starts with today's date, amount 0 and not voided.
        PrepareCopiedRecord(copy);
        InsertRegisteredRecordAtTop(copy);
        // Inserting at the top shifts every row index, so the copy's Id is kept for
        // RefreshRegisteredPrintData, which moves _currentRowIndex to the copy's position in the
        // rebuilt table.
        _pendingPreviewRecordId = copy.Id;

        // The copy is written to the store and saved before the print table is rebuilt from
        // _registeredRecords.
        SyncRegistryGridToStore(true);
        RefreshRegisteredPrintData();
        LoadRecordToInputs();
    }

    /// <summary>
    /// 删除当前模板使用的登记库数据
    /// </summary>
    private void DeleteRegisteredDataRecords()
    {
        if (_showingRegistryGrid)
        {
            DeleteRegistryRecords();
            return;
        }

        // These indexes point into the generated print table; Distinct keeps each record once,
        // even if more than one selected row resolves to it.
        var selectedRows = SelectedGridRowIndexes();
        var records = selectedRows
            .Select(GetPrintableRecordByPreviewIndex)
            .Where(r => r != null)
            .Distinct()
            .ToList();
        if (records.Count == 0)
        {
            return;
        }

        if (MessageBox.Show($"确定删除选中的 {records.Count} 条数据？", "删除确认",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // The cursor goes to the lowest removed index, so the row that slides into that place
        // becomes current; deleting rows 3 and 5 leaves index 3 pointing at what was row 4.
        var firstRowAfterDelete = selectedRows.Count > 0 ? selectedRows.Min() : _currentRowIndex;

        foreach (var record in records)
        {
            _registeredRecords.Remove(record);
        }

        // An index past the end of the rebuilt table is pulled back by RefreshRegisteredPrintData,
        // which clamps it to the last row.
        _currentRowIndex = Math.Max(0, firstRowAfterDelete);
        SyncRegistryGridToStore(true);
        RefreshRegisteredPrintData();
        // Math.Min guards the case where the deleted rows were at the end of the table.
        if (_excelData != null && _excelData.Rows.Count > 0)
        {
            SelectPreviewGridRow(Math.Min(_currentRowIndex, _excelData.Rows.Count - 1));
        }
        // When the register becomes empty, the input fields are not reloaded and keep their
        // previous contents.
        if (_registeredRecords.Count > 0)
        {
            LoadRecordToInputs();
        }
    }

    /// <summary>
    /// 作废当前模板使用的登记库数据
    /// </summary>
    private void VoidRegisteredDataRecords()
    {
        // Unlike copy and delete, voiding is handled here for both views rather than passed to a
        // registry-specific method.
        var records = new List<CheckRecord>();

        if (_showingRegistryGrid)
        {
            // Registry rows are bound to CheckRecord, so the records come straight from the
            // selected rows; with nothing selected, the current row's record is used.
            records = _dataGrid.SelectedRows
                .Cast<DataGridViewRow>()
                .Select(r => r.DataBoundItem)
                .OfType<CheckRecord>()
                .Distinct()
                .ToList();
            var current = CurrentRegistryRecord();
            if (records.Count == 0 && current != null)
            {
                records.Add(current);
            }
        }
        else
        {
            records = SelectedGridRowIndexes()
                .Select(GetPrintableRecordByPreviewIndex)
                .Where(r => r != null)
                .Distinct()
                .ToList();
        }

        // Records that are already voided are dropped before counting, so the confirmation only
        // counts records that will change; a selection made only of voided rows gets the "nothing
        // to void" notice.
        records = records.Where(r => !r.IsVoided).ToList();
        if (records.Count == 0)
        {
            MessageBox.Show("当前没有可作废的记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show($"确定将选中的 {records.Count} 条记录标记为作废？", "作废确认",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        foreach (var record in records)
        {
            // Voiding only sets the flag: the records stay in the register and are saved with it.
            record.IsVoided = true;
        }

        SyncRegistryGridToStore(true);
        RefreshRegisteredPrintData();
        if (_showingRegistryGrid)
        {
            // Refresh repaints the bound rows with the new flag values, and ApplyVoidedRowStyles
            // reapplies the styling that voided rows get.
            _dataGrid.Refresh();
            ApplyVoidedRowStyles();
        }
        LoadRecordToInputs();
    }

    /// <summary>
    /// Adds a row at the top of the active standalone module table; nothing is stored until the row
    /// has been filled in.
    /// </summary>
    private void AddStandaloneDataRow()
    {
        if (_excelData == null)
        {
            MessageBox.Show("请先选择一个模板模块。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var row = _excelData.NewRow();
        // Date defaults are written first, so the entry dialogs open showing today's date.
        InitializeStandaloneRow(row);

        // Expense and voucher-cover modules fill the row through a dialog, and cancelling returns
        // before the detached row is inserted, so nothing is added; other modules insert the row
        // with only its date defaults.
        if (IsExpenseModule())
        {
            using var dialog = new ExpenseEntryDialog(ReadExpenseEntry(row), DefaultExpenseSubjects, OptionalExpenseSubjects);
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            ApplyExpenseEntry(row, dialog.EntryData);
        }
        else if (IsVoucherCoverTable(_excelData))
        {
            var entryData = ReadVoucherCoverEntry(row);
            ApplyVoucherCoverPersonDefaults(entryData);
            using var dialog = new VoucherCoverEntryDialog(entryData);
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            ApplyVoucherCoverEntry(row, dialog.EntryData);
        }

        // Index 0 puts the newest entry first and makes it current; the table is saved before the
        // row selector and preview grid are resynchronised.
        _excelData.Rows.InsertAt(row, 0);
        _currentRowIndex = 0;
        SaveActiveModuleTable();
        SyncRowSelectorWithGrid();
        SelectPreviewGridRow(_currentRowIndex);
        UpdateStatus();
        _previewPanel!.Invalidate();
    }

    private void EditStandaloneDataRow()
    {
        if (_excelData == null || _dataGrid.Rows.Count == 0)
        {
            return;
        }

        // The index is clamped into the grid's range; for example, a _currentRowIndex of 7 with 5
        // grid rows edits row 4.
        var rowIndex = Math.Min(Math.Max(0, _currentRowIndex), _dataGrid.Rows.Count - 1);
        if (IsExpenseModule())
        {
            var dataRow = _excelData.Rows[rowIndex];
            using var dialog = new ExpenseEntryDialog(ReadExpenseEntry(dataRow), DefaultExpenseSubjects, OptionalExpenseSubjects);
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            ApplyExpenseEntry(dataRow, dialog.EntryData);
            SaveActiveModuleTable();
            _dataGrid.Refresh();
            UpdateStatus();
            _previewPanel?.Invalidate();
        }
        else if (IsVoucherCoverTable(_excelData))
        {
            var dataRow = _excelData.Rows[rowIndex];
            var entryData = ReadVoucherCoverEntry(dataRow);
            ApplyVoucherCoverPersonDefaults(entryData);
            using var dialog = new VoucherCoverEntryDialog(entryData);
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            ApplyVoucherCoverEntry(dataRow, dialog.EntryData);
            SaveActiveModuleTable();
            _dataGrid.Refresh();
            _previewPanel?.Invalidate();
        }
        else
        {
            // Other modules are edited in place: the current cell is moved onto the target row,
            // then a date column opens the date picker instead of text editing.
            if (_dataGrid.CurrentCell == null || _dataGrid.CurrentCell.RowIndex != rowIndex)
            {
                SetCurrentCellToFirstVisible(rowIndex);
            }

            if (_dataGrid.CurrentCell == null)
            {
                return;
            }

            if (IsDateGridColumn(_dataGrid.Columns[_dataGrid.CurrentCell.ColumnIndex]))
            {
                ShowDatePickerForCell(_dataGrid.CurrentCell.RowIndex, _dataGrid.CurrentCell.ColumnIndex);
                return;
            }

            _dataGrid.BeginEdit(true);
        }
    }
    /// <summary>
    /// Duplicates the current row at the top of the table; an empty table falls back to adding a
    /// new row through the entry dialogs.
    /// </summary>
    private void CopyStandaloneDataRow()
    {
        if (_excelData == null)
        {
            MessageBox.Show("请先选择一个模板模块。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (_excelData.Rows.Count == 0)
        {
            AddStandaloneDataRow();
            return;
        }

        var source = _excelData.Rows[Math.Min(Math.Max(0, _currentRowIndex), _excelData.Rows.Count - 1)];
        var copy = _excelData.NewRow();
        // The cloned ItemArray copies every column value into the detached row, which NewRow
        // created with the same schema.
        copy.ItemArray = (object[])source.ItemArray.Clone();
        // Dates, and the amount for non-voucher tables, are reset before insertion, so the copy
        // starts as a fresh entry.
        PrepareCopiedStandaloneRow(copy);
        _excelData.Rows.InsertAt(copy, 0);
        _currentRowIndex = 0;
        SaveActiveModuleTable();
        SyncRowSelectorWithGrid();
        SelectPreviewGridRow(_currentRowIndex);
        UpdateStatus();
        _previewPanel!.Invalidate();
    }

    private void DeleteStandaloneDataRows()
    {
        if (_excelData == null || _excelData.Rows.Count == 0)
        {
            return;
        }

        var selectedRows = SelectedGridRowIndexes();
        if (selectedRows.Count == 0)
        {
            return;
        }

        if (MessageBox.Show($"确定删除选中的 {selectedRows.Count} 条数据？", "删除确认",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // Rows are removed from the highest index down, so earlier removals don't shift indexes
        // still waiting; removing 2 before 5 in ascending order would delete what was originally
        // row 6.
        var firstRowAfterDelete = selectedRows.Min();
        foreach (var rowIndex in selectedRows.OrderByDescending(i => i))
        {
            // Indexes past the current end of the table are skipped instead of throwing.
            if (rowIndex >= 0 && rowIndex < _excelData.Rows.Count)
            {
                _excelData.Rows.RemoveAt(rowIndex);
            }
        }

        // The cursor is clamped into the remaining rows; deleting the last rows moves it to the
        // new last row, and an empty table gives 0.
        _currentRowIndex = Math.Min(Math.Max(0, firstRowAfterDelete), Math.Max(0, _excelData.Rows.Count - 1));
        SaveActiveModuleTable();
        SyncRowSelectorWithGrid();
        if (_excelData.Rows.Count > 0)
        {
            SelectPreviewGridRow(_currentRowIndex);
        }
        UpdateStatus();
        _previewPanel!.Invalidate();
    }

    /// <summary>
    /// Returns the selected row indexes in ascending order without duplicates, leaving out the
    /// grid's new-row placeholder. When nothing is selected it falls back to the current row if
    /// that row is in range, so it can still return an empty list.
    /// </summary>
    private List<int> SelectedGridRowIndexes()
    {
        var rows = _dataGrid.SelectedRows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow)
            .Select(r => r.Index)
            .Where(i => i >= 0)
            .Distinct()
            .OrderBy(i => i)
            .ToList();

        if (rows.Count == 0 && _currentRowIndex >= 0 && _currentRowIndex < _dataGrid.Rows.Count)
        {
            rows.Add(_currentRowIndex);
        }

        return rows;
    }

    /// <summary>
    /// The copy is made field by field; Id and IsVoided are not assigned here, so the clone takes
    /// CheckRecord's defaults for them.
    /// </summary>
    private static CheckRecord CloneRecord(CheckRecord source)
    {
        return new CheckRecord
        {
            PrintDate = source.PrintDate,
            InvoiceNumber = source.InvoiceNumber,
            PayerName = source.PayerName,
            PayerAccount = source.PayerAccount,
            PayerBank = source.PayerBank,
            PayeeName = source.PayeeName,
            PayeeAccount = source.PayeeAccount,
            PayeeBank = source.PayeeBank,
            Amount = source.Amount,
            Purpose = source.Purpose,
            TicketNumber = source.TicketNumber,
            HandlerName = source.HandlerName,
            HandlerIdNumber = source.HandlerIdNumber,
            HandlerPhone = source.HandlerPhone,
            SettlementMark = source.SettlementMark,
            Notes = source.Notes
        };
    }

    /// <summary>
    /// Resets the copy to an unpaid, active entry dated today; every other field keeps the source's
    /// values.
    /// </summary>
    private static void PrepareCopiedRecord(CheckRecord record)
    {
        record.PrintDate = DateTime.Today;
        record.Amount = 0;
        record.IsVoided = false;
    }

    /// <summary>
    /// Voucher-cover tables only get their own date defaults. Other tables get today's date in "日期"
    /// and its date parts, and "金额" cleared to an empty string. Each step is skipped if the table
    /// lacks that column.
    /// </summary>
    private static void PrepareCopiedStandaloneRow(DataRow row)
    {
        if (IsVoucherCoverTable(row.Table))
        {
            ApplyDefaultVoucherCoverDates(row);
            return;
        }

        if (row.Table.Columns.Contains("日期"))
        {
            var now = DateTime.Today;
            row["日期"] = now;
            ApplyDateParts(row, now, false);
        }

        if (row.Table.Columns.Contains("金额"))
        {
            row["金额"] = "";
        }
    }

    /// <summary>
    /// Works like PrepareCopiedStandaloneRow but leaves the amount alone, since a row from NewRow
    /// has nothing to clear.
    /// </summary>
    private static void InitializeStandaloneRow(DataRow row)
    {
        if (IsVoucherCoverTable(row.Table))
        {
            ApplyDefaultVoucherCoverDates(row);
            return;
        }

        if (!row.Table.Columns.Contains("日期"))
        {
            return;
        }

        var now = DateTime.Today;
        row["日期"] = now;
        ApplyDateParts(row, now, false);
    }

    private void ImportLegacyExcelIntoRegistry()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "Excel文件|*.xlsx;*.xls|所有文件|*.*",
            Title = "导入旧的支票登记表",
            InitialDirectory = File.Exists(@"D:\Studio\支票.xlsx") ? @"D:\Studio" : Environment.CurrentDirectory
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // ImportLegacyExcel returns the number of imported entries. The editable list is then
            // rebuilt from the store rather than merged, and the window switches to the registry
            // grid.
            var imported = _checkRegistryStore.ImportLegacyExcel(dialog.FileName);
            _registeredRecords = _checkRegistryStore.CreateEditableRecords();
            _showingRegistryGrid = true;
            BindRegistryGrid();
            RefreshRegisteredPrintData();
            MessageBox.Show(
                $"已迁移 {imported} 条登记\n出票人资料：{_checkRegistryStore.Data.Payers.Count} 条\n收款人资料：{_checkRegistryStore.Data.Payees.Count} 条\n后续将使用本地数据库，不再依赖该 Excel 文件。",
                "迁移完成",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("导入失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// EndEdit commits a cell still being edited in the registry grid, so the typed value is
    /// included. ToList hands the store a separate list. The data is only written to disk when save
    /// is true; RefreshRegisteredPrintData passes false.
    /// </summary>
    private void SyncRegistryGridToStore(bool save)
    {
        if (_showingRegistryGrid)
        {
            _dataGrid.EndEdit();
        }

        _checkRegistryStore.ReplaceRecords(_registeredRecords.ToList());
        if (save)
        {
            _checkRegistryStore.Save();
        }
    }

    private void SaveActiveModuleTable()
    {
        if (_excelData == null || string.IsNullOrWhiteSpace(_activeModuleKey))
        {
            return;
        }

        // The sheet name falls back from the module's sheet name to the selected sheet and then to
        // the table's own name.
        _checkRegistryStore.SaveModuleTable(_activeModuleKey, _activeModuleSheetName ?? _selectedSheetName ?? _excelData.TableName, _excelData);
    }

    /// <summary>
    /// Rebuilds _excelData from the register for the active printed view and brings the row
    /// selector, status labels, preview grid and preview panel up to date; with no registered view
    /// it does nothing.
    /// </summary>
    private void RefreshRegisteredPrintData()
    {
        if (_registeredPrintView == RegisteredPrintView.None)
        {
            return;
        }

        // The store is updated without saving, so the rebuilt table reflects edits that have not
        // been saved yet.
        SyncRegistryGridToStore(false);
        _excelData = BuildRegisteredPrintTable(_registeredPrintView);
        if (!string.IsNullOrWhiteSpace(_pendingPreviewRecordId))
        {
            // The pending Id is used once and then cleared; if it no longer matches a printable
            // row, the current index is left as it was.
            var previewIndex = GetPrintableRecordIndex(_pendingPreviewRecordId!);
            if (previewIndex >= 0)
            {
                _currentRowIndex = previewIndex;
            }
            _pendingPreviewRecordId = null;
        }

        // The registry grid keeps its CheckRecord binding; only the printed view rebinds the grid
        // to the generated table.
        if (!_showingRegistryGrid)
        {
            BindGeneratedSheetGrid(_registeredPrintView);
        }
        // The selector is 1-based and its Maximum stays at least 1, even for an empty table. For
        // example, _currentRowIndex 4 with 3 rows is clamped to 2, and the selector shows 3.
        _rowSelector!.Maximum = Math.Max(1, _excelData.Rows.Count);
        if (_currentRowIndex >= _excelData.Rows.Count)
        {
            _currentRowIndex = Math.Max(0, _excelData.Rows.Count - 1);
        }
        var selectorValue = Math.Min(Math.Max(1, _currentRowIndex + 1), (int)_rowSelector.Maximum);
        if (_rowSelector.Value != selectorValue)
        {
            _rowSelector.Value = selectorValue;
        }
        UpdateRegistryStatus();
        UpdateStatus();
        if (!_showingRegistryGrid && _excelData.Rows.Count > 0)
        {
            SelectPreviewGridRow(_currentRowIndex);
        }
        ApplyFixedColumnWidths();
        _previewPanel!.Invalidate();
    }

    private void UpdateRegistryStatus()
    {
        if (_registryStatusLabel == null)
        {
            return;
        }

        var viewName = GetRegisteredViewName(_registeredPrintView);
        // The sheet suffix is left out when no registered view is active.
        var sheetName = _registeredPrintView == RegisteredPrintView.None ? "" : $" / {GetLegacySheetName(_registeredPrintView)}表";
        _registryStatusLabel.Text = $"当前模板: {viewName}{sheetName}\n登记数: {_registeredRecords.Count}";
    }

    /// <summary>
    /// Returns null when there is no current row, or when the grid is bound to generated rows
    /// rather than CheckRecord objects.
    /// </summary>
    private CheckRecord? CurrentRegistryRecord()
    {
        return _dataGrid.CurrentRow?.DataBoundItem as CheckRecord;
    }

    /// <summary>
    /// Out-of-range indexes are ignored; otherwise the selection, the current cell and
    /// _currentRowIndex are all moved to the same row.
    /// </summary>
    private void SelectRegistryRow(int index)
    {
        if (index < 0 || index >= _dataGrid.Rows.Count)
        {
            return;
        }

        _dataGrid.ClearSelection();
        _dataGrid.Rows[index].Selected = true;
        SetCurrentCellToFirstVisible(index);
        _currentRowIndex = index;
    }

    private static string NextTicketNumber(string ticketNumber)
    {
        return TicketNumberHelper.Next(ticketNumber);
    }

    /// <summary>
    /// Compares only the trailing digits, and returns 0 when either side has no digits or the
    /// prefixes differ (ignoring case). Leading zeros are stripped, a longer digit string ranks
    /// higher, and equal lengths compare ordinally, so any length works without integer parsing;
    /// for example, "A0099" against "A100" compares "99" with "100" and gives a negative result.
    /// </summary>
    private static int CompareTicketNumber(string left, string right)
    {
        var leftParts = SplitTicketNumber(left);
        var rightParts = SplitTicketNumber(right);
        if (leftParts.digits.Length == 0 || rightParts.digits.Length == 0)
        {
            return 0;
        }

        if (!string.Equals(leftParts.prefix, rightParts.prefix, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        var leftDigits = leftParts.digits.TrimStart('0');
        var rightDigits = rightParts.digits.TrimStart('0');
        if (leftDigits.Length == 0)
        {
            leftDigits = "0";
        }
        if (rightDigits.Length == 0)
        {
            rightDigits = "0";
        }

        var lengthCompare = leftDigits.Length.CompareTo(rightDigits.Length);
        return lengthCompare != 0 ? lengthCompare : string.CompareOrdinal(leftDigits, rightDigits);
    }

    /// <summary>
    /// Splits at the start of the trailing digit run after trimming: "ZP00123" gives ("ZP",
    /// "00123"), and "123A" gives ("123A", "") because it doesn't end in a digit.
    /// </summary>
    private static (string prefix, string digits) SplitTicketNumber(string ticketNumber)
    {
        var text = ticketNumber.Trim();
        var splitIndex = text.Length;
        while (splitIndex > 0 && char.IsDigit(text[splitIndex - 1]))
        {
            splitIndex--;
        }
        return (text[..splitIndex], text[splitIndex..]);
    }

    /// <summary>
    /// The exact name is searched first; only then is the same template in the other format tried.
    /// </summary>
    private string? FindTemplateFile(string fileName)
    {
        var found = FindWorkspaceFile(fileName);
        if (found != null)
        {
            return found;
        }

        foreach (var alternateFileName in GetAlternateTemplateFileNames(fileName))
        {
            found = FindWorkspaceFile(alternateFileName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    private string? FindDataFile(string fileName)
    {
        return FindWorkspaceFile(fileName);
    }

    /// <summary>
    /// Maps between the two template formats in the same directory: "x.template.json" gives
    /// "x.dtz", and "x.dtz" gives "x.template.json"; any other name yields nothing.
    /// </summary>
    private static IEnumerable<string> GetAlternateTemplateFileNames(string fileName)
    {
        var directory = Path.GetDirectoryName(fileName) ?? "";
        var name = Path.GetFileName(fileName);

        if (IsJsonTemplateFile(name))
        {
            var baseName = Path.GetFileNameWithoutExtension(name);
            // GetFileNameWithoutExtension removes only ".json", leaving "x.template", so the
            // ".template" part is cut off here.
            if (baseName.EndsWith(".template", StringComparison.OrdinalIgnoreCase))
            {
                baseName = baseName[..^".template".Length];
            }
            yield return Path.Combine(directory, baseName + ".dtz");
            yield break;
        }

        if (IsDtzTemplateFile(name))
        {
            var baseName = Path.GetFileNameWithoutExtension(name);
            yield return Path.Combine(directory, baseName + ".template.json");
        }
    }

    private static bool IsTemplateFile(string path)
    {
        return IsJsonTemplateFile(path) || IsDtzTemplateFile(path);
    }

    private static bool IsJsonTemplateFile(string path)
    {
        return path.EndsWith(".template.json", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDtzTemplateFile(string path)
    {
        return path.EndsWith(".dtz", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsExcelFile(string path)
    {
        return path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith(".xls", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 从多个可能的目录查找文件
    /// </summary>
    private string? FindWorkspaceFile(string fileName)
    {
        // Candidates are tried in this fixed order and the first existing file wins: the base
        // directory and its Publish folder, folders three and four levels up, and then two fixed
        // folders.
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var candidates = new[]
        {
            Path.Combine(baseDir, fileName),
            Path.Combine(baseDir, "Publish", fileName),
            Path.Combine(baseDir, "..", "..", "..", fileName),
            Path.Combine(baseDir, "..", "..", "..", "..", fileName),
            Path.Combine(baseDir, "..", "..", "..", "..", "Publish", fileName),
            Path.Combine(@"E:\打印", fileName),
            Path.Combine(@"E:\打印\Publish", fileName),
        };

        foreach (var path in candidates)
        {
            // GetFullPath throws on a malformed path, and such candidates are simply skipped.
            try
            {
                var full = Path.GetFullPath(path);
                if (File.Exists(full))
                {
                    return full;
                }
            }
            catch
            {
                // ignore invalid path candidates
            }
        }

        return null;
    }

    private void LoadTemplate(string path, bool forceReload = false)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            // A cached template is reused unless forceReload is set or the file has changed on
            // disk; _templatePath is only updated after a successful read.
            _template = ReadTemplateCached(fullPath, forceReload);
            _templatePath = fullPath;

            // Data is auto-loaded only outside the registered print views, where the data comes
            // from the register instead, and only when not suppressed.
            if (!_suppressTemplateAutoLoad && _registeredPrintView == RegisteredPrintView.None)
            {
                TryAutoLoadTemplateDataFile(fullPath);
            }

            // Once data is present, its column names are passed to UpdateFieldsFromExcel, so the
            // template's fields match the loaded table.
            if (_excelData != null && _excelData.Columns.Count > 0)
            {
                var excelColumns = new List<string>();
                foreach (DataColumn column in _excelData.Columns)
                {
                    excelColumns.Add(column.ColumnName);
                }

                global::PrintApp.Services.DtzFileReader.UpdateFieldsFromExcel(_template, excelColumns);
            }

            UpdateTemplateInfo();
            UpdateStatus();
            _previewPanel!.Invalidate();
        }
        catch (Exception ex)
        {
            MessageBox.Show("加载模板失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void TryAutoLoadTemplateDataFile(string templatePath)
    {
        if (_template == null)
        {
            return;
        }

        // Falls back to a search when the path stored in the template doesn't resolve.
        var dataPath = FindTemplateDataFile(templatePath, _template.Datafilename);
        if (dataPath != null)
        {
            try
            {
                LoadExcel(dataPath, false);
                _excelPath = dataPath;
                // The found path is written into the template only when the stored one doesn't
                // exist, so a working stored path is never overwritten.
                if (!FileExistsSafely(_template.Datafilename))
                {
                    _template.Datafilename = dataPath;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"自动加载Excel失败: {ex.Message}\n路径: {dataPath}\n请手动打开数据文件。",
                    "Excel加载失败",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        else
        {
            // A template that names no data file stays silent; the notice only appears when a
            // named file could not be found.
            if (!string.IsNullOrWhiteSpace(_template.Datafilename))
            {
                MessageBox.Show(
                    $"未找到数据文件。\n原始路径: {_template.Datafilename}\n请手动选择数据文件。",
                    "数据文件未找到",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
    }

    /// <summary>
    /// Search order: the stored path as given, then relative to the template's directory, then its
    /// file name in that directory, then the template's base name with .xlsx or .xls there. After
    /// that, the stored file name and then the base name are searched in the workspace folders.
    /// </summary>
    private string? FindTemplateDataFile(string templatePath, string dataPath)
    {
        foreach (var candidate in GetTemplateDataCandidates(templatePath, dataPath))
        {
            try
            {
                // A relative candidate passed to File.Exists resolves against the process's
                // current directory; any exception skips the candidate.
                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                {
                    return Path.GetFullPath(candidate);
                }
            }
            catch
            {
            }
        }

        var fileName = string.IsNullOrWhiteSpace(dataPath) ? "" : Path.GetFileName(dataPath);
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            var found = FindDataFile(fileName);
            if (found != null)
            {
                return found;
            }
        }

        var templateBaseName = GetTemplateBaseName(templatePath);
        foreach (var ext in new[] { ".xlsx", ".xls" })
        {
            var found = FindDataFile(templateBaseName + ext);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns false for an empty path or any exception, rather than throwing.
    /// </summary>
    private static bool FileExistsSafely(string path)
    {
        try
        {
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    private static IEnumerable<string> GetTemplateDataCandidates(string templatePath, string dataPath)
    {
        var templateDir = Path.GetDirectoryName(templatePath) ?? "";
        var templateBaseName = GetTemplateBaseName(templatePath);

        if (!string.IsNullOrWhiteSpace(dataPath))
        {
            yield return dataPath;
            yield return Path.Combine(templateDir, dataPath);
            var fileName = Path.GetFileName(dataPath);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                yield return Path.Combine(templateDir, fileName);
            }
        }

        yield return Path.Combine(templateDir, templateBaseName + ".xlsx");
        yield return Path.Combine(templateDir, templateBaseName + ".xls");
    }

    /// <summary>
    /// "cheque.template.json" gives "cheque" and "cheque.dtz" gives "cheque", so both formats look
    /// for the same data file names.
    /// </summary>
    private static string GetTemplateBaseName(string templatePath)
    {
        var fileName = Path.GetFileName(templatePath);
        if (IsJsonTemplateFile(fileName))
        {
            return fileName[..^".template.json".Length];
        }

        return Path.GetFileNameWithoutExtension(fileName);
    }

    /// <summary>
    /// A cache entry is valid only when the path key, the last write time and the length all match
    /// the file on disk, so editing the file forces a reread; forceReload skips the check entirely.
    /// </summary>
    private GraphicsList ReadTemplateCached(string path, bool forceReload = false)
    {
        var info = new FileInfo(path);
        if (!forceReload &&
            info.Exists &&
            _templateCache.TryGetValue(path, out var cached) &&
            cached.LastWriteUtc == info.LastWriteTimeUtc &&
            cached.Length == info.Length)
        {
            return cached.Template;
        }

        // Only .dtz files go through the DtzFileReader parser; every other path is read with
        // TemplateFileStore.
        var template = IsDtzTemplateFile(path)
            ? DtzFileReader.ReadDtzFile(path)
            : TemplateFileStore.Load(path);
        RememberTemplateInCache(path, template);
        return template;
    }

    private void RememberTemplateInCache(string path, GraphicsList template)
    {
        // A missing file is stored with MinValue and length 0, but ReadTemplateCached requires the
        // file to exist before reusing an entry, so such an entry is never returned.
        var info = new FileInfo(path);
        _templateCache[path] = new TemplateCacheEntry
        {
            LastWriteUtc = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue,
            Length = info.Exists ? info.Length : 0,
            Template = template
        };
    }

    private void UpdateTemplateInfo()
    {
        if (_template == null)
        {
            _infoTextBox!.Text = "未加载模板";
            return;
        }

        // Fills the info box with the page size in millimetres, the element count, the data source
        // and every field-bound item.
        var (templateWidthMm, templateHeightMm) = GetTemplatePaperMm();
        var info = "模板: " + Path.GetFileName(_templatePath ?? "") + "\n";
        info += $"页面: {templateWidthMm:F1}x{templateHeightMm:F1}mm\n";
        info += $"元素数: {_template.Items.Count}\n";

        if (!string.IsNullOrEmpty(_template.Datafilename))
        {
            info += "数据源: " + _template.Datafilename + "\n";
        }

        info += "\n字段列表:\n";
        foreach (var item in _template.Items)
        {
            // Only items bound to a field are listed, with their positions converted from template
            // units to millimetres.
            if (!string.IsNullOrEmpty(item.Field))
            {
                info += $"  - {item.Field} ({TemplateUnitToMmX(item.Left):F1}mm,{TemplateUnitToMmY(item.Top):F1}mm)\n";
            }
        }

        _infoTextBox!.Text = info;
    }
}
