using System;
using System.Data;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PrintApp.Models;
using PrintApp.Services;

namespace PrintApp
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Fills the payer or payee input fields from a party picked in a dialog; the payer flag
        /// chooses both the source list and the target fields.
        /// </summary>
        private void SelectParty(bool payer)
        {
            // The current inputs are recorded before Load rereads the store, so the party list
            // below comes from fresh data.
            SaveInputRecord(false);
            _checkRegistryStore.Load();
            var parties = payer ? _checkRegistryStore.Data.Payers : _checkRegistryStore.Data.Payees;
            // With no parties stored, an information box replaces the dialog and the fields stay
            // untouched.
            if (parties.Count == 0)
            {
                MessageBox.Show(
                    payer ? "暂无出票人资料。请先进入“资料维护”添加出票人。" : "暂无收款人资料。请先进入“资料维护”添加收款人。",
                    "资料为空",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            using (var dialog = new PartySelectDialog(payer ? "选择出票人" : "选择收款人", parties))
            {
                // Cancelling, or confirming with nothing selected, returns without changing any
                // field.
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedParty == null)
                {
                    return;
                }

                if (payer)
                {
                    _inputPayerName.Text = dialog.SelectedParty.Name;
                    _inputPayerAccount.Text = dialog.SelectedParty.Account;
                    _inputPayerBank.Text = dialog.SelectedParty.Bank;
                }
                else
                {
                    _inputPayeeName.Text = dialog.SelectedParty.Name;
                    _inputPayeeAccount.Text = dialog.SelectedParty.Account;
                    _inputPayeeBank.Text = dialog.SelectedParty.Bank;
                }

                // The new field values are recorded, then LoadRecordToInputs redraws the fields
                // from the current record.
                SaveInputRecord(false);
                LoadRecordToInputs();
            }
        }

        /// <summary>
        /// Opens the party maintenance dialog at the given tab; any data rebuild happens only when
        /// the dialog closes with OK.
        /// </summary>
        private void OpenPartyManager(int initialTabIndex = 0)
        {
            // Inputs are recorded only when the registry grid is showing with a registered view
            // active.
            if (_showingRegistryGrid && _registeredPrintView != RegisteredPrintView.None)
            {
                SaveInputRecord(false);
            }

            using (var dialog = new PartyManageDialog(_checkRegistryStore, initialTabIndex))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // The dialog may have changed the store, so it is reloaded and the editable record
                // list is rebuilt from it. This discards the previous in-memory list.
                _checkRegistryStore.Load();
                if (_showingRegistryGrid)
                {
                    // CreateEditableRecords returns a new list object, so BindRegistryGrid sees a
                    // different reference and rebinds the grid to it.
                    _registeredRecords = _checkRegistryStore.CreateEditableRecords();
                    BindRegistryGrid();
                    LoadRecordToInputs();
                    RefreshRegisteredPrintData();
                }
                // Status is updated whether or not the registry grid is showing.
                UpdateRegistryStatus();
            }
        }

        /// <summary>
        /// Switches the grid to registry mode, optionally loading a registered view first (None
        /// falls back to Check), and always ends with at least one editable record.
        /// </summary>
        private void ShowRegistryGrid(bool loadDefaultView = true)
        {
            if (loadDefaultView)
            {
                LoadRegisteredView(_registeredPrintView == RegisteredPrintView.None ? RegisteredPrintView.Check : _registeredPrintView, promptForEntry: false);
            }

            // The store is reloaded only when there are no records yet; the list is rebuilt from
            // the store in either case.
            if (_registeredRecords == null || _registeredRecords.Count == 0)
            {
                _checkRegistryStore.Load();
            }

            _registeredRecords = _checkRegistryStore.CreateEditableRecords();
            // An empty store still yields one blank record dated today, so the grid and input
            // fields always have a row to work on. Nothing is saved here.
            if (_registeredRecords.Count == 0)
            {
                _registeredRecords.Add(new CheckRecord
                {
                    PrintDate = DateTime.Today
                });
            }

            // The flag must be set before BindRegistryGrid, which returns at once while it is
            // false.
            _showingRegistryGrid = true;
            BindRegistryGrid();
            LoadRecordToInputs();
            UpdateRegistryStatus();
        }

        /// <summary>
        /// Rebuilds the registry columns on every call and binds _registeredRecords. Layout is
        /// resumed in finally, so it is resumed even when configuration throws.
        /// </summary>
        private void BindRegistryGrid()
        {
            if (!_showingRegistryGrid)
            {
                return;
            }

            _dataGrid.SuspendLayout();
            try
            {
                ConfigureRegistryGridColumns();
                // DataSource is assigned only when the list object has changed, for example after
                // CreateEditableRecords produced a new list.
                if (!ReferenceEquals(_dataGrid.DataSource, _registeredRecords))
                {
                    _dataGrid.DataSource = _registeredRecords;
                }
                _dataGrid.ReadOnly = false;
                SyncRowSelectorWithGrid();
            }
            finally
            {
                _dataGrid.ResumeLayout();
            }
            _dataGroup.Text = "数据录入（当前模板对应：" + GetRegisteredViewName(_registeredPrintView) + "表）";
        }

        private void BindGeneratedSheetGrid(RegisteredPrintView view)
        {
            // Clearing the flag makes registry-only paths such as BindRegistryGrid and
            // DeleteRegistryRecords do nothing while a sheet is shown.
            _showingRegistryGrid = false;
            // Binding selects the grid's first row; the caller's current row is kept.
            var currentRowIndex = _currentRowIndex;
            _dataGrid.SuspendLayout();
            try
            {
                // AutoGenerateColumns is turned on before DataSource is assigned, so the new
                // columns are generated from _excelData's fields.
                _dataGrid.AutoGenerateColumns = true;
                ClearGridColumns();
                _dataGrid.DataSource = _excelData;
                // Editability is set before widths. ConfigureGeneratedDateColumns, called inside
                // it, replaces date columns with fixed-width calendar columns that
                // ApplyFixedColumnWidths then resizes.
                ConfigureGeneratedGridEditability(view);
                // The saved index is restored after binding, so the selector is synced to the
                // caller's row and not to row 0.
                _currentRowIndex = currentRowIndex;
                SyncRowSelectorWithGrid();
                ApplyFixedColumnWidths();
            }
            finally
            {
                _dataGrid.ResumeLayout();
            }
            _dataGroup.Text = "生成数据表：" + GetRegisteredViewName(view);
        }

        /// <summary>
        /// Mono keeps an in-cell edit and the old columns' sideways scroll across Columns.Clear and
        /// then fails on them, so the edit is dropped and the row scrolled back to its start first.
        /// Mono scrolls fully back only when the current cell moves to the column at display index 0,
        /// which is shown for that (the columns are cleared next).
        /// </summary>
        private void ClearGridColumns()
        {
            _dataGrid.CancelEdit();
            var row = _dataGrid.CurrentRow;
            var firstColumn = _dataGrid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).FirstOrDefault();
            if (row != null && firstColumn != null)
            {
                firstColumn.Visible = true;
                // Clearing first makes the next assignment a real move, even when the current cell
                // already sits in that column.
                _dataGrid.CurrentCell = null;
                _dataGrid.CurrentCell = row.Cells[firstColumn.Index];
            }
            _dataGrid.Columns.Clear();
        }

        /// <summary>
        /// Sets per-column editability for a generated sheet. Only Deposit, Check and Settlement
        /// views allow edits; any other view leaves the whole grid read-only.
        /// </summary>
        private void ConfigureGeneratedGridEditability(RegisteredPrintView view)
        {
            var depositEditable = view == RegisteredPrintView.Deposit;
            var checkEditable = view == RegisteredPrintView.Check;
            var settlementEditable = view == RegisteredPrintView.Settlement;
            _dataGrid.ReadOnly = !depositEditable && !checkEditable && !settlementEditable;
            foreach (DataGridViewColumn column in _dataGrid.Columns)
            {
                var name = column.DataPropertyName;
                // && binds tighter than ||, so each view tests only its own rule. Example: in the
                // Deposit view, "金额" is editable and "列3" is not; in the Check view,
                // IsEditableCheckColumn alone decides.
                var editable = depositEditable && name != "列3"
                    || checkEditable && IsEditableCheckColumn(name)
                    || settlementEditable && IsEditableSettlementColumn(name);
                column.ReadOnly = !editable;
                if (name == "年" || name == "月" || name == "日")
                {
                    column.Visible = false;
                }
                // The status column is forced read-only and first after the editability test, so
                // it overrides the result for that column.
                if (name == "状态")
                {
                    column.ReadOnly = true;
                    column.DisplayIndex = 0;
                }
                if (editable)
                {
                    // Editable columns get the pale yellow background that marks cells the user
                    // may change.
                    column.DefaultCellStyle.BackColor = Color.FromArgb(255, 251, 235);
                }
            }
            DisableDataGridSorting();
            // Date columns are replaced only after ReadOnly and Visible are set, because
            // ConfigureGeneratedDateColumn copies both from the old column.
            ConfigureGeneratedDateColumns();
            // ConfigureGeneratedDateColumn moves "日期" to display index 0, pushing status to 1.
            // This call puts status back in front, so a sheet with both shows status, then date.
            PositionStatusColumn();
        }

        /// <summary>
        /// Marks every current column not sortable, so clicking a header cannot reorder rows.
        /// </summary>
        private void DisableDataGridSorting()
        {
            if (_dataGrid == null)
            {
                return;
            }

            foreach (DataGridViewColumn column in _dataGrid.Columns)
            {
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
        }

        private void PositionStatusColumn()
        {
            var statusColumn = FindGridColumn("状态");
            // Hidden status columns keep their display position.
            if (statusColumn != null && statusColumn.Visible)
            {
                statusColumn.DisplayIndex = 0;
            }
        }

        /// <summary>
        /// Prepares a sheet shown without a registered view. The nine date-part columns are hidden
        /// and read-only, every other column is editable, and date columns become calendar columns
        /// before widths are fitted.
        /// </summary>
        private void ConfigureStandaloneDateGrid()
        {
            _dataGrid.SuspendLayout();
            try
            {
                _dataGrid.ReadOnly = false;
                foreach (DataGridViewColumn column in _dataGrid.Columns)
                {
                    var name = column.DataPropertyName;
                    if (IsHiddenDatePartColumn(name))
                    {
                        column.Visible = false;
                        column.ReadOnly = true;
                        continue;
                    }

                    column.ReadOnly = false;
                    if (IsStandaloneDateColumn(name))
                    {
                        column.DefaultCellStyle.BackColor = Color.FromArgb(255, 251, 235);
                    }
                }

                ConfigureGeneratedDateColumns();
                PositionVoucherCoverDateColumns();
                AutoFitDataGridColumns();
            }
            finally
            {
                _dataGrid.ResumeLayout();
            }
        }

        /// <summary>
        /// Each of the five names is replaced only if the grid has a column with that data
        /// property; missing ones are skipped.
        /// </summary>
        private void ConfigureGeneratedDateColumns()
        {
            foreach (var columnName in new[] { "日期", "起始时间", "截止时间", "起始日期", "截止日期" })
            {
                ConfigureGeneratedDateColumn(columnName);
            }
        }

        /// <summary>
        /// Swaps a text column for a CalendarColumn at the same position, keeping only ReadOnly and
        /// Visible. Width, format and background are set anew, and the background reflects the kept
        /// ReadOnly.
        /// </summary>
        private void ConfigureGeneratedDateColumn(string columnName)
        {
            var oldColumn = FindGridColumn(columnName);
            if (oldColumn == null)
            {
                return;
            }

            var index = oldColumn.Index;
            var readOnly = oldColumn.ReadOnly;
            var visible = oldColumn.Visible;
            // The old column is removed before the new one is added, because both share the same
            // Name.
            _dataGrid.Columns.Remove(oldColumn);

            var calendarColumn = new CalendarColumn
            {
                Name = columnName,
                HeaderText = columnName,
                DataPropertyName = columnName,
                Width = 110,
                ReadOnly = readOnly,
                Visible = visible
            };
            calendarColumn.DefaultCellStyle.Format = "yyyy-MM-dd";
            calendarColumn.DefaultCellStyle.BackColor = readOnly ? Color.White : Color.FromArgb(255, 251, 235);

            // After removal, Count is at least the old index, so the column returns to its former
            // slot. Example: the last of six columns has index 5; removal leaves Count 5, and
            // Insert at 5 appends it.
            _dataGrid.Columns.Insert(Math.Min(index, _dataGrid.Columns.Count), calendarColumn);
            if (columnName == "日期")
            {
                // The date column is always moved first in display order; callers that want status
                // first reposition it afterwards.
                calendarColumn.DisplayIndex = 0;
            }
        }

        /// <summary>
        /// For voucher cover tables only, places the start-date column second and the end-date
        /// column third. The "时间" names are preferred over the "日期" names when both exist.
        /// </summary>
        private void PositionVoucherCoverDateColumns()
        {
            if (_excelData == null || !IsVoucherCoverTable(_excelData))
            {
                return;
            }

            var startColumn = FindGridColumn("起始时间") ?? FindGridColumn("起始日期");
            var endColumn = FindGridColumn("截止时间") ?? FindGridColumn("截止日期");

            if (startColumn != null)
            {
                // Clamping keeps small grids valid. Example: with two columns, the end column gets
                // DisplayIndex Math.Min(2, 1) = 1.
                startColumn.DisplayIndex = Math.Min(1, _dataGrid.Columns.Count - 1);
            }

            if (endColumn != null)
            {
                endColumn.DisplayIndex = Math.Min(2, _dataGrid.Columns.Count - 1);
            }
        }

        /// <summary>
        /// Matches exact, case-sensitive names of the year, month and day part columns for plain,
        /// start and end dates: nine names in all.
        /// </summary>
        private static bool IsHiddenDatePartColumn(string columnName)
        {
            return columnName == "年" || columnName == "月" || columnName == "日"
                || columnName == "开始年" || columnName == "开始月" || columnName == "开始日"
                || columnName == "结束年" || columnName == "结束月" || columnName == "结束日";
        }

        /// <summary>
        /// Lists the same five date names that ConfigureGeneratedDateColumns converts to calendar
        /// columns.
        /// </summary>
        private static bool IsStandaloneDateColumn(string columnName)
        {
            return columnName == "日期" || columnName == "起始日期" || columnName == "截止日期" || columnName == "起始时间" || columnName == "截止时间";
        }

        /// <summary>
        /// Sets fixed widths from sampled content. Auto-sizing is turned off at grid and column
        /// level, because an active auto-size mode would override the Width assigned here.
        /// </summary>
        private void ApplyFixedColumnWidths()
        {
            if (_dataGrid == null || _dataGrid.Columns.Count == 0)
            {
                return;
            }

            _dataGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _dataGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            _dataGrid.RowTemplate.Height = ScaleForDpi(34);
            foreach (DataGridViewColumn column in _dataGrid.Columns)
            {
                // Hidden columns keep whatever width they had.
                if (!column.Visible)
                {
                    continue;
                }

                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
                column.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
                // The minimum width comes from ScaleForDpi(48), separate from the per-name
                // minimums used when computing Width.
                column.MinimumWidth = ScaleForDpi(48);
                column.Width = GetSampledGridColumnWidth(column);
            }
        }

        /// <summary>
        /// Uses the same sampled fixed widths instead of any auto-size mode.
        /// </summary>
        private void AutoFitDataGridColumns()
        {
            ApplyFixedColumnWidths();
        }

        /// <summary>
        /// Recolours every data row on each call. Voided rows get the red palette, and all other
        /// rows reset to Color.Empty so they inherit grid defaults again, clearing colours left
        /// from an earlier run.
        /// </summary>
        private void ApplyVoidedRowStyles()
        {
            if (_dataGrid == null || _dataGrid.Rows.Count == 0)
            {
                return;
            }

            var voidedBackColor = Color.FromArgb(254, 226, 226);
            var voidedForeColor = Color.FromArgb(185, 28, 28);
            var voidedSelectionBackColor = Color.FromArgb(248, 113, 113);

            foreach (DataGridViewRow row in _dataGrid.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }

                if (IsVoidedGridRow(row))
                {
                    row.DefaultCellStyle.BackColor = voidedBackColor;
                    row.DefaultCellStyle.ForeColor = voidedForeColor;
                    row.DefaultCellStyle.SelectionBackColor = voidedSelectionBackColor;
                    row.DefaultCellStyle.SelectionForeColor = Color.White;
                    // Columns.Contains matches the column Name. Registry columns are named by
                    // property ("Status"), so this write happens only on grids with a column named
                    // "状态", such as generated sheets.
                    if (_dataGrid.Columns.Contains("状态"))
                    {
                        row.Cells["状态"].Value = "作废";
                    }
                }
                else
                {
                    row.DefaultCellStyle.BackColor = Color.Empty;
                    row.DefaultCellStyle.ForeColor = Color.Empty;
                    row.DefaultCellStyle.SelectionBackColor = Color.Empty;
                    row.DefaultCellStyle.SelectionForeColor = Color.Empty;
                }
            }
        }

        /// <summary>
        /// Checks three sources in order: a bound CheckRecord's IsVoided flag, then a bound
        /// DataRow's "状态" field, then any cell whose data property is "状态". The text comparisons
        /// ignore case.
        /// </summary>
        private static bool IsVoidedGridRow(DataGridViewRow row)
        {
            if (row.DataBoundItem is CheckRecord record)
            {
                return record.IsVoided;
            }

            if (row.DataBoundItem is DataRowView dataRowView && dataRowView.Row.Table.Columns.Contains("状态"))
            {
                // A DBNull field converts to an empty string, so it counts as not voided.
                return string.Equals(dataRowView.Row["状态"]?.ToString(), "作废", StringComparison.OrdinalIgnoreCase);
            }

            return row.Cells
                .Cast<DataGridViewCell>()
                .Any(cell => string.Equals(cell.OwningColumn?.DataPropertyName, "状态", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(cell.Value?.ToString(), "作废", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gives the unscaled lower width bound for a column, keyed by data property name, or by
        /// header text when that is blank. Registry property names and sheet field names share
        /// entries; unknown names get 110.
        /// </summary>
        private static int GetGridColumnMinimumWidth(DataGridViewColumn column)
        {
            var name = string.IsNullOrWhiteSpace(column.DataPropertyName) ? column.HeaderText : column.DataPropertyName;
            return name switch
            {
                "状态" or "Status" => 80,
                "日期" or "PrintDate" => 120,
                "起始日期" or "起始时间" or "截止日期" or "截止时间" => 132,
                "金额" or "Amount" => 100,
                "票据号码" or "TicketNumber" => 160,
                "用途" or "Purpose" => 180,
                "PayeeName" or "收款人" => 230,
                "PayerName" or "出票人" => 230,
                "PayeeAccount" or "收款人账号" => 190,
                "PayerAccount" or "出票人账号" => 190,
                "收款人开户行" or "PayeeBank" => 260,
                "PayerBank" or "出票人开户银行" => 260,
                "申请人" => 230,
                "申请人账号" => 190,
                "申请人开户行" or "申请人开户银行" => 260,
                "单位名称" => 220,
                "项目" => 90,
                "报账单位" => 220,
                "实际付款金额" or "报销金额" or "同城转账" or "支付令" or "未付款金额" => 110,
                "支付方式" => 110,
                "科目" => 260,
                "第几册" or "共几册" => 90,
                "起讫号数" => 180,
                "凭证张数" or "附件张数" => 110,
                "保管" or "复核" or "装订" => 90,
                _ => 110
            };
        }

        /// <summary>
        /// Starts from the header text width plus padding, then widens to the widest non-empty cell
        /// among the first 80 rows, and clamps to the per-name bounds. Example with scaled values
        /// min 120, max 150 and padding 28: a header measuring 40 gives 68; a cell measuring 130
        /// gives 158 ≥ 150, so 150 is returned at once.
        /// </summary>
        private int GetSampledGridColumnWidth(DataGridViewColumn column)
        {
            var min = ScaleForDpi(GetGridColumnMinimumWidth(column));
            var max = ScaleForDpi(GetGridColumnMaximumWidth(column));
            var padding = ScaleForDpi(28);
            var headerFont = _dataGrid.ColumnHeadersDefaultCellStyle.Font ?? _dataGrid.Font;
            var contentFont = column.DefaultCellStyle.Font ?? _dataGrid.DefaultCellStyle.Font ?? _dataGrid.Font;
            var required = TextRenderer.MeasureText(column.HeaderText ?? "", headerFont).Width + padding;
            // Sampling stops after at most 80 rows, which keeps the cost bounded on large sheets.
            var sampleCount = Math.Min(_dataGrid.Rows.Count, 80);
            for (int i = 0; i < sampleCount; i++)
            {
                var row = _dataGrid.Rows[i];
                if (row.IsNewRow || column.Index < 0 || column.Index >= row.Cells.Count)
                {
                    continue;
                }

                // FormattedValue comes first, so dates are measured as displayed (for example
                // "yyyy-MM-dd"); Value is used only when no formatted value exists.
                var text = row.Cells[column.Index].FormattedValue?.ToString() ?? row.Cells[column.Index].Value?.ToString() ?? "";
                if (text.Length == 0)
                {
                    continue;
                }
                // Text is cut to 120 characters before measuring; a longer value would mostly
                // exceed the maximum anyway.
                if (text.Length > 120)
                {
                    text = text.Substring(0, 120);
                }
                required = Math.Max(required, TextRenderer.MeasureText(text, contentFont).Width + padding);
                // Widths never go above max, so sampling stops as soon as it is reached.
                if (required >= max)
                {
                    return max;
                }
            }
            return Math.Min(Math.Max(required, min), max);
        }

        /// <summary>
        /// Gives the unscaled upper width bound per column name. Each entry is at least the
        /// matching entry in GetGridColumnMinimumWidth, so the clamp in GetSampledGridColumnWidth
        /// never inverts. Unknown names get 240.
        /// </summary>
        private static int GetGridColumnMaximumWidth(DataGridViewColumn column)
        {
            var name = string.IsNullOrWhiteSpace(column.DataPropertyName) ? column.HeaderText : column.DataPropertyName;
            return name switch
            {
                "状态" or "Status" => 90,
                "日期" or "PrintDate" => 150,
                "起始日期" or "起始时间" or "截止日期" or "截止时间" => 160,
                "金额" or "Amount" => 140,
                "票据号码" or "TicketNumber" => 230,
                "用途" or "Purpose" => 300,
                "PayeeName" or "收款人" => 340,
                "PayerName" or "出票人" => 340,
                "PayeeAccount" or "收款人账号" => 260,
                "PayerAccount" or "出票人账号" => 260,
                "收款人开户行" or "PayeeBank" => 380,
                "PayerBank" or "出票人开户银行" => 380,
                "申请人" => 340,
                "申请人账号" => 260,
                "申请人开户行" or "申请人开户银行" => 380,
                "单位名称" => 340,
                "项目" => 140,
                "报账单位" => 360,
                "实际付款金额" or "报销金额" or "同城转账" or "支付令" or "未付款金额" => 150,
                "支付方式" => 150,
                "科目" => 420,
                "第几册" or "共几册" => 120,
                "起讫号数" => 260,
                "凭证张数" or "附件张数" => 140,
                "保管" or "复核" or "装订" => 140,
                _ => 240
            };
        }

        /// <summary>
        /// Matches on DataPropertyName, not Name, ignoring case, and returns the first match or
        /// null.
        /// </summary>
        private DataGridViewColumn FindGridColumn(string dataPropertyName)
        {
            return _dataGrid.Columns.Cast<DataGridViewColumn>()
                .FirstOrDefault(c => string.Equals(c.DataPropertyName, dataPropertyName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Keeps the one-based row selector in step with the grid. Example: with 5 rows and
        /// _currentRowIndex 7, the value becomes Math.Min(Math.Max(8, Minimum), 5) = 5.
        /// </summary>
        private void SyncRowSelectorWithGrid()
        {
            // The maximum is kept at 1 or more, so an empty grid still leaves a valid range. It is
            // set before Value so the new value always fits.
            var maxRow = Math.Max(1, _dataGrid.Rows.Count);
            if (_rowSelector.Maximum != maxRow)
            {
                _rowSelector.Maximum = maxRow;
            }

            var row = Math.Min(Math.Max(_currentRowIndex + 1, (int)_rowSelector.Minimum), maxRow);
            if (_rowSelector.Value != row)
            {
                // The flag is raised only while Value is set, marking this change as coming from
                // code rather than from the user.
                _suppressSelectionSync = true;
                _rowSelector.Value = row;
                _suppressSelectionSync = false;
            }
        }

        /// <summary>
        /// Rebuilds the fixed registry column set in display order. _suppressRegistryRefresh stays
        /// raised through clearing and adding, and finally lowers it even if a step throws.
        /// </summary>
        private void ConfigureRegistryGridColumns()
        {
            _suppressRegistryRefresh = true;
            try
            {
            _dataGrid.AutoGenerateColumns = false;
            ClearGridColumns();

            // Status and the three print timestamps are read-only; every other registry column can
            // be edited in the grid.
            AddRegistryColumn("Status", "状态", 72, readOnly: true);
            AddRegistryColumn("InvoiceNumber", "发票号", 100);
            AddRegistryColumn("PrintDate", "开票日期", 95, "yyyy-MM-dd");
            AddRegistryColumn("PayerName", "出票人", 210);
            AddRegistryColumn("PayerAccount", "出票人账号", 165);
            AddRegistryColumn("PayerBank", "出票人开户银行", 210);
            AddRegistryColumn("PayeeName", "收款人", 210);
            AddRegistryColumn("PayeeAccount", "收款人账号", 165);
            AddRegistryColumn("PayeeBank", "收款人开户行", 210);
            AddRegistryColumn("Amount", "金额", 90);
            AddRegistryColumn("Purpose", "用途", 120);
            AddRegistryColumn("TicketNumber", "票据号码", 140);
            AddRegistryColumn("HandlerName", "经办人", 90);
            AddRegistryColumn("HandlerIdNumber", "证件号", 160);
            AddRegistryColumn("HandlerPhone", "手机号", 120);
            AddRegistryColumn("SettlementMark", "业务标记", 80);
            AddRegistryColumn("CheckPrintedAt", "支票打印时间", 135, "yyyy-MM-dd HH:mm", true);
            AddRegistryColumn("DepositPrintedAt", "进账单打印时间", 135, "yyyy-MM-dd HH:mm", true);
            AddRegistryColumn("SettlementPrintedAt", "结算打印时间", 135, "yyyy-MM-dd HH:mm", true);
            AddRegistryColumn("Notes", "备注", 160);
            }
            finally
            {
                _suppressRegistryRefresh = false;
            }
        }

        /// <summary>
        /// Name and DataPropertyName are both the property name, so Columns[property] and
        /// FindGridColumn both find the column. A format is applied only when one is given.
        /// </summary>
        private void AddRegistryColumn(string property, string header, int width, string format = null, bool readOnly = false)
        {
            var column = new DataGridViewTextBoxColumn
            {
                Name = property,
                DataPropertyName = property,
                HeaderText = header,
                Width = width,
                ReadOnly = readOnly,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            if (!string.IsNullOrEmpty(format))
            {
                column.DefaultCellStyle.Format = format;
            }
            _dataGrid.Columns.Add(column);
        }

        /// <summary>
        /// Adds a record at the top, switching to the registry grid first without reloading the
        /// default view. The new record takes the date and payer details of the current top record,
        /// plus that payer's next ticket number.
        /// </summary>
        private void AddRegistryRecord()
        {
            if (!_showingRegistryGrid)
            {
                ShowRegistryGrid(loadDefaultView: false);
            }

            var record = new CheckRecord();
            // New records go in at the top, so the first record is the newest.
            var newestRecord = _registeredRecords.FirstOrDefault();
            // With an empty list, the new record keeps its default values.
            if (newestRecord != null)
            {
                record.PrintDate = newestRecord.PrintDate;
                record.PayerName = newestRecord.PayerName;
                record.PayerAccount = newestRecord.PayerAccount;
                record.PayerBank = newestRecord.PayerBank;
                record.TicketNumber = NextTicketNumberForPayer(record.PayerName);
            }
            // The record is inserted and selected before saving, so the save and refresh include
            // it as the current row.
            InsertRegisteredRecordAtTop(record);
            SelectRegistryRow(0);
            SyncRegistryGridToStore(save: true);
            RefreshRegisteredPrintData();
        }

        /// <summary>
        /// Duplicates the current registry record into a new top row. Only the listed fields are
        /// copied; print timestamps and any other fields start fresh.
        /// </summary>
        private void CopyRegistryRecord()
        {
            var current = CurrentRegistryRecord();
            if (current == null)
            {
                return;
            }

            var copy = new CheckRecord
            {
                PrintDate = current.PrintDate,
                InvoiceNumber = current.InvoiceNumber,
                PayerName = current.PayerName,
                PayerAccount = current.PayerAccount,
                PayerBank = current.PayerBank,
                PayeeName = current.PayeeName,
                PayeeAccount = current.PayeeAccount,
                PayeeBank = current.PayeeBank,
                Amount = current.Amount,
                Purpose = current.Purpose,
                TicketNumber = FirstNonEmpty(NextTicketNumberForPayer(current.PayerName), NextTicketNumber(current.TicketNumber)),
                HandlerName = current.HandlerName,
                HandlerIdNumber = current.HandlerIdNumber,
                HandlerPhone = current.HandlerPhone,
                SettlementMark = current.SettlementMark,
                Notes = current.Notes
            };
            PrepareCopiedRecord(copy);
            InsertRegisteredRecordAtTop(copy);
            SelectRegistryRow(0);
            SyncRegistryGridToStore(save: true);
            RefreshRegisteredPrintData();
        }

        /// <summary>
        /// Deletes the selected registry records after confirmation, then selects a nearby row.
        /// </summary>
        private void DeleteRegistryRecords()
        {
            if (!_showingRegistryGrid)
            {
                return;
            }

            // Rows without a bound CheckRecord, such as the new-row placeholder, drop out at
            // OfType. Distinct removes duplicates when several cells of one row are selected.
            var selected = _dataGrid.SelectedRows
                .Cast<DataGridViewRow>()
                .Select(r => r.DataBoundItem)
                .OfType<CheckRecord>()
                .Distinct()
                .ToList();
            // With no selected rows, the current record is deleted instead.
            if (selected.Count == 0)
            {
                var current = CurrentRegistryRecord();
                if (current != null)
                {
                    selected.Add(current);
                }
            }
            if (selected.Count == 0)
            {
                return;
            }
            if (MessageBox.Show($"确定删除选中的 {selected.Count} 条登记？", "删除确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // The index to select afterwards steps back by the number removed. Example: current
            // row 5 with 3 selected gives 3; current row 0 with 2 selected gives Math.Max(0, -1) =
            // 0.
            var nextIndex = Math.Max(0, _currentRowIndex - selected.Count + 1);
            foreach (var item in selected)
            {
                _registeredRecords.Remove(item);
            }
            SyncRegistryGridToStore(save: true);
            RefreshRegisteredPrintData();
            // After the refresh, the selection is clamped to the last remaining row, or skipped
            // when no rows are left.
            if (_showingRegistryGrid && _dataGrid.Rows.Count > 0)
            {
                SelectRegistryRow(Math.Min(nextIndex, _dataGrid.Rows.Count - 1));
            }
        }

        /// <summary>
        /// Each of these four actions goes to the registered-record handler when a print view is
        /// active, and to the standalone-row handler when none is.
        /// </summary>
        private void AddDataRecord()
        {
            if (_registeredPrintView != RegisteredPrintView.None)
            {
                AddRegisteredDataRecord();
                return;
            }

            AddStandaloneDataRow();
        }

        private void EditDataRecord()
        {
            if (_registeredPrintView != RegisteredPrintView.None)
            {
                EditRegisteredDataRecord();
                return;
            }

            EditStandaloneDataRow();
        }

        private void CopyDataRecord()
        {
            if (_registeredPrintView != RegisteredPrintView.None)
            {
                CopyRegisteredDataRecord();
                return;
            }

            CopyStandaloneDataRow();
        }

        private void DeleteDataRecords()
        {
            if (_registeredPrintView != RegisteredPrintView.None)
            {
                DeleteRegisteredDataRecords();
                return;
            }

            DeleteStandaloneDataRows();
        }

        private void VoidDataRecords()
        {
            // Voiding needs either an active registered view or the registry grid; otherwise only
            // an information message is shown.
            if (_registeredPrintView == RegisteredPrintView.None && !_showingRegistryGrid)
            {
                MessageBox.Show("作废功能用于支票、进账单等登记数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            VoidRegisteredDataRecords();
        }

        /// <summary>
        /// In the registry grid a row is added directly; otherwise a quick-entry dialog collects
        /// the record, and data is refreshed only when the dialog returns true.
        /// </summary>
        private void AddRegisteredDataRecord()
        {
            if (_showingRegistryGrid)
            {
                AddRegistryRecord();
                return;
            }

            if (ShowQuickEntryDialog(_registeredPrintView, null))
            {
                RefreshRegisteredPrintData();
            }
        }

        private void EditRegisteredDataRecord()
        {
            EditRegisteredDataRecord(CurrentEditableRegisteredRecord());
        }

        /// <summary>
        /// In generated-sheet mode, the current row index is read as a print-preview index; in
        /// registry mode, the grid's current record is used.
        /// </summary>
        private CheckRecord CurrentEditableRegisteredRecord()
        {
            if (!_showingRegistryGrid)
            {
                return GetPrintableRecordByPreviewIndex(_currentRowIndex);
            }
            return CurrentRegistryRecord();
        }

        private void EditRegisteredDataRecord(CheckRecord record)
        {
            if (record == null)
            {
                MessageBox.Show("当前没有可编辑的数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // With no active view, the dialog opens in the Check view. Data and inputs are
            // refreshed only when the dialog reports a change.
            var view = _registeredPrintView == RegisteredPrintView.None ? RegisteredPrintView.Check : _registeredPrintView;
            if (ShowQuickEntryDialog(view, record))
            {
                RefreshRegisteredPrintData();
                LoadRecordToInputs();
            }
        }
    }
}
