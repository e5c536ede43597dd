/*
 * Builds the form's sidebar: a quick-action panel of template, record and data buttons, and a
 * record input panel whose boxes mirror one CheckRecord. Both panels work on the shared
 * _registeredRecords list and _currentRowIndex. LoadRecordToInputs copies a record into the boxes
 * while _loadingRecordInputs is set. SaveInputRecord, fired by each box's Leave and by the date's
 * ValueChanged, copies the boxes back, syncs parties and the grid store, and refreshes print data.
 * Adding and moving save the current inputs before changing the index and reloading, so pending
 * edits are kept.
 */
using System;
using System.Data;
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
        /// Returns a fixed-height group box holding a top-down, non-wrapping flow of section
        /// labels, button rows and a status label. It also assigns the _registryStatusLabel field
        /// as a side effect.
        /// </summary>
        private GroupBox CreateRegistryControlPanel()
        {
            var panel = new GroupBox
            {
                Text = "  快捷操作  ",
                Dock = DockStyle.Top,
                Height = 360,
                BackColor = Color.White,
                Padding = new Padding(12),
                Margin = new Padding(0, 0, 0, 8),
                ForeColor = Color.FromArgb(51, 65, 85),
                Font = new Font("微软雅黑", 9.5F, FontStyle.Bold)
            };

            var grid = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(2, 4, 2, 0)
            };
            // With a fixed panel height of 360, AutoScroll lets the stacked rows scroll instead of
            // being cut off when they need more room.
            grid.AutoScroll = true;

            // The true flag gives the blue primary style; only the first button of the template
            // row and of the first record row get it.
            var btnCheck = CreateSidebarButton("支票模板", true);
            btnCheck.Click += (s, e) => LoadRegisteredView(RegisteredPrintView.Check, false);
            var btnDeposit = CreateSidebarButton("进账单模板", false);
            btnDeposit.Click += (s, e) => LoadRegisteredView(RegisteredPrintView.Deposit, false);

            var btnAdd = CreateSidebarButton("新增", true);
            btnAdd.Click += (s, e) => AddDataRecord();
            var btnEdit = CreateSidebarButton("编辑", false);
            btnEdit.Click += (s, e) => EditDataRecord();
            var btnCopy = CreateSidebarButton("复制", false);
            btnCopy.Click += (s, e) => CopyDataRecord();
            var btnVoid = CreateSidebarButton("作废", false);
            btnVoid.Click += (s, e) => VoidDataRecords();
            var btnDelete = CreateSidebarButton("删除", false);
            btnDelete.Click += (s, e) => DeleteDataRecords();

            var btnSave = CreateSidebarButton("保存当前数据", false);
            // With no record registered SaveInputRecord saves nothing, so nothing is reported.
            btnSave.Click += (s, e) => { if (_registeredRecords!.Count == 0) return; SaveInputRecord(false); MessageBox.Show("登记已保存", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information); };
            var btnImport = CreateSidebarButton("迁移旧Excel资料", false);
            btnImport.Click += (s, e) => ImportLegacyExcelIntoRegistry();
            var btnPayers = CreateSidebarButton("维护出票人", false);
            // The payer-maintenance button passes 0 and the payee-maintenance button passes 1.
            btnPayers.Click += (s, e) => OpenPartyManager(0);
            var btnPayees = CreateSidebarButton("维护收款人", false);
            btnPayees.Click += (s, e) => OpenPartyManager(1);

            // Kept in a field rather than a local, so the label can still be reached after this
            // method returns; its width of 300 matches the full-width buttons.
            _registryStatusLabel = new Label
            {
                AutoSize = false,
                Width = 300,
                Height = 36,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("微软雅黑", 8F, FontStyle.Regular)
            };

            // The flow runs top-down without wrapping, so the order of these Add calls is the
            // order on screen.
            grid.Controls.Add(CreateSidebarSectionLabel("模板"));
            grid.Controls.Add(CreateSidebarButtonRow(btnCheck, btnDeposit));
            grid.Controls.Add(CreateSidebarSectionLabel("记录"));
            grid.Controls.Add(CreateSidebarButtonRow(btnAdd, btnEdit));
            grid.Controls.Add(CreateSidebarButtonRow(btnCopy, btnVoid));
            // Delete sits alone on its row, stretched to full width by CreateSidebarFullButton.
            grid.Controls.Add(CreateSidebarFullButton(btnDelete));
            grid.Controls.Add(CreateSidebarSectionLabel("资料"));
            grid.Controls.Add(CreateSidebarButtonRow(btnSave, btnImport));
            grid.Controls.Add(CreateSidebarFullButton(btnPayers));
            grid.Controls.Add(CreateSidebarFullButton(btnPayees));
            grid.Controls.Add(_registryStatusLabel);

            panel.Controls.Add(grid);
            return panel;
        }

        /// <summary>
        /// The label is as wide as a full-width button. Its 6-pixel top margin and bottom alignment
        /// set it apart from the row above and close to the row it heads.
        /// </summary>
        private static Label CreateSidebarSectionLabel(string text)
        {
            return new Label
            {
                Text = text,
                Width = 300,
                Height = 22,
                Margin = new Padding(0, 6, 0, 2),
                TextAlign = ContentAlignment.BottomLeft,
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("微软雅黑", 8F, FontStyle.Bold)
            };
        }

        /// <summary>
        /// Lays the given buttons side by side in a non-wrapping row. Two 146-pixel sidebar buttons
        /// with the 8-pixel gap between them take 300 of the row's 304 pixels.
        /// </summary>
        private static FlowLayoutPanel CreateSidebarButtonRow(params Button[] buttons)
        {
            var row = new FlowLayoutPanel
            {
                Width = 304,
                Height = 44,
                Margin = new Padding(0, 0, 0, 4),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            foreach (var btn in buttons) row.Controls.Add(btn);
            return row;
        }

        /// <summary>
        /// Changes the passed button itself, widening it to 300. It then wraps the button in a
        /// plain panel the same 304×44 size as a paired row, so full-width entries line up with the
        /// two-button rows.
        /// </summary>
        private static Control CreateSidebarFullButton(Button button)
        {
            button.Width = 300;
            button.Margin = new Padding(0, 2, 0, 4);
            var wrap = new Panel { Width = 304, Height = 44, Margin = new Padding(0, 0, 0, 4) };
            wrap.Controls.Add(button);
            return wrap;
        }

        /// <summary>
        /// The primary style is blue with white bold text and no border. The secondary style is
        /// light with a 1-pixel border. Both get darker hover and pressed colours, and the primary
        /// flag chooses the whole set.
        /// </summary>
        private Button CreateSidebarButton(string text, bool primary)
        {
            var button = new Button
            {
                Text = text,
                Width = 146,
                Height = 36,
                Margin = new Padding(0, 2, 8, 2),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Color.FromArgb(37, 99, 235) : Color.FromArgb(248, 250, 252),
                ForeColor = primary ? Color.White : Color.FromArgb(51, 65, 85),
                Font = new Font("微软雅黑", 9F, primary ? FontStyle.Bold : FontStyle.Regular),
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(29, 78, 216) : Color.FromArgb(226, 232, 240);
            button.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(30, 64, 175) : Color.FromArgb(203, 213, 225);
            return button;
        }

        /// <summary>
        /// Any view other than Deposit and Settlement, including None, falls to the default arm and
        /// gets the same sheet name as Check.
        /// </summary>
        private string GetLegacySheetName(RegisteredPrintView view)
        {
            return view switch
            {
                RegisteredPrintView.Deposit => "进账单",
                RegisteredPrintView.Settlement => "结算业务委托书",
                _ => "支票"
            };
        }

        /// <summary>
        /// Unlike GetLegacySheetName, this lists Check explicitly, so None and any other unlisted
        /// value get a separate not-selected label.
        /// </summary>
        private string GetRegisteredViewName(RegisteredPrintView view)
        {
            return view switch
            {
                RegisteredPrintView.Check => "支票",
                RegisteredPrintView.Deposit => "进账单",
                RegisteredPrintView.Settlement => "结算业务委托书",
                _ => "未选择"
            };
        }

        /// <summary>
        /// Unlisted views, such as None, get a new empty DataTable with no columns, so callers
        /// receive a table rather than null.
        /// </summary>
        private DataTable BuildRegisteredPrintTable(RegisteredPrintView view)
        {
            return view switch
            {
                RegisteredPrintView.Check => _checkRegistryStore.BuildCheckTable(),
                RegisteredPrintView.Deposit => _checkRegistryStore.BuildDepositTable(),
                RegisteredPrintView.Settlement => _checkRegistryStore.BuildSettlementTable(),
                _ => new DataTable()
            };
        }

        /// <summary>
        /// Builds the input panel. Sizes go through ScaleForDpi so the layout grows with the
        /// display scale. The method assigns every _input* field, so LoadRecordToInputs and
        /// SaveInputRecord return early until it has run.
        /// </summary>
        private Control CreateRecordInputPanel()
        {
            var panel = new GroupBox
            {
                Text = "  当前数据  ",
                Dock = DockStyle.Top,
                Height = ScaleForDpi(650),
                Padding = new Padding(10),
                Margin = new Padding(0, 0, 0, 8),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(51, 65, 85),
                Font = new Font("微软雅黑", 9.5F, FontStyle.Bold)
            };

            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                RowCount = 17,
                Height = ScaleForDpi(500)
            };
            // The label column has an absolute width taken from the scaled HeaderToolbarHeight,
            // and the input column takes all the remaining width.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ScaleForDpi(HeaderToolbarHeight)));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < 17; i++)
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, ScaleForDpi(28)));

            // The picker starts on today and shows dates as year-month-day. Its ValueChanged
            // handler is attached further down, so this initial value does not trigger a save.
            _inputPrintDate = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Dock = DockStyle.Fill, Value = DateTime.Today };
            _inputInvoiceNumber = NewInputBox();
            _inputPayerName = NewInputBox();
            _inputPayerAccount = NewInputBox();
            _inputPayerBank = NewInputBox();
            _inputPayeeName = NewInputBox();
            _inputPayeeAccount = NewInputBox();
            _inputPayeeBank = NewInputBox();
            _inputAmount = NewInputBox();
            _inputPurpose = NewInputBox();
            _inputTicketNumber = NewInputBox();
            _inputHandlerName = NewInputBox();
            _inputHandlerIdNumber = NewInputBox();
            _inputHandlerPhone = NewInputBox();
            _inputSettlementMark = NewInputBox();
            _inputNotes = NewInputBox();

            // AddInputCell puts the label in column 0 and the box in column 1. The row argument
            // alone sets the on-screen order, which differs from the order the boxes were created
            // in.
            AddInputCell(table, 0, 0, "日期", _inputPrintDate);
            AddInputCell(table, 1, 0, "发票号", _inputInvoiceNumber);
            AddInputCell(table, 2, 0, "金额", _inputAmount);
            AddInputCell(table, 3, 0, "用途", _inputPurpose);
            AddInputCell(table, 4, 0, "出票人", _inputPayerName);
            AddInputCell(table, 5, 0, "出票账号", _inputPayerAccount);
            AddInputCell(table, 6, 0, "出票开户", _inputPayerBank);
            AddInputCell(table, 7, 0, "收款人", _inputPayeeName);
            AddInputCell(table, 8, 0, "收款账号", _inputPayeeAccount);
            AddInputCell(table, 9, 0, "收款开户", _inputPayeeBank);
            AddInputCell(table, 10, 0, "票据号码", _inputTicketNumber);
            AddInputCell(table, 11, 0, "经办人", _inputHandlerName);
            AddInputCell(table, 12, 0, "证件号", _inputHandlerIdNumber);
            AddInputCell(table, 13, 0, "手机号", _inputHandlerPhone);
            AddInputCell(table, 14, 0, "业务标记", _inputSettlementMark);
            AddInputCell(table, 15, 0, "备注", _inputNotes);

            // Docked to the bottom with wrapping on, so the seven action buttons fold onto several
            // lines within the scaled 108-pixel strip.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = ScaleForDpi(108),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(0, 8, 0, 0)
            };
            var btnNew = CreateSmallActionButton("新增");
            btnNew.Click += (s, e) => AddDataRecord();
            var btnSave = CreateSmallActionButton("保存");
            // Only this button passes true and shows a confirmation; the Leave and ValueChanged
            // saves pass false and save silently.
            btnSave.Click += (s, e) => SaveInputRecord(true);
            var btnPayer = CreateSmallActionButton("选择出票人");
            btnPayer.Click += (s, e) => SelectParty(true);
            var btnPayee = CreateSmallActionButton("选择收款人");
            btnPayee.Click += (s, e) => SelectParty(false);
            var btnPrev = CreateSmallActionButton("上一条");
            // MoveInputRecord clamps the index, so -1 on the first record or +1 on the last does
            // not move.
            btnPrev.Click += (s, e) => MoveInputRecord(-1);
            var btnNext = CreateSmallActionButton("下一条");
            btnNext.Click += (s, e) => MoveInputRecord(1);
            var btnDelete = CreateSmallActionButton("删除");
            btnDelete.Click += (s, e) => DeleteDataRecords();
            buttons.Controls.Add(btnNew);
            buttons.Controls.Add(btnSave);
            buttons.Controls.Add(btnPayer);
            buttons.Controls.Add(btnPayee);
            buttons.Controls.Add(btnPrev);
            buttons.Controls.Add(btnNext);
            buttons.Controls.Add(btnDelete);

            // A known name fills account and bank before the leave saves the record.
            _inputPayerName.Leave += (s, e) => FillInputParty(true);
            _inputPayeeName.Leave += (s, e) => FillInputParty(false);
            // Every text box saves on Leave. The payer and payee name boxes carry two Leave
            // handlers, and FillInputParty was subscribed first, so it runs before this save.
            foreach (var input in new[] { _inputInvoiceNumber, _inputPayerName, _inputPayerAccount, _inputPayerBank, _inputPayeeName, _inputPayeeAccount, _inputPayeeBank, _inputAmount, _inputPurpose, _inputTicketNumber, _inputHandlerName, _inputHandlerIdNumber, _inputHandlerPhone, _inputSettlementMark, _inputNotes })
            {
                input.Leave += (s, e) => SaveInputRecord(false);
            }
            // When LoadRecordToInputs sets Value, this handler fires, but _loadingRecordInputs
            // makes SaveInputRecord return at once.
            _inputPrintDate.ValueChanged += (s, e) => SaveInputRecord(false);
            // Called only after _inputPurpose exists, since the refresh targets the purpose box.
            RefreshPurposeAutoComplete();

            // The table docks to the top and the buttons to the bottom of the same group box.
            panel.Controls.Add(table);
            panel.Controls.Add(buttons);
            return panel;
        }

        private TextBox NewInputBox()
        {
            return new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("微软雅黑", 9F),
                BackColor = Color.FromArgb(249, 250, 251),
                Margin = new Padding(0, 2, 0, 2)
            };
        }

        /// <summary>
        /// The width grows with the text length but never falls below 96. For example, a
        /// 2-character label gives 2×16+20 = 52, so it gets 96. A 5-character label gives 100.
        /// </summary>
        private Button CreateSmallActionButton(string text)
        {
            var button = new Button
            {
                Text = text,
                Width = Math.Max(96, text.Length * 16 + 20),
                Height = 34,
                Margin = new Padding(0, 0, 6, 6),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(248, 250, 252),
                ForeColor = Color.FromArgb(51, 65, 85),
                Font = new Font("微软雅黑", 9F),
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(226, 232, 240);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(203, 213, 225);
            return button;
        }

        /// <summary>
        /// Places four label/input pairs on one row, in columns startCol, +2, +4 and +6. The table
        /// therefore needs at least startCol + 8 columns.
        /// </summary>
        private void AddInputRow(TableLayoutPanel table, int row, int startCol, string label1, Control input1, string label2, Control input2, string label3, Control input3, string label4, Control input4)
        {
            AddInputCell(table, row, startCol, label1, input1);
            AddInputCell(table, row, startCol + 2, label2, input2);
            AddInputCell(table, row, startCol + 4, label3, input3);
            AddInputCell(table, row, startCol + 6, label4, input4);
        }

        private void AddInputCell(TableLayoutPanel table, int row, int labelCol, string label, Control input)
        {
            // An empty label or a null input skips the pair entirely, leaving both cells empty.
            if (string.IsNullOrEmpty(label) || input == null) return;
            table.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(71, 85, 105), Font = new Font("微软雅黑", 9F), Padding = new Padding(0, 0, 8, 0) }, labelCol, row);
            table.Controls.Add(input, labelCol + 1, row);
        }

        /// <summary>
        /// Returns the record the inputs edit and never returns null. When a registered view is
        /// previewed without the registry grid, _currentRowIndex is a preview row and maps through
        /// GetPrintableRecordByPreviewIndex. Otherwise the method adds a blank record dated today
        /// if the list is empty, then clamps the index in place. For example, with 3 records an
        /// index of 5 becomes 2, and -1 becomes 0.
        /// </summary>
        private CheckRecord EnsureCurrentInputRecord()
        {
            if (!_showingRegistryGrid && _registeredPrintView != RegisteredPrintView.None)
            {
                var selected = GetPrintableRecordByPreviewIndex(_currentRowIndex);
                if (selected != null) return selected;
            }
            if (_registeredRecords!.Count == 0)
                _registeredRecords.Add(new CheckRecord { PrintDate = DateTime.Today });
            if (_currentRowIndex < 0) _currentRowIndex = 0;
            if (_currentRowIndex >= _registeredRecords.Count) _currentRowIndex = _registeredRecords.Count - 1;
            return _registeredRecords[_currentRowIndex];
        }

        private void LoadRecordToInputs()
        {
            if (_inputPrintDate == null) return;
            // With no records and no view chosen, the boxes are left as they are, and
            // EnsureCurrentInputRecord is not called, so no placeholder record gets added.
            if (_registeredRecords!.Count == 0 && _registeredPrintView == RegisteredPrintView.None) return;
            var record = EnsureCurrentInputRecord();
            // The flag stops the handlers fired by these assignments from saving half-loaded
            // values or auto-filling party details. The finally block clears it even if an
            // assignment throws.
            _loadingRecordInputs = true;
            try
            {
                // An unset date is shown as today, because DateTimePicker rejects values below its
                // MinDate.
                _inputPrintDate.Value = record.PrintDate == default ? DateTime.Today : record.PrintDate;
                _inputInvoiceNumber!.Text = record.InvoiceNumber;
                _inputPayerName!.Text = record.PayerName;
                _inputPayerAccount!.Text = record.PayerAccount;
                _inputPayerBank!.Text = record.PayerBank;
                _inputPayeeName!.Text = record.PayeeName;
                _inputPayeeAccount!.Text = record.PayeeAccount;
                _inputPayeeBank!.Text = record.PayeeBank;
                // An amount of zero shows an empty box. Other amounts use at most two decimals,
                // formatted without regard to culture, so 1234.50 shows as "1234.5" and 100 as
                // "100".
                _inputAmount!.Text = record.Amount == 0 ? "" : record.Amount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                _inputPurpose!.Text = record.Purpose;
                _inputTicketNumber!.Text = record.TicketNumber;
                _inputHandlerName!.Text = record.HandlerName;
                _inputHandlerIdNumber!.Text = record.HandlerIdNumber;
                _inputHandlerPhone!.Text = record.HandlerPhone;
                _inputSettlementMark!.Text = record.SettlementMark;
                _inputNotes!.Text = record.Notes;
            }
            finally
            {
                _loadingRecordInputs = false;
            }
        }

        private void SaveInputRecord(bool showMessage)
        {
            // Nothing is saved while a record is loading, before the input panel exists, or when
            // the list is empty. EnsureCurrentInputRecord therefore never adds a placeholder
            // record from here.
            if (_loadingRecordInputs || _inputPrintDate == null || _registeredRecords!.Count == 0) return;
            var record = EnsureCurrentInputRecord();
            // Only the date part is stored, which drops any time of day.
            record.PrintDate = _inputPrintDate.Value.Date;
            record.InvoiceNumber = _inputInvoiceNumber!.Text.Trim();
            record.PayerName = _inputPayerName!.Text.Trim();
            record.PayerAccount = _inputPayerAccount!.Text.Trim();
            record.PayerBank = _inputPayerBank!.Text.Trim();
            record.PayeeName = _inputPayeeName!.Text.Trim();
            record.PayeeAccount = _inputPayeeAccount!.Text.Trim();
            record.PayeeBank = _inputPayeeBank!.Text.Trim();
            record.Purpose = _inputPurpose!.Text.Trim();
            record.TicketNumber = _inputTicketNumber!.Text.Trim();
            record.HandlerName = _inputHandlerName!.Text.Trim();
            record.HandlerIdNumber = _inputHandlerIdNumber!.Text.Trim();
            record.HandlerPhone = _inputHandlerPhone!.Text.Trim();
            record.SettlementMark = _inputSettlementMark!.Text.Trim();
            record.Notes = _inputNotes!.Text.Trim();
            // Text that TryParseAmount rejects is stored as 0, which LoadRecordToInputs later
            // shows as an empty box.
            record.Amount = BusinessValueParser.TryParseAmount(_inputAmount!.Text, out var amount) ? amount : 0;
            // Party sync comes first, then the store and print data are refreshed. The purpose
            // autocomplete refresh comes last, so a newly typed purpose becomes a suggestion.
            SyncPartiesFromRecord(record);
            SyncRegistryGridToStore(true);
            RefreshRegisteredPrintData();
            RefreshPurposeAutoComplete();
            if (showMessage) MessageBox.Show("当前数据已保存", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Saves the current inputs, then builds a record dated today. The record copies the payer
        /// name, account and bank of the first record in the list, but not the payee. It then
        /// inserts the new record at the top and loads it into the inputs.
        /// </summary>
        private void AddInputRecord()
        {
            SaveInputRecord(false);
            var record = new CheckRecord { PrintDate = DateTime.Today };
            var newestRecord = _registeredRecords!.FirstOrDefault();
            if (newestRecord != null)
            {
                record.PayerName = newestRecord.PayerName;
                record.PayerAccount = newestRecord.PayerAccount;
                record.PayerBank = newestRecord.PayerBank;
                // The ticket number is derived from the copied payer name rather than copied from
                // the earlier record.
                record.TicketNumber = NextTicketNumberForPayer(record.PayerName, null);
            }
            InsertRegisteredRecordAtTop(record);
            LoadRecordToInputs();
            SyncRegistryGridToStore(true);
            RefreshRegisteredPrintData();
        }

        /// <summary>
        /// Saves first, then steps the index by delta, clamped to the list in use. In preview mode
        /// the bound is the row count of _excelData, and a count of zero is a no-op; for example,
        /// with 4 rows, index 3 plus 1 stays 3. Otherwise the bound is the number of registered
        /// records, and the registry row is selected instead.
        /// </summary>
        private void MoveInputRecord(int delta)
        {
            SaveInputRecord(false);
            if (!_showingRegistryGrid && _registeredPrintView != RegisteredPrintView.None)
            {
                int count = _excelData?.Rows.Count ?? 0;
                if (count == 0) return;
                _currentRowIndex = Math.Min(Math.Max(0, _currentRowIndex + delta), count - 1);
                SelectPreviewGridRow(_currentRowIndex);
                LoadRecordToInputs();
                // The preview branch repaints the preview and returns; only the registry branch
                // refreshes print data.
                _previewPanel?.Invalidate();
                return;
            }
            if (_registeredRecords!.Count == 0) return;
            _currentRowIndex = Math.Min(Math.Max(0, _currentRowIndex + delta), _registeredRecords.Count - 1);
            SelectRegistryRow(_currentRowIndex);
            LoadRecordToInputs();
            RefreshRegisteredPrintData();
        }

        /// <summary>
        /// Asks for confirmation, then removes the record at the clamped index. The current inputs
        /// are not saved first, so unsaved edits to that record are discarded.
        /// </summary>
        private void DeleteInputRecord()
        {
            if (_registeredRecords!.Count == 0) return;
            if (MessageBox.Show("确定删除当前数据？", "删除确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _registeredRecords.RemoveAt(Math.Min(_currentRowIndex, _registeredRecords.Count - 1));
            // If the list becomes empty, a blank record dated today is added, so the inputs always
            // have a record to show.
            if (_registeredRecords.Count == 0) _registeredRecords.Add(new CheckRecord { PrintDate = DateTime.Today });
            // The index is clamped after removal. For example, removing index 2 of 3 records
            // leaves 2 records, and the index becomes 1.
            _currentRowIndex = Math.Min(_currentRowIndex, _registeredRecords.Count - 1);
            LoadRecordToInputs();
            SyncRegistryGridToStore(true);
            RefreshRegisteredPrintData();
        }

        /// <summary>
        /// Looks up the typed name among the store's payers or payees. The comparison trims both
        /// sides and ignores case, and the first match wins when names repeat. Blank names, an
        /// unknown name, or a call during loading leave the boxes untouched. A match overwrites any
        /// account and bank already typed.
        /// </summary>
        private void FillInputParty(bool payer)
        {
            if (_loadingRecordInputs) return;
            var name = payer ? _inputPayerName!.Text : _inputPayeeName!.Text;
            if (string.IsNullOrWhiteSpace(name)) return;
            var party = (payer ? _checkRegistryStore.Data.Payers : _checkRegistryStore.Data.Payees)
                .FirstOrDefault(p => string.Equals(p.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (party == null) return;
            if (payer) { _inputPayerAccount!.Text = party.Account; _inputPayerBank!.Text = party.Bank; }
            else { _inputPayeeAccount!.Text = party.Account; _inputPayeeBank!.Text = party.Bank; }
        }
    }
}
