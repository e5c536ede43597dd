/*
 * Loads a chosen worksheet into the grid, remembers the chosen sheet in the open template, and
 * pushes grid edits back into records or module tables. The sheet is chosen in this order: the
 * template's stored 1-based index, then a selection dialog, then the only sheet. The choice is
 * persisted through SaveSheetIndexToTemplate and SaveCurrentTemplateDataSettings. Typed cell edits
 * and date-picker picks both reach UpdateStandaloneRowFromGrid or UpdateGeneratedRecordFromGrid,
 * which copy row values into a CheckRecord, save it, then write the record back so the grid shows
 * normalised dates and amounts. Expense helpers keep a fixed seven-column layout and pack
 * per-subject amounts into one summary cell.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using OfficeOpenXml;
using PrintApp.Models;
using PrintApp.Services;

namespace PrintApp
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// 加载Excel文件（支持 Sheet 选择）
        /// </summary>
        private void LoadExcel(string path, bool forceSelectSheet = false)
        {
            try
            {
                // 1) 读取所有 Sheet 名称
                var sheetNames = ExcelReader.GetSheetNames(path);

                // 2) 优先从 .dtz 模板的 Datafileindex 读取上次选中的 Sheet（转换为0-based索引）
                string selectedSheet = null;
                // Datafileindex is stored 1-based, so 0 means unset; a stored 3 with a two-sheet
                // workbook fails the range check and falls through to the dialog. When
                // forceSelectSheet is set, the stored index is skipped so the user is asked again.
                if (!forceSelectSheet && _template != null && _template.Datafileindex > 0)
                {
                    int savedIndex = _template.Datafileindex - 1;
                    if (savedIndex >= 0 && savedIndex < sheetNames.Count)
                    {
                        selectedSheet = sheetNames[savedIndex];
                    }
                }

                // 3) 如果 Datafileindex 无效且有多个 Sheet，弹出选择对话框
                if (string.IsNullOrEmpty(selectedSheet) && sheetNames.Count > 1)
                {
                    // The dialog only appears when the workbook has more than one sheet, and the
                    // pick is saved immediately so the next load can skip the prompt.
                    using var dlg = new SheetSelectDialog(sheetNames);
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        selectedSheet = dlg.SelectedSheet;
                        SaveSheetIndexToTemplate(sheetNames, selectedSheet);
                    }
                    else
                    {
                        // Cancelling keeps the previous _excelData, path and grid binding exactly
                        // as they were.
                        return; // 用户取消，不加载数据
                    }
                }
                else if (sheetNames.Count == 1)
                {
                    // A single-sheet workbook is read without asking. With zero sheet names,
                    // selectedSheet stays empty and the fallback below reads the default sheet.
                    selectedSheet = sheetNames[0];
                }

                // 同时兼容：手动菜单“选择Sheet...”应强制弹窗
                if (forceSelectSheet && !string.IsNullOrEmpty(selectedSheet))
                {
                    // A forced load of a one-sheet workbook never reaches the dialog, so its index
                    // is saved here. With several sheets the dialog branch has already saved it,
                    // so this is a second, identical write.
                    SaveSheetIndexToTemplate(sheetNames, selectedSheet);
                }

                // 4) 读取选中的 Sheet
                if (!string.IsNullOrEmpty(selectedSheet))
                {
                    _excelData = ExcelReader.ReadExcelSheet(path, selectedSheet);
                    _selectedSheetName = selectedSheet;
                }
                else
                {
                    // 回退：读取默认第一个 Sheet
                    _excelData = ExcelReader.ReadExcelFile(path);
                    // A null name records that the default-sheet reader was used rather than a
                    // named sheet.
                    _selectedSheetName = null;
                }

                _excelPath = path;
                ConfigureExcelGrid();
                _dataGrid.DataSource = _excelData;
                // The maximum is kept at least 1 so Value = 1 stays legal for an empty sheet.
                // Selector value 1 corresponds to _currentRowIndex 0.
                _rowSelector.Maximum = Math.Max(1, _excelData.Rows.Count);
                _rowSelector.Value = 1;
                _currentRowIndex = 0;

                // 加载Excel后，用实际列名更新模板文本框的按域代码
                if (_template != null && _excelData.Columns.Count > 0)
                {
                    // The template's field codes are rebuilt against the headers actually present.
                    // This is skipped when no template is loaded or the sheet has no columns.
                    var columnNames = new List<string>();
                    foreach (DataColumn col in _excelData.Columns)
                    {
                        columnNames.Add(col.ColumnName);
                    }
                    DtzFileReader.UpdateFieldsFromExcel(_template, columnNames);
                    
                    // 更新模板文本显示
                    UpdateTemplateInfo();
                }

                UpdateStatus();
                _previewPanel.Invalidate();
            }
            catch (Exception ex)
            {
                // Any failure is reported. Fields assigned before the failing step keep their new
                // values, and later steps are skipped.
                MessageBox.Show($"加载Excel失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 菜单事件：选择 Excel Sheet
        /// </summary>
        private void OnChangeSheet(object sender, EventArgs e)
        {
            // Re-reading needs a previously loaded workbook that still exists on disk; the
            // register's database, which _excelPath names while no workbook is loaded, is not one.
            if (string.IsNullOrEmpty(_excelPath) || !IsExcelFile(_excelPath) || !File.Exists(_excelPath))
            {
                MessageBox.Show("请先打开一个 Excel 文件", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            LoadExcel(_excelPath, forceSelectSheet: true);
        }

        /// <summary>
        /// 把选中 Sheet 的序号（从 1 起）写入模板的 Datafileindex 字段并保存模板
        /// </summary>
        private void SaveSheetIndexToTemplate(List<string> sheetNames, string selectedSheet)
        {
            // Without a template path there is nowhere to persist, so the choice lasts only for
            // this session.
            if (string.IsNullOrEmpty(_templatePath) || string.IsNullOrEmpty(selectedSheet))
                return;

            // Converts to the stored 1-based form: the second sheet (idx0 = 1) is written as 2,
            // which LoadExcel turns back into 1 by subtracting one.
            int idx0 = sheetNames.IndexOf(selectedSheet);
            if (idx0 < 0) return;

            // Any exception is swallowed so a failed template write never stops the sheet from
            // loading.
            try
            {
                // 更新模板对象的Datafileindex字段并保存
                if (_template != null)
                {
                    _template.Datafileindex = idx0 + 1;
                    SaveCurrentTemplateDataSettings();
                }
            }
            catch (Exception)
            {
                // 失败不影响主流程
            }
        }

        /// <summary>
        /// Writes the whole template. A .dtz file has its items saved together with the current
        /// column names, and any other format goes through TemplateFileStore. In both cases the
        /// cache entry is then refreshed from the in-memory template.
        /// </summary>
        private void SaveCurrentTemplateFile()
        {
            if (_template == null || string.IsNullOrEmpty(_templatePath))
                return;

            if (IsDtzTemplateFile(_templatePath))
                PrintApp.Services.DtzFileReader.SaveItemsToDtz(_template, _templatePath, GetCurrentColumnNames());
            else
                PrintApp.Services.TemplateFileStore.Save(_template, _templatePath);

            RememberTemplateInCache(_templatePath, _template);
        }

        /// <summary>
        /// For .dtz files only the data-file name and sheet index are rewritten and the items are
        /// left alone. Other formats have no partial update here, so the full template is saved.
        /// </summary>
        private void SaveCurrentTemplateDataSettings()
        {
            if (_template == null || string.IsNullOrEmpty(_templatePath))
                return;

            if (IsDtzTemplateFile(_templatePath))
            {
                if (!string.IsNullOrWhiteSpace(_template.Datafilename))
                    PrintApp.Services.DtzFileReader.UpdateDtzDatafilename(_templatePath, _template.Datafilename);

                // An index of 0 means unset and is never written.
                if (_template.Datafileindex > 0)
                    PrintApp.Services.DtzFileReader.UpdateDtzDatafileindex(_templatePath, _template.Datafileindex);
            }
            else
            {
                PrintApp.Services.TemplateFileStore.Save(_template, _templatePath);
            }

            RememberTemplateInCache(_templatePath, _template);
        }

        /// <summary>
        /// Returns an empty list, not null, when no sheet is loaded.
        /// </summary>
        private List<string> GetCurrentColumnNames()
        {
            var columnNames = new List<string>();
            if (_excelData == null) return columnNames;

            foreach (DataColumn column in _excelData.Columns)
                columnNames.Add(column.ColumnName);

            return columnNames;
        }

        private void DataGrid_SelectionChanged(object sender, EventArgs e)
        {
            if (_dataGrid.SelectedRows.Count > 0)
            {
                _currentRowIndex = _dataGrid.SelectedRows[0].Index;

                // 同步行号选择器
                _suppressSelectionSync = true;
                var maximum = Math.Max(1, _dataGrid.Rows.Count);
                if (_rowSelector.Maximum != maximum)
                {
                    _rowSelector.Maximum = maximum;
                }

                // Clamps the 1-based value into the selector's range. Row index 0 gives 1, and a
                // stale index past a five-row grid is capped at 5.
                _rowSelector.Value = Math.Min(Math.Max(_currentRowIndex + 1, (int)_rowSelector.Minimum), maximum);
                _suppressSelectionSync = false;

                // 如果是注册模板，自动填充左侧输入框
                if (_registeredPrintView != RegisteredPrintView.None)
                {
                    // In registered views the left-hand input fields follow the selected record.
                    LoadRecordToInputs();
                }

                _previewPanel.Invalidate();
            }
            // The status refreshes even when nothing is selected.
            UpdateStatus();
        }

        private void ConfigureExcelGrid()
        {
            // Returns the grid to plain Excel mode. Clearing the columns drops any hand-built
            // registry columns before auto-generation takes over.
            _showingRegistryGrid = false;
            _dataGrid.AutoGenerateColumns = true;
            ClearGridColumns();
            _dataGrid.ReadOnly = true;
            _dataGroup.Text = "Excel 数据";
        }

        private void DataGrid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Flagged refreshes and header cells (index -1) are ignored.
            if (_suppressRegistryRefresh || e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            // Outside the registry grid the rows are bound to _excelData, so edits go through the
            // row-based updaters. The registry grid binds CheckRecord objects directly.
            if (!_showingRegistryGrid)
            {
                if (_registeredPrintView == RegisteredPrintView.None)
                    UpdateStandaloneRowFromGrid(e);
                else
                    UpdateGeneratedRecordFromGrid(e);
                return;
            }

            if (_dataGrid.Rows[e.RowIndex].DataBoundItem is not CheckRecord record)
                return;

            // Only payer and payee name edits trigger a party lookup. Every edit is saved, then
            // the grid and the print data are refreshed.
            var propertyName = _dataGrid.Columns[e.ColumnIndex].DataPropertyName;
            if (propertyName == nameof(CheckRecord.PayerName))
                FillPartyInfo(record, payer: true);
            else if (propertyName == nameof(CheckRecord.PayeeName))
                FillPartyInfo(record, payer: false);

            SyncRegistryGridToStore(save: true);
            _dataGrid.Refresh();
            RefreshRegisteredPrintData();
        }

        private void DataGrid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            if (_registeredPrintView != RegisteredPrintView.None)
            {
                // Registry rows carry their record as the bound item. Preview rows are mapped to
                // printable records by row index.
                var record = _showingRegistryGrid
                    ? _dataGrid.Rows[e.RowIndex].DataBoundItem as CheckRecord
                    : GetPrintableRecordByPreviewIndex(e.RowIndex);

                if (_showingRegistryGrid)
                    SelectRegistryRow(e.RowIndex);
                else
                    SelectPreviewGridRow(e.RowIndex);

                EditRegisteredDataRecord(record);
                return;
            }

            // Outside registered views, only recognised date columns open the picker on
            // double-click.
            if (!IsDateGridColumn(_dataGrid.Columns[e.ColumnIndex]))
                return;

            ShowDatePickerForCell(e.RowIndex, e.ColumnIndex);
        }

        private void ShowDatePickerForCell(int rowIndex, int columnIndex)
        {
            // Indices are checked again because the method is also reached after grid refreshes
            // that may change the row count.
            if (rowIndex < 0 || columnIndex < 0 ||
                rowIndex >= _dataGrid.Rows.Count ||
                columnIndex >= _dataGrid.Columns.Count)
            {
                return;
            }

            var column = _dataGrid.Columns[columnIndex];
            // The picker starts at the cell's current date, or today if the cell has none.
            using var dialog = new DatePickerDialog(ReadGridCellDate(rowIndex, columnIndex));
            dialog.StartPosition = FormStartPosition.Manual;
            dialog.Location = GetDatePickerDialogLocation(rowIndex, columnIndex, dialog.Size);
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;

            // The time part is dropped, so every stored date is at midnight.
            var selectedDate = dialog.SelectedDate.Date;
            _currentRowIndex = rowIndex;

            // A PrintDate edit in the registry goes straight onto the bound record. The store and
            // the print file are synced before the row is reselected.
            if (_showingRegistryGrid && column.DataPropertyName == nameof(CheckRecord.PrintDate))
            {
                if (_dataGrid.Rows[rowIndex].DataBoundItem is CheckRecord record)
                {
                    record.PrintDate = selectedDate;
                    SyncRegistryGridToStore(save: true);
                    _dataGrid.Refresh();
                    RefreshRegisteredPrintData();
                    // Reselection is clamped in case syncing shrank the grid: with 3 rows left and
                    // rowIndex 5, row 2 is selected.
                    SelectRegistryRow(Math.Min(rowIndex, _dataGrid.Rows.Count - 1));
                    LoadRecordToInputs();
                }
                return;
            }

            // Other grids get the value written into the cell, then run the same updater a typed
            // edit would, using synthesized event args, so picker and keyboard edits share one
            // path.
            _dataGrid.Rows[rowIndex].Cells[columnIndex].Value = selectedDate;
            var args = new DataGridViewCellEventArgs(columnIndex, rowIndex);
            if (!_showingRegistryGrid)
            {
                if (_registeredPrintView == RegisteredPrintView.None)
                    UpdateStandaloneRowFromGrid(args);
                else
                    UpdateGeneratedRecordFromGrid(args);

                if (_dataGrid.Rows.Count > 0)
                    SelectPreviewGridRow(Math.Min(rowIndex, _dataGrid.Rows.Count - 1));
            }
        }

        private bool IsDateGridColumn(DataGridViewColumn column)
        {
            // Date columns are recognised by their bound property name. The case-insensitive
            // compare only affects the PrintDate name.
            return string.Equals(column.DataPropertyName, "日期", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column.DataPropertyName, "起始日期", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column.DataPropertyName, "起始时间", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column.DataPropertyName, "截止日期", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column.DataPropertyName, "截止时间", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column.DataPropertyName, nameof(CheckRecord.PrintDate), StringComparison.OrdinalIgnoreCase);
        }

        private Point GetDatePickerDialogLocation(int rowIndex, int columnIndex, Size dialogSize)
        {
            // Places the dialog 2 px below the cell, moves it left if it would pass the right
            // edge, and flips it above the cell if it would pass the bottom. Example: working-area
            // bottom 1040, cell bottom 1000, dialog height 300 gives 1302 > 1040, so y becomes the
            // cell top minus 302.
            var cellRect = _dataGrid.GetCellDisplayRectangle(columnIndex, rowIndex, true);
            var bottomLeft = _dataGrid.PointToScreen(new Point(cellRect.Left, cellRect.Bottom + 2));
            var topLeft = _dataGrid.PointToScreen(new Point(cellRect.Left, cellRect.Top - dialogSize.Height - 2));
            var workingArea = Screen.FromControl(_dataGrid).WorkingArea;

            var x = bottomLeft.X;
            var y = bottomLeft.Y;
            if (x + dialogSize.Width > workingArea.Right)
                x = workingArea.Right - dialogSize.Width;
            if (x < workingArea.Left)
                x = workingArea.Left;
            if (y + dialogSize.Height > workingArea.Bottom)
                y = topLeft.Y;
            if (y < workingArea.Top)
                y = workingArea.Top;

            return new Point(x, y);
        }

        private DateTime ReadGridCellDate(int rowIndex, int columnIndex)
        {
            // Accepts a DateTime or text that parses in the current culture. Null, blank or
            // unparseable values fall back to today.
            var value = _dataGrid.Rows[rowIndex].Cells[columnIndex].Value;
            if (value is DateTime date)
                return date.Date;
            if (DateTime.TryParse(value?.ToString(), out var parsed))
                return parsed.Date;
            return DateTime.Today;
        }

        private void UpdateGeneratedRecordFromGrid(DataGridViewCellEventArgs e)
        {
            if (_excelData == null)
                return;

            // Edits to columns outside the view's editable list stay in the table but are not
            // pushed into the record.
            var columnName = _dataGrid.Columns[e.ColumnIndex].DataPropertyName;
            if (_registeredPrintView == RegisteredPrintView.Deposit && !IsEditableDepositColumn(columnName))
                return;
            if (_registeredPrintView == RegisteredPrintView.Check && !IsEditableCheckColumn(columnName))
                return;
            if (_registeredPrintView == RegisteredPrintView.Settlement && !IsEditableSettlementColumn(columnName))
                return;
            var record = GetPrintableRecordByPreviewIndex(e.RowIndex);

            if (record == null)
                return;

            // Preview rows are assumed to line up one-to-one by index with _excelData rows and the
            // printable records.
            var row = _excelData.Rows[e.RowIndex];
            if (_registeredPrintView == RegisteredPrintView.Deposit)
                ApplyDepositRowToRecord(row, record);
            else if (_registeredPrintView == RegisteredPrintView.Check)
                ApplyCheckRowToRecord(row, record);
            else if (_registeredPrintView == RegisteredPrintView.Settlement)
                ApplySettlementRowToRecord(row, record);
            // The record is saved first, then copied back into the row so date parts and amount
            // text are regenerated. Typing "¥1,200.50" stores 1200.5 on the record and shows
            // "1200.5" in the cell.
            SyncRegistryGridToStore(save: true);

            if (_registeredPrintView == RegisteredPrintView.Deposit)
                ApplyRecordToDepositRow(record, row);
            else if (_registeredPrintView == RegisteredPrintView.Check)
                ApplyRecordToCheckRow(record, row);
            else if (_registeredPrintView == RegisteredPrintView.Settlement)
                ApplyRecordToSettlementRow(record, row);
            LoadRecordToInputs();
            AutoFitDataGridColumns();
            _dataGrid.Refresh();
            _previewPanel.Invalidate();
        }

        private void UpdateStandaloneRowFromGrid(DataGridViewCellEventArgs e)
        {
            // Standalone editing needs both a loaded table and an active module, because the
            // result is saved as that module's table.
            if (_excelData == null || _activeModuleKey == null)
                return;

            var columnName = _dataGrid.Columns[e.ColumnIndex].DataPropertyName;
            var row = _excelData.Rows[e.RowIndex];
            // Voucher cover tables derive their date parts from their own date columns. Other
            // tables split only a 日期 cell that already holds a DateTime.
            if (IsVoucherCoverTable(_excelData) && IsStandaloneDateColumn(columnName))
            {
                ApplyVoucherCoverDateParts(row);
            }
            else if (columnName == "日期" && row["日期"] is DateTime date)
            {
                ApplyDateParts(row, date, false);
            }

            SaveActiveModuleTable();
            AutoFitDataGridColumns();
            _dataGrid.Refresh();
            UpdateStatus();
            _previewPanel.Invalidate();
        }

        private static bool IsEditableCheckColumn(string columnName)
        {
            // Cheque edits map to these six fields only; account and bank columns are not editable
            // in this view.
            return columnName == "日期" ||
                   columnName == "出票人" ||
                   columnName == "收款人" ||
                   columnName == "金额" ||
                   columnName == "用途" ||
                   columnName == "票据号码";
        }

        private static bool IsEditableDepositColumn(string columnName)
        {
            // Deposit edits cover both parties' names, accounts and banks. The payer bank uses
            // 开户银行 and the payee bank uses 开户行, matching the columns read and written below.
            return columnName == "日期" ||
                   columnName == "出票人" ||
                   columnName == "出票人账号" ||
                   columnName == "出票人开户银行" ||
                   columnName == "收款人" ||
                   columnName == "收款人账号" ||
                   columnName == "收款人开户行" ||
                   columnName == "金额" ||
                   columnName == "票据号码";
        }

        private static bool IsEditableSettlementColumn(string columnName)
        {
            // Both bank spellings are accepted for each party, so either template layout is
            // editable.
            return columnName == "日期" ||
                   columnName == "申请人" ||
                   columnName == "申请人账号" ||
                   columnName == "申请人开户行" ||
                   columnName == "申请人开户银行" ||
                   columnName == "收款人" ||
                   columnName == "收款人账号" ||
                   columnName == "收款人开户行" ||
                   columnName == "收款人开户银行" ||
                   columnName == "金额" ||
                   columnName == "用途" ||
                   columnName == "经办人姓名" ||
                   columnName == "证件号码" ||
                   columnName == "手机号" ||
                   columnName == "业务标记";
        }

        private void ApplyDepositRowToRecord(DataRow row, CheckRecord record)
        {
            // A date cell that is not a DateTime leaves the record's PrintDate unchanged.
            if (row["日期"] is DateTime date)
                record.PrintDate = date;

            record.PayerName = RowText(row, "出票人");
            record.PayerAccount = RowText(row, "出票人账号");
            record.PayerBank = RowText(row, "出票人开户银行");
            record.PayeeName = RowText(row, "收款人");
            record.PayeeAccount = RowText(row, "收款人账号");
            record.PayeeBank = RowText(row, "收款人开户行");
            record.TicketNumber = RowText(row, "票据号码");

            // Strips both currency-symbol forms and thousands separators, so "￥3,000" becomes
            // "3000". Empty text sets the amount to 0. Parsing is tried in the invariant culture,
            // then the current one, and text neither accepts leaves the previous Amount untouched.
            var amountText = RowText(row, "金额").Replace("¥", "").Replace("￥", "").Replace(",", "").Trim();
            if (amountText.Length == 0)
            {
                record.Amount = 0;
            }
            else if (decimal.TryParse(amountText, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal amount) ||
                     decimal.TryParse(amountText, out amount))
            {
                record.Amount = amount;
            }

            // Party details are filled only after both names are assigned, so the lookups see the
            // edited names.
            FillPartyInfo(record, payer: true);
            FillPartyInfo(record, payer: false);
        }

        private void ApplyCheckRowToRecord(DataRow row, CheckRecord record)
        {
            if (row["日期"] is DateTime date)
                record.PrintDate = date;

            // The cheque mapping reads no account or bank columns; those record fields keep their
            // existing values apart from what the party fill sets.
            record.PayerName = RowText(row, "出票人");
            record.PayeeName = RowText(row, "收款人");
            record.Purpose = RowText(row, "用途");
            record.TicketNumber = RowText(row, "票据号码");

            var amountText = RowText(row, "金额").Replace("¥", "").Replace("￥", "").Replace(",", "").Trim();
            if (amountText.Length == 0)
            {
                record.Amount = 0;
            }
            else if (decimal.TryParse(amountText, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal amount) ||
                     decimal.TryParse(amountText, out amount))
            {
                record.Amount = amount;
            }

            FillPartyInfo(record, payer: true);
            FillPartyInfo(record, payer: false);
        }

        private void ApplySettlementRowToRecord(DataRow row, CheckRecord record)
        {
            if (row["日期"] is DateTime date)
                record.PrintDate = date;

            record.PayerName = RowText(row, "申请人");
            record.PayerAccount = RowText(row, "申请人账号");
            // When both bank spellings are present, 开户行 wins over 开户银行.
            record.PayerBank = FirstNonEmpty(RowText(row, "申请人开户行"), RowText(row, "申请人开户银行"));
            record.PayeeName = RowText(row, "收款人");
            record.PayeeAccount = RowText(row, "收款人账号");
            record.PayeeBank = FirstNonEmpty(RowText(row, "收款人开户行"), RowText(row, "收款人开户银行"));
            record.Purpose = RowText(row, "用途");
            record.HandlerName = RowText(row, "经办人姓名");
            record.HandlerIdNumber = RowText(row, "证件号码");
            record.HandlerPhone = RowText(row, "手机号");
            record.SettlementMark = RowText(row, "业务标记");

            var amountText = RowText(row, "金额").Replace("¥", "").Replace("￥", "").Replace(",", "").Trim();
            if (amountText.Length == 0)
            {
                record.Amount = 0;
            }
            else if (decimal.TryParse(amountText, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal amount) ||
                     decimal.TryParse(amountText, out amount))
            {
                record.Amount = amount;
            }

            FillPartyInfo(record, payer: true);
            FillPartyInfo(record, payer: false);
        }

        private static void ApplyRecordToDepositRow(CheckRecord record, DataRow row)
        {
            // Every column is written unconditionally here, so the table must contain all of them;
            // a missing column makes the DataRow indexer throw.
            row["日期"] = record.PrintDate.Date;
            ApplyDateParts(row, record.PrintDate, false);
            row["出票人"] = record.PayerName;
            row["出票人账号"] = record.PayerAccount;
            row["出票人开户银行"] = record.PayerBank;
            row["收款人"] = record.PayeeName;
            row["收款人账号"] = record.PayeeAccount;
            row["收款人开户行"] = record.PayeeBank;
            row["金额"] = FormatGridAmount(record.Amount);
            row["票据号码"] = record.TicketNumber;
        }

        private static void ApplyRecordToCheckRow(CheckRecord record, DataRow row)
        {
            row["日期"] = record.PrintDate.Date;
            // The cheque layout writes 日期, 收款人, 金额 and 用途 unconditionally, while 出票人 and 票据号码 are
            // written only if the table has them.
            ApplyDateParts(row, record.PrintDate, true);
            row["收款人"] = record.PayeeName;
            row["金额"] = FormatGridAmount(record.Amount);
            row["用途"] = record.Purpose;
            SetRowValueIfExists(row, "出票人", record.PayerName);
            SetRowValueIfExists(row, "票据号码", record.TicketNumber);
        }

        private static void ApplyRecordToSettlementRow(CheckRecord record, DataRow row)
        {
            row["日期"] = record.PrintDate.Date;
            ApplyDateParts(row, record.PrintDate, false);
            SetRowValueIfExists(row, "申请人", record.PayerName);
            SetRowValueIfExists(row, "申请人账号", record.PayerAccount);
            SetRowValueIfExists(row, "申请人开户行", record.PayerBank);
            // Both bank spellings get the same value, so whichever column the template uses is
            // filled.
            SetRowValueIfExists(row, "申请人开户银行", record.PayerBank);
            SetRowValueIfExists(row, "收款人", record.PayeeName);
            SetRowValueIfExists(row, "收款人账号", record.PayeeAccount);
            SetRowValueIfExists(row, "收款人开户行", record.PayeeBank);
            SetRowValueIfExists(row, "收款人开户银行", record.PayeeBank);
            SetRowValueIfExists(row, "金额", FormatGridAmount(record.Amount));
            SetRowValueIfExists(row, "用途", record.Purpose);
            SetRowValueIfExists(row, "经办人姓名", record.HandlerName);
            SetRowValueIfExists(row, "证件号码", record.HandlerIdNumber);
            SetRowValueIfExists(row, "手机号", record.HandlerPhone);
            SetRowValueIfExists(row, "业务标记", record.SettlementMark);
        }

        private static string FirstNonEmpty(params string[] values)
        {
            // Returns the first value that is not null or whitespace, or "" when every value is
            // blank.
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
        }

        private static string FormatGridAmount(decimal amount)
        {
            // Zero shows as an empty cell. Whole amounts print without decimals (1200.00 becomes
            // "1200"), and other amounts drop trailing zeros (12.50 becomes "12.5").
            if (amount == 0)
                return "";
            if (amount == decimal.Truncate(amount))
                return amount.ToString("0", CultureInfo.InvariantCulture);
            return amount.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static void SetRowValueIfExists(DataRow row, string columnName, object value)
        {
            // Absent columns are skipped silently, so one writer can serve tables with different
            // layouts.
            if (row.Table.Columns.Contains(columnName))
                row[columnName] = value;
        }

        private static void EnsureExpenseDataColumns(DataTable table)
        {
            // Placeholder names Column1 to Column6 and Column9 are mapped to the fixed expense
            // headers. This method is called on every read and write, so each step must leave an
            // already-normalised table unchanged.
            RenameColumnIfExists(table, "Column1", "项目");
            RenameColumnIfExists(table, "Column2", "报账单位");
            RenameColumnIfExists(table, "Column3", "报销金额");
            RenameColumnIfExists(table, "Column4", "未付款金额");
            RenameColumnIfExists(table, "Column5", "实际付款金额");
            RenameColumnIfExists(table, "Column6", "支付令");
            RenameColumnIfExists(table, "Column9", "科目");

            // Alias headers for the unpaid amount are reconciled against 未付款金额 before any missing
            // columns are added.
            RemoveAliasColumn(table, "未报销金额", "未付款金额");
            RemoveAliasColumn(table, "挂账金额", "未付款金额");

            var orderedColumns = new[] { "项目", "报账单位", "报销金额", "未付款金额", "实际付款金额", "支付令", "科目" };
            foreach (var column in orderedColumns)
            {
                if (!table.Columns.Contains(column))
                    table.Columns.Add(column);
            }

            foreach (var legacyColumn in new[] { "同城转账", "支付方式", "Column7", "Column8" })
            {
                if (table.Columns.Contains(legacyColumn))
                    table.Columns.Remove(legacyColumn);
            }

            // Setting ordinals in array order makes these seven the leading columns; any extra
            // columns keep their places after them.
            for (var index = 0; index < orderedColumns.Length; index++)
                table.Columns[orderedColumns[index]].SetOrdinal(index);

            foreach (DataRow row in table.Rows)
            {
                // An empty payment-order cell is filled with the paid amount, so the two agree for
                // older rows.
                if (string.IsNullOrWhiteSpace(row["支付令"]?.ToString()))
                    row["支付令"] = row["实际付款金额"]?.ToString() ?? "";

                // An unpaid amount that parses as zero is shown blank, matching how
                // ApplyExpenseEntry writes it.
                if (TryParseExpenseAmount(row["未付款金额"]?.ToString(), out var unpaid) && unpaid == 0)
                    row["未付款金额"] = "";
            }
        }

        private static void RenameColumnIfExists(DataTable table, string currentName, string targetName)
        {
            // The rename is skipped when the target name already exists, which avoids a
            // duplicate-name error and keeps the existing column's data.
            if (!table.Columns.Contains(currentName) || table.Columns.Contains(targetName))
                return;
            table.Columns[currentName].ColumnName = targetName;
        }

        private static DataTable CreateExpenseDataTable(string tableName)
        {
            // Produces a table with exactly the seven expense columns and no rows.
            var table = new DataTable(tableName);
            EnsureExpenseDataColumns(table);
            return table;
        }

        private ExpenseEntryData ReadExpenseEntry(DataRow row)
        {
            EnsureExpenseDataColumns(row.Table);
            // The unit name comes from the row, or from GuessExpenseUnitName when the cell is
            // blank.
            var data = new ExpenseEntryData
            {
                UnitName = FirstNonEmpty(RowText(row, "报账单位"), GuessExpenseUnitName())
            };

            if (TryParseExpenseAmount(RowText(row, "未付款金额"), out var unpaid))
                data.UnpaidAmount = unpaid;

            var amountMap = ParseExpenseSubjectSummary(RowText(row, "科目"));
            // Every default and optional subject gets an entry, with 0 when the summary does not
            // mention it, so the editor always shows the full list.
            data.Subjects = DefaultExpenseSubjects.Concat(OptionalExpenseSubjects).Select(subject => new ExpenseSubjectAmount
            {
                Subject = subject,
                Amount = amountMap.TryGetValue(subject, out var amount) ? amount : 0
            }).ToList();

            // Subjects found in the summary but not in the standard lists are appended with their
            // amounts, so they are kept.
            foreach (var pair in amountMap)
            {
                if (!data.Subjects.Any(s => string.Equals(s.Subject, pair.Key, StringComparison.OrdinalIgnoreCase)))
                    data.Subjects.Add(new ExpenseSubjectAmount { Subject = pair.Key, Amount = pair.Value });
            }

            return data;
        }

        private string GuessExpenseUnitName()
        {
            // Takes the first non-blank unit name in the loaded sheet that does not look like a
            // numeric code.
            if (_excelData != null && _excelData.Columns.Contains("报账单位"))
            {
                foreach (DataRow existingRow in _excelData.Rows)
                {
                    var candidate = RowText(existingRow, "报账单位");
                    if (!string.IsNullOrWhiteSpace(candidate) && !IsLikelyNumericCode(candidate))
                        return candidate;
                }
            }

            // Falls back to the name of the folder holding the template's data file:
            // "reports/UnitA/data.xlsx" gives "UnitA". With no data file name, the result is "".
            var dataFileName = _template?.Datafilename ?? "";
            var dataFolder = string.IsNullOrWhiteSpace(dataFileName) ? "" : Path.GetDirectoryName(dataFileName);
            if (!string.IsNullOrWhiteSpace(dataFolder))
                return Path.GetFileName(dataFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? "";

            return "";
        }

        private static bool IsLikelyNumericCode(string value)
        {
            value = value.Trim();
            // Only digits, hyphens, underscores and spaces count, so "0101-02" is treated as a
            // code, while blank text is not.
            return value.Length > 0 && value.All(c => char.IsDigit(c) || c == '-' || c == '_' || c == ' ');
        }

        private static void ApplyExpenseEntry(DataRow row, ExpenseEntryData data)
        {
            EnsureExpenseDataColumns(row.Table);
            // Only subjects with a name and a positive amount count toward the total.
            var entries = data.Subjects.Where(s => !string.IsNullOrWhiteSpace(s.Subject) && s.Amount > 0).ToList();
            var total = entries.Sum(s => s.Amount);
            // Unpaid is clamped to the range 0 to total. Subjects of 300 and 200 with unpaid 120
            // give total 500 and paid 380. With unpaid 800, unpaid becomes 500 and paid becomes 0,
            // which shows as a blank cell.
            var unpaid = Math.Min(Math.Max(0, data.UnpaidAmount), total);
            var paid = Math.Max(0, total - unpaid);

            var totalText = FormatGridAmount(total);
            var unpaidText = unpaid > 0 ? FormatGridAmount(unpaid) : "";
            var paidText = FormatGridAmount(paid);

            SetRowValueIfExists(row, "项目", "报账");
            SetRowValueIfExists(row, "报账单位", data.UnitName);
            SetRowValueIfExists(row, "报销金额", totalText);
            SetRowValueIfExists(row, "未付款金额", unpaidText);
            SetRowValueIfExists(row, "实际付款金额", paidText);
            // The payment-order column always mirrors the paid amount.
            SetRowValueIfExists(row, "支付令", paidText);
            SetRowValueIfExists(row, "科目", BuildExpenseSubjectSummary(entries, total));
        }

        private static string BuildExpenseSubjectSummary(IReadOnlyList<ExpenseSubjectAmount> entries, decimal total)
        {
            // Returns "" when there are no entries. Otherwise it writes one "subject amount" line
            // per entry plus a final 汇总 line, joined by the platform newline: "A 300", "B 200",
            // "汇总 500".
            if (entries.Count == 0)
                return "";

            var lines = entries.Select(entry => $"{entry.Subject} {FormatGridAmount(entry.Amount)}").ToList();
            lines.Add($"汇总 {FormatGridAmount(total)}");
            return string.Join(Environment.NewLine, lines);
        }
    }
}
