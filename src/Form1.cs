/*
 * Drives the registered-print workflow of the main form and builds its navigation chrome.
 * LoadRegisteredView switches the window to a check, deposit or settlement view, loads the
 * matching JSON template and binds a table built from the in-memory records in _registeredRecords.
 * Quick-entry dialogs feed new or edited records through ApplyQuickEntry and
 * ApplyQuickEntryToRecord, which pick or create a target record, upsert payer and payee parties,
 * fill ticket numbers and push changes to _checkRegistryStore. The preview table is indexed over
 * printable records only, so record ids and row indexes are translated through
 * GetPrintableRecordIndex and GetPrintableRecordByPreviewIndex. _pendingPreviewRecordId carries
 * the last entered record to the next load, which selects it. The rest builds the header buttons,
 * the module tab strip and the home panel, whose buttons all route through OpenModule.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using PrintApp.Models;
using PrintApp.Services;

namespace PrintApp
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Which registered print view is active; None means the form is not in registered-print
        /// mode, which ApplyQuickEntry checks to decide how to read _currentRowIndex.
        /// </summary>
        private enum RegisteredPrintView
        {
            None,
            Check,
            Deposit,
            Settlement,
            ExpenseReport
        }

        /// <summary>
        /// Needs an open template, because the chosen Excel path is written into the template
        /// itself and saved, not just loaded for this session.
        /// </summary>
        private void OnChangeDataPath(object sender, EventArgs e)
        {
            if (_template == null || string.IsNullOrEmpty(_templatePath))
            {
                MessageBox.Show("请先打开模板文件", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Excel文件|*.xlsx;*.xls|所有文件|*.*";
                ofd.Title = "选择新的默认数据文件（将保存到模板）";
                // With no data file loaded yet, the dialog starts in a fixed folder instead of the
                // current file's directory.
                ofd.InitialDirectory = !string.IsNullOrEmpty(_excelPath) ? Path.GetDirectoryName(_excelPath) : @"e:\打印";

                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        LoadExcel(ofd.FileName, false);
                        // LoadExcel reports its own failure and keeps the old path; the template
                        // then keeps its old data file too.
                        if (_excelPath != ofd.FileName)
                            return;
                        // The path is set on the template before saving so that
                        // SaveCurrentTemplateDataSettings persists the new file name.
                        _template.Datafilename = ofd.FileName;
                        SaveCurrentTemplateDataSettings();
                        UpdateTemplateInfo();
                        // Forces the preview to repaint with rows from the newly loaded file.
                        _previewPanel.Invalidate();
                        MessageBox.Show("数据文件路径已更新并保存到模板。\n新路径: " + ofd.FileName, "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("修改数据路径失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        private void OnOpenRegistry(object sender, EventArgs e)
        {
            ShowRegistryGrid(true);
        }

        /// <summary>
        /// Switches to a registered view in a fixed order: module tab, template, generated data
        /// table, grid binding, row selection, template field refresh and status updates. With
        /// promptForEntry it then opens the quick-entry dialog and rebuilds the data if any entry
        /// was applied.
        /// </summary>
        private void LoadRegisteredView(RegisteredPrintView view, bool promptForEntry = false)
        {
            try
            {
                // Form and grid layout stay suspended through the many binding and selection
                // changes; the inner finally resumes both even when the missing-template branch
                // returns early.
                SuspendLayout();
                _dataGrid.SuspendLayout();
                try
                {
                    if (_homePanel != null)
                    {
                        ShowWorkArea();
                    }

                    // ExpenseReport and None have no tab key here and fall back to the home tab.
                    var moduleKey = view switch
                    {
                        RegisteredPrintView.Check => "check",
                        RegisteredPrintView.Deposit => "deposit",
                        RegisteredPrintView.Settlement => "settlement",
                        _ => "home"
                    };
                    SetActiveModule(moduleKey);
                    if (!_showingRegistryGrid)
                    {
                        ShowRegistryGrid(false);
                    }

                    // Clearing the sheet-based module state and setting _registeredPrintView
                    // before the table is built makes the registered view the data owner for the
                    // rest of the load.
                    _activeModuleKey = null;
                    _activeModuleSheetName = null;
                    _registeredPrintView = view;

                    var templateName = view switch
                    {
                        RegisteredPrintView.Check => Path.Combine("Templates", "支票.template.json"),
                        RegisteredPrintView.Deposit => Path.Combine("Templates", "进账单.template.json"),
                        RegisteredPrintView.Settlement => Path.Combine("Templates", "业务委托书.template.json"),
                        _ => Path.Combine("Templates", "支票.template.json")
                    };
                    // A null result stops the load with a warning; the previous template and data
                    // stay in place.
                    var templateFile = FindTemplateFile(templateName);
                    if (templateFile == null)
                    {
                        MessageBox.Show("找不到模板文件: " + templateName, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // The template is reloaded only when the path differs, compared
                    // case-insensitively, so re-entering the same view keeps the loaded template
                    // instance.
                    if (!string.Equals(_templatePath, templateFile, StringComparison.OrdinalIgnoreCase))
                    {
                        LoadTemplate(templateFile, false);
                    }

                    // The table is rebuilt from the records on every load, and _excelPath is
                    // pointed at the registry store file so code reading _excelPath sees the store
                    // as the data source.
                    _excelData = BuildRegisteredPrintTable(view);
                    _selectedSheetName = GetLegacySheetName(view);
                    _excelPath = _checkRegistryStore.FilePath;

                    BindGeneratedSheetGrid(view);

                    // The row selector is 1-based (value = row index + 1), so its maximum stays at
                    // least 1 even when the table has no rows.
                    _rowSelector.Maximum = Math.Max(1, _excelData.Rows.Count);

                    // A record id left by quick entry is turned into its printable position; it is
                    // cleared only when that position is inside the table, otherwise it stays
                    // pending for a later load.
                    var pendingPreviewIndex = GetPrintableRecordIndex(_pendingPreviewRecordId);
                    if (pendingPreviewIndex >= 0 && pendingPreviewIndex < _excelData.Rows.Count)
                    {
                        _currentRowIndex = pendingPreviewIndex;
                        _pendingPreviewRecordId = null;
                    }

                    if (_excelData.Rows.Count > 0)
                    {
                        // Clamps a stale index; for example 5 rows with _currentRowIndex 7 gives
                        // index 4 and selector value 5.
                        if (_currentRowIndex >= _excelData.Rows.Count) _currentRowIndex = _excelData.Rows.Count - 1;
                        _rowSelector.Value = Math.Max(1, _currentRowIndex + 1);
                        SelectPreviewGridRow(_currentRowIndex);
                    }
                    else
                    {
                        // An empty table resets to the first position so the selector and the
                        // preview agree.
                        _currentRowIndex = 0;
                        _rowSelector.Value = 1;
                    }

                    // Refreshes the template's field list from the generated column names so
                    // template fields match the table just built.
                    if (_template != null && _excelData.Columns.Count > 0)
                    {
                        var columnNames = new List<string>();
                        foreach (DataColumn col in _excelData.Columns)
                        {
                            columnNames.Add(col.ColumnName);
                        }
                        PrintApp.Services.DtzFileReader.UpdateFieldsFromExcel(_template, columnNames);
                    }

                    UpdateTemplateInfo();
                    UpdateStatus();
                    UpdateRegistryStatus();
                }
                finally
                {
                    _dataGrid.ResumeLayout();
                    ResumeLayout(true);
                }

                // Refresh after layout has resumed repaints the preview at once with the selected
                // row.
                _previewPanel.Refresh();

                // The dialog opens only after the view is fully shown; the data is rebuilt only
                // when at least one entry was applied.
                if (promptForEntry && ShowQuickEntryDialog(view))
                {
                    RefreshRegisteredPrintData();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including template loading, ends here; layout has already been
                // resumed by the inner finally.
                MessageBox.Show("加载登记打印视图失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs the quick-entry dialog in one of two modes. With editRecord it applies the single
        /// EntryData to that record and returns true only on OK. Without it, every item in Entries
        /// is applied as a new or reused record whatever the dialog result, and true means at least
        /// one was applied.
        /// </summary>
        private bool ShowQuickEntryDialog(RegisteredPrintView view, CheckRecord editRecord = null)
        {
            // Reloads the store first so the payer and payee lists shown in the dialog are
            // current.
            _checkRegistryStore.Load();
            // Default payer is the first record in list order, other than the one being edited,
            // that has a payer name; since new records go in at the top this is usually the latest
            // one. With none, the stored last payer setting is used.
            var defaultPayer = _registeredRecords.Where(r => r != editRecord && !string.IsNullOrWhiteSpace(r.PayerName)).Select(r => r.PayerName).FirstOrDefault()
                               ?? _checkRegistryStore.GetSetting("LastPayerName", "");
            var initialEntry = editRecord == null ? null : ToQuickEntryData(editRecord);

            using (var quickEntryDialog = new QuickEntryDialog(
                GetRegisteredViewName(view),
                _checkRegistryStore.Data.Payers,
                _checkRegistryStore.Data.Payees,
                defaultPayer,
                BuildNextTicketNumbersByPayer(editRecord),
                initialEntry,
                editRecord != null,
                editRecord == null,
                BuildPurposeSuggestions()))
            {
                var result = quickEntryDialog.ShowDialog(this);
                if (editRecord != null)
                {
                    if (result != DialogResult.OK)
                    {
                        return false;
                    }

                    ApplyQuickEntryToRecord(quickEntryDialog.EntryData, editRecord);
                    return true;
                }

                if (quickEntryDialog.Entries.Count == 0)
                {
                    return false;
                }

                foreach (var entry in quickEntryDialog.Entries)
                {
                    ApplyQuickEntry(entry);
                }

                return true;
            }
        }

        /// <summary>
        /// Picks the record a new entry goes into: a selected record that is still empty, or the
        /// only record when it is empty, otherwise a new record inserted at the top. Then fills it
        /// and marks it for preview selection.
        /// </summary>
        private void ApplyQuickEntry(QuickEntryData data)
        {
            // An empty list gets one blank placeholder dated today; the sole-empty-record rule
            // below then reuses it, so the first entry fills it instead of adding a second row.
            if (_registeredRecords.Count == 0)
            {
                _registeredRecords.Add(new CheckRecord { PrintDate = DateTime.Today });
            }

            // In the preview, _currentRowIndex counts printable records only and must be mapped;
            // in the registry grid it indexes _registeredRecords directly.
            var selectedPrintableRecord = !_showingRegistryGrid && _registeredPrintView != RegisteredPrintView.None
                ? GetPrintableRecordByPreviewIndex(_currentRowIndex)
                : (_currentRowIndex >= 0 && _currentRowIndex < _registeredRecords.Count
                    ? _registeredRecords[_currentRowIndex]
                    : null);
            if (selectedPrintableRecord == null || !IsEmptyQuickEntryRecord(selectedPrintableRecord))
            {
                // Needed because a blank record is not printable, so the preview lookup can never
                // return it; a lone blank record is still reused.
                if (_registeredRecords.Count == 1 && IsEmptyQuickEntryRecord(_registeredRecords[0]))
                {
                    selectedPrintableRecord = _registeredRecords[0];
                }
            }

            var target = selectedPrintableRecord != null && IsEmptyQuickEntryRecord(selectedPrintableRecord)
                ? selectedPrintableRecord
                : new CheckRecord();
            // Only a freshly created record is inserted, which also moves _currentRowIndex to 0; a
            // reused empty record keeps its place.
            if (!ReferenceEquals(target, selectedPrintableRecord))
            {
                InsertRegisteredRecordAtTop(target);
            }

            ApplyQuickEntryToRecord(data, target);
            // Fills the ticket number only if it is still blank after the entry, using the payer's
            // next number.
            FillNextTicketNumber(target);
            _pendingPreviewRecordId = target.Id;
        }

        /// <summary>
        /// Copies every entry field onto the record; data.Payer and data.Payee are dereferenced and
        /// must not be null. Afterwards it records the last payer, upserts both parties, syncs the
        /// store and purpose suggestions, and rebinds the registry grid when that grid is showing.
        /// </summary>
        private void ApplyQuickEntryToRecord(QuickEntryData data, CheckRecord target)
        {
            target.PrintDate = data.PrintDate;
            target.PayerName = data.Payer.Name;
            target.PayerAccount = data.Payer.Account;
            target.PayerBank = data.Payer.Bank;
            target.PayeeName = data.Payee.Name;
            target.PayeeAccount = data.Payee.Account;
            target.PayeeBank = data.Payee.Bank;
            target.Amount = data.Amount;
            target.Purpose = data.Purpose;
            // FirstNonEmpty chooses between the entered ticket number and the payer's next number
            // computed with this record excluded.
            target.TicketNumber = FirstNonEmpty(data.TicketNumber, NextTicketNumberForPayer(data.Payer.Name, target));
            // Set here as well as in ApplyQuickEntry so an edited record is also selected on the
            // next view load.
            _pendingPreviewRecordId = target.Id;

            _checkRegistryStore.SetSetting("LastPayerName", data.Payer.Name);
            SyncPartiesFromRecord(target);
            SyncRegistryGridToStore(true);
            RefreshPurposeAutoComplete();
            if (_showingRegistryGrid)
            {
                BindRegistryGrid();
                // After the rebind the current row is selected again and its values reloaded into
                // the input controls.
                SelectRegistryRow(_currentRowIndex);
                LoadRecordToInputs();
            }
        }

        /// <summary>
        /// A default PrintDate (DateTime.MinValue) becomes today; any other date loses its time
        /// part.
        /// </summary>
        private static QuickEntryData ToQuickEntryData(CheckRecord record)
        {
            return new QuickEntryData
            {
                PrintDate = record.PrintDate == default ? DateTime.Today : record.PrintDate.Date,
                Payer = new PartyInfo { Name = record.PayerName, Account = record.PayerAccount, Bank = record.PayerBank },
                Payee = new PartyInfo { Name = record.PayeeName, Account = record.PayeeAccount, Bank = record.PayeeBank },
                Amount = record.Amount,
                Purpose = record.Purpose,
                TicketNumber = record.TicketNumber
            };
        }

        /// <summary>
        /// Combines purposes from the in-memory records and the stored records, trims them, drops
        /// blanks, removes case-insensitive duplicates keeping the first spelling met, sorts, and
        /// keeps the first 100. For example "Rent", "rent " and "" give one entry, "Rent".
        /// </summary>
        private List<string> BuildPurposeSuggestions()
        {
            return _registeredRecords
                .Concat(_checkRegistryStore.Data.Records)
                .Select(r => r.Purpose?.Trim() ?? "")
                .Where(p => p.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p)
                .Take(100)
                .ToList();
        }

        /// <summary>
        /// Does nothing before the purpose input exists; otherwise the autocomplete source is
        /// replaced wholesale with the current suggestions.
        /// </summary>
        private void RefreshPurposeAutoComplete()
        {
            if (_inputPurpose == null)
            {
                return;
            }

            var suggestions = BuildPurposeSuggestions();
            var collection = new AutoCompleteStringCollection();
            if (suggestions.Count > 0)
            {
                collection.AddRange(suggestions.ToArray());
            }

            _inputPurpose.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            _inputPurpose.AutoCompleteSource = AutoCompleteSource.CustomSource;
            _inputPurpose.AutoCompleteCustomSource = collection;
        }

        /// <summary>
        /// Upserts both sides of the record into the store's payer and payee lists.
        /// </summary>
        private void SyncPartiesFromRecord(CheckRecord record)
        {
            UpsertParty(_checkRegistryStore.Data.Payers, record.PayerName, record.PayerAccount, record.PayerBank);
            UpsertParty(_checkRegistryStore.Data.Payees, record.PayeeName, record.PayeeAccount, record.PayeeBank);
        }

        /// <summary>
        /// Matches by trimmed name, ignoring case, and needs non-null stored names. A new party
        /// takes trimmed account and bank, which must then be non-null. An existing party is
        /// updated only with non-blank values, so an entry with a blank account keeps the saved
        /// one.
        /// </summary>
        private static void UpsertParty(List<PartyInfo> parties, string name, string account, string bank)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            var trimmedName = name.Trim();
            var party = parties.FirstOrDefault(p => string.Equals(p.Name.Trim(), trimmedName, StringComparison.OrdinalIgnoreCase));
            if (party == null)
            {
                parties.Add(new PartyInfo
                {
                    Name = trimmedName,
                    Account = account.Trim(),
                    Bank = bank.Trim()
                });
                return;
            }

            if (!string.IsNullOrWhiteSpace(account))
            {
                party.Account = account.Trim();
            }

            if (!string.IsNullOrWhiteSpace(bank))
            {
                party.Bank = bank.Trim();
            }
        }

        /// <summary>
        /// Empty means every user-entered text field is blank and the amount is zero; PrintDate and
        /// IsVoided are not checked, so a placeholder dated today still counts as empty.
        /// </summary>
        private static bool IsEmptyQuickEntryRecord(CheckRecord record)
        {
            return string.IsNullOrWhiteSpace(record.PayerName)
                   && string.IsNullOrWhiteSpace(record.PayeeName)
                   && record.Amount == 0
                   && string.IsNullOrWhiteSpace(record.Purpose)
                   && string.IsNullOrWhiteSpace(record.InvoiceNumber)
                   && string.IsNullOrWhiteSpace(record.TicketNumber)
                   && string.IsNullOrWhiteSpace(record.HandlerName)
                   && string.IsNullOrWhiteSpace(record.HandlerIdNumber)
                   && string.IsNullOrWhiteSpace(record.HandlerPhone)
                   && string.IsNullOrWhiteSpace(record.SettlementMark)
                   && string.IsNullOrWhiteSpace(record.Notes);
        }

        /// <summary>
        /// Returns the record's position among printable records, or -1 for a blank id or no match.
        /// For example with records A printable, B blank, C printable, the id of C gives 1.
        /// </summary>
        private int GetPrintableRecordIndex(string recordId)
        {
            if (string.IsNullOrWhiteSpace(recordId))
            {
                return -1;
            }

            var printableIndex = 0;
            foreach (var record in _registeredRecords)
            {
                if (!IsPrintableRecord(record))
                {
                    continue;
                }

                if (string.Equals(record.Id, recordId, StringComparison.OrdinalIgnoreCase))
                {
                    return printableIndex;
                }

                printableIndex++;
            }

            return -1;
        }

        /// <summary>
        /// A voided record stays printable; otherwise a payee, a nonzero amount or a ticket number
        /// is needed, and a payer name alone is not enough.
        /// </summary>
        private static bool IsPrintableRecord(CheckRecord record)
        {
            return record.IsVoided
                   || !string.IsNullOrWhiteSpace(record.PayeeName)
                   || record.Amount != 0
                   || !string.IsNullOrWhiteSpace(record.TicketNumber);
        }

        /// <summary>
        /// Inverse of GetPrintableRecordIndex: walks the same filter and returns null for a
        /// negative index or one past the last printable record.
        /// </summary>
        private CheckRecord GetPrintableRecordByPreviewIndex(int previewIndex)
        {
            if (previewIndex < 0)
            {
                return null;
            }

            var printableIndex = 0;
            foreach (var record in _registeredRecords)
            {
                if (!IsPrintableRecord(record))
                {
                    continue;
                }

                if (printableIndex == previewIndex)
                {
                    return record;
                }

                printableIndex++;
            }

            return null;
        }

        /// <summary>
        /// Never overwrites an existing ticket number and needs a payer name to look one up.
        /// </summary>
        private void FillNextTicketNumber(CheckRecord target)
        {
            if (!string.IsNullOrWhiteSpace(target.TicketNumber))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(target.PayerName))
            {
                return;
            }

            target.TicketNumber = NextTicketNumberForPayer(target.PayerName, target);
        }

        /// <summary>
        /// Finds each payer's highest ticket number by CompareTicketNumber, keyed by trimmed name
        /// ignoring case (the first spelling seen becomes the key), then maps each to
        /// NextTicketNumber. Records without payer or ticket, and excludingRecord, are skipped.
        /// </summary>
        private Dictionary<string, string> BuildNextTicketNumbersByPayer(CheckRecord excludingRecord)
        {
            var latestByPayer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var record in _registeredRecords)
            {
                if (record == excludingRecord || string.IsNullOrWhiteSpace(record.PayerName) || string.IsNullOrWhiteSpace(record.TicketNumber))
                {
                    continue;
                }

                var payerName = record.PayerName.Trim();
                if (!latestByPayer.TryGetValue(payerName, out var currentTicketNumber)
                    || CompareTicketNumber(record.TicketNumber, currentTicketNumber) > 0)
                {
                    latestByPayer[payerName] = record.TicketNumber;
                }
            }

            return latestByPayer.ToDictionary(kv => kv.Key, kv => NextTicketNumber(kv.Value), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns "" for a blank payer or a payer with no numbered records.
        /// </summary>
        private string NextTicketNumberForPayer(string payerName, CheckRecord excludingRecord = null)
        {
            if (string.IsNullOrWhiteSpace(payerName))
            {
                return "";
            }

            var nextTicketByPayer = BuildNextTicketNumbersByPayer(excludingRecord);
            return nextTicketByPayer.TryGetValue(payerName.Trim(), out var nextTicketNumber) ? nextTicketNumber : "";
        }

        /// <summary>
        /// Sets _currentRowIndex as an index into _registeredRecords, not into the printable
        /// preview rows.
        /// </summary>
        private void InsertRegisteredRecordAtTop(CheckRecord record)
        {
            _registeredRecords.Insert(0, record);
            _currentRowIndex = 0;
        }

        /// <summary>
        /// Out-of-range indexes are ignored. The grid scrolls only when the row is outside the
        /// displayed range; for example with row 10 first displayed and 8 rows visible, index 20 is
        /// past 17 and scrolls so row 20 is on top.
        /// </summary>
        private void SelectPreviewGridRow(int index)
        {
            if (index < 0 || index >= _dataGrid.Rows.Count)
            {
                return;
            }

            _dataGrid.ClearSelection();
            _dataGrid.Rows[index].Selected = true;
            SetCurrentCellToFirstVisible(index);

            if (_dataGrid.FirstDisplayedScrollingRowIndex > index || index >= _dataGrid.FirstDisplayedScrollingRowIndex + _dataGrid.DisplayedRowCount(false))
            {
                _dataGrid.FirstDisplayedScrollingRowIndex = index;
            }
            _currentRowIndex = index;
        }

        /// <summary>
        /// Uses the first visible cell because WinForms throws when CurrentCell is set to a hidden
        /// cell; a row with no visible cell leaves the current cell unchanged.
        /// </summary>
        private void SetCurrentCellToFirstVisible(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _dataGrid.Rows.Count)
            {
                return;
            }

            var visibleCell = _dataGrid.Rows[rowIndex].Cells.Cast<DataGridViewCell>().FirstOrDefault(c => c.Visible);
            if (visibleCell != null)
            {
                _dataGrid.CurrentCell = visibleCell;
            }
        }

        /// <summary>
        /// Width is the larger of a minimum (102 for primary, 86 otherwise) and the measured text
        /// plus 28; for example text measuring 90 gives 118.
        /// </summary>
        private Button CreateHeaderButton(string text, EventHandler onClick, bool primary)
        {
            var font = new Font("微软雅黑", 9.5f, primary ? FontStyle.Bold : FontStyle.Regular);
            var measured = TextRenderer.MeasureText(text, font);
            var button = new Button
            {
                Text = text,
                Width = Math.Max(primary ? 102 : 86, measured.Width + 28),
                Height = 40,
                Margin = new Padding(4, 8, 0, 8),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(248, 250, 252),
                ForeColor = Color.FromArgb(51, 65, 85),
                Font = font,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(226, 232, 240);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(203, 213, 225);
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// Tabs appear left to right in the order of the AddModuleTab calls; the flow panel
        /// auto-sizes and docks left inside the padded strip.
        /// </summary>
        private Panel CreateModuleTabStrip()
        {
            var strip = new Panel
            {
                Dock = DockStyle.Fill,
                Height = ModuleTabStripHeight,
                BackColor = Color.FromArgb(241, 245, 249),
                Padding = new Padding(14, 10, 0, 0)
            };

            _moduleTabFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Height = 42
            };
            strip.Controls.Add(_moduleTabFlow);

            AddModuleTab("home", "首页");
            AddModuleTab("check", "支票");
            AddModuleTab("deposit", "进账单");
            AddModuleTab("settlement", "业务委托书");
            AddModuleTab("expense", "经费报账");
            AddModuleTab("voucherCover", "记账凭证封面");
            AddModuleTab("party", "资料维护");
            AddModuleTab("license", "授权中心");
            return strip;
        }

        /// <summary>
        /// Width is at least 108, or the measured text plus 40; the button is stored by key in
        /// _moduleTabButtons so the active tab can later be found by its key.
        /// </summary>
        private void AddModuleTab(string key, string text)
        {
            var font = new Font("微软雅黑", 10.5f, FontStyle.Bold);
            var measured = TextRenderer.MeasureText(text, font);
            var button = new Button
            {
                Text = text,
                Width = Math.Max(108, measured.Width + 40),
                Height = 42,
                Margin = new Padding(0, 0, 4, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = Color.FromArgb(71, 85, 105),
                Font = font,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(226, 232, 240);
            // The lambda captures this call's key, so each tab opens its own module.
            button.Click += (s, e) => OpenModule(key);
            _moduleTabButtons[key] = button;
            _moduleTabFlow.Controls.Add(button);
        }

        /// <summary>
        /// Built hidden; the two 50% rows around the fixed title, button and footer rows keep that
        /// content centred vertically.
        /// </summary>
        private Panel CreateHomePanel()
        {
            var outer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(248, 250, 252),
                Padding = new Padding(44, 0, 44, 36),
                Visible = false
            };
            var stack = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                BackColor = Color.Transparent
            };
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 96F));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 292F));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            outer.Controls.Add(stack);

            var titleGroup = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                ColumnCount = 1,
                RowCount = 2
            };
            titleGroup.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
            titleGroup.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            stack.Controls.Add(titleGroup, 0, 1);

            var title = new Label
            {
                Text = "明远的打印软件",
                Dock = DockStyle.Fill,
                Font = new Font("微软雅黑", 22f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                TextAlign = ContentAlignment.MiddleCenter,
                UseCompatibleTextRendering = true
            };
            titleGroup.Controls.Add(title, 0, 0);

            var subtitle = new Label
            {
                Text = "选择要使用的功能模块",
                Dock = DockStyle.Fill,
                Font = new Font("微软雅黑", 10f),
                ForeColor = Color.FromArgb(100, 116, 139),
                TextAlign = ContentAlignment.MiddleCenter,
                UseCompatibleTextRendering = true
            };
            titleGroup.Controls.Add(subtitle, 0, 1);

            var gridHost = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 10, 0, 0),
                BackColor = Color.Transparent
            };
            stack.Controls.Add(gridHost, 0, 2);

            // Not docked: LayoutGrid places it by hand on every host resize, with the width capped
            // at 1280 and centred, and the height fixed at 260.
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.None,
                ColumnCount = 7,
                RowCount = 1,
                BackColor = Color.Transparent
            };
            for (var i = 0; i < 7; i++)
            {
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / 7F));
            }

            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            gridHost.Controls.Add(grid);

            void LayoutGrid()
            {
                // For example a host 1500 wide with no horizontal padding gives a grid 1280 wide
                // and Left = (1500 - 1280) / 2 = 110.
                grid.Width = Math.Min(gridHost.ClientSize.Width - gridHost.Padding.Horizontal, 1280);
                grid.Height = 260;
                grid.Left = Math.Max(0, (gridHost.ClientSize.Width - grid.Width) / 2);
                grid.Top = Math.Max(0, (gridHost.ClientSize.Height - gridHost.Padding.Vertical - grid.Height) / 2);
            }

            gridHost.Resize += (s, e) => LayoutGrid();
            LayoutGrid();

            // Each of the seven buttons sits in its own column, in the same order as the tab
            // strip, and opens its module through OpenModule.
            grid.Controls.Add(CreateHomeModuleButton("支票", "票", Color.FromArgb(59, 130, 246), Color.FromArgb(219, 234, 254), () => OpenModule("check")), 0, 0);
            grid.Controls.Add(CreateHomeModuleButton("进账单", "进", Color.FromArgb(16, 185, 129), Color.FromArgb(209, 250, 229), () => OpenModule("deposit")), 1, 0);
            grid.Controls.Add(CreateHomeModuleButton("业务委托书", "委", Color.FromArgb(245, 158, 11), Color.FromArgb(254, 243, 199), () => OpenModule("settlement")), 2, 0);
            grid.Controls.Add(CreateHomeModuleButton("经费报账", "报", Color.FromArgb(139, 92, 246), Color.FromArgb(237, 233, 254), () => OpenModule("expense")), 3, 0);
            grid.Controls.Add(CreateHomeModuleButton("凭证封面", "封", Color.FromArgb(234, 179, 8), Color.FromArgb(254, 249, 195), () => OpenModule("voucherCover")), 4, 0);
            grid.Controls.Add(CreateHomeModuleButton("资料维护", "资", Color.FromArgb(100, 116, 139), Color.FromArgb(226, 232, 240), () => OpenModule("party")), 5, 0);
            grid.Controls.Add(CreateHomeModuleButton("授权中心", "权", Color.FromArgb(14, 116, 144), Color.FromArgb(207, 250, 254), () => OpenModule("license")), 6, 0);

            // Sits in the fixed 54-pixel row under the module buttons.
            var footer = new Label
            {
                Text = "© 2026 明远 版权所有",
                Dock = DockStyle.Fill,
                Font = new Font("微软雅黑", 9f),
                ForeColor = Color.FromArgb(100, 116, 139),
                TextAlign = ContentAlignment.MiddleCenter,
                UseCompatibleTextRendering = true
            };
            stack.Controls.Add(footer, 0, 3);
            return outer;
        }
    }
}
