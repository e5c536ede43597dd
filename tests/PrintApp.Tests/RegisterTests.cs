/*
 * Covers the cheque register behind the check, deposit and settlement views: creating, editing,
 * copying, voiding, deleting and printing records, filling party accounts and banks, and reading
 * ticket numbers and amounts. Seed writes a fixed register through CheckRegistryStore before a
 * window opens. Each test then drives Form1 through buttons, dialogs and grid edits. Saved reloads
 * the store each time, so assertions on it check what was stored. The generated table in
 * _excelData holds only printable records, while the register grid opened by 开票登记 shows every
 * record, so one record can sit at different indexes in the two.
 */
using System.ComponentModel;
using System.Data;
using PrintApp.Models;
using PrintApp.Services;

namespace PrintApp.Tests;

public class RegisterTests
{
    /// <summary>Payers 甲/乙, payees 丙/丁; register: ZP00010, an empty record, XJ00007, ZP00009, then extra.</summary>
    private static void Seed(params CheckRecord[] extra)
    {
        var store = new CheckRegistryStore();
        store.Data.Payers.AddRange(new[] { Party("甲公司", "111", "工行"), Party("乙公司", "222", "建行") });
        store.Data.Payees.AddRange(new[] { Party("丙公司", "333", "农行"), Party("丁公司", "444", "中行") });
        // Store order is what Saved() indexes: 0 ZP00010, 1 the empty record, 2 XJ00007, 3
        // ZP00009. The generated table leaves out the empty record, so its rows 0 to 2 are store
        // records 0, 2 and 3.
        store.Data.Records.AddRange(new[] { Rec("甲公司", "丙公司", 1200.5m, "ZP00010"), new CheckRecord(), Rec("乙公司", "丁公司", 300m, "XJ00007"), Rec("甲公司", "丁公司", 50m, "ZP00009") });
        store.Data.Records.AddRange(extra);
        store.Save();
    }

    private static PartyInfo Party(string name, string account, string bank) => new() { Name = name, Account = account, Bank = bank };

    /// <summary>
    /// Payer account and bank come from the two seeded payers: 甲公司 gets 111/工行 and any other name
    /// gets 222/建行. Payee account and bank stay unset.
    /// </summary>
    private static CheckRecord Rec(string payer, string payee, decimal amount, string ticket) => new()
    {
        PayerName = payer, PayerAccount = payer == "甲公司" ? "111" : "222", PayerBank = payer == "甲公司" ? "工行" : "建行",
        PayeeName = payee, Amount = amount, TicketNumber = ticket, PrintDate = new DateTime(2024, 5, 3), Purpose = "货款"
    };

    private static Form1 Open(string module)
    {
        var form = new Form1();
        form.Show();
        Ui.Call(form, "OpenModule", module);
        return form;
    }

    private static DataTable Table(Form1 form) => Ui.Get<DataTable>(form, "_excelData");
    private static DataGridView Grid(Form1 form) => Ui.Get<DataGridView>(form, "_dataGrid");
    private static TextBox Box(Form1 form, string name) => Ui.Get<TextBox>(form, name);
    private static string Text(Form dialog, string name) => Ui.Find<Control>(dialog, name).Text;
    private static BindingList<CheckRecord> Records(Form1 form) => Ui.Get<BindingList<CheckRecord>>(form, "_registeredRecords");
    /// <summary>
    /// The current generated row is counted from 0, while _rowSelector counts from 1; Preview reads
    /// that row's printable values through GetRowData.
    /// </summary>
    private static int Current(Form1 form) => Ui.Get<int>(form, "_currentRowIndex");
    private static Dictionary<string, string> Preview(Form1 form) => (Dictionary<string, string>)Ui.Call(form, "GetRowData", Current(form));
    /// <summary>
    /// Builds a new store on each call, so the list reflects only what reached storage.
    /// </summary>
    private static List<CheckRecord> Saved() => new CheckRegistryStore().Data.Records;
    private static void Select(DataGridView grid, params int[] rows) { grid.ClearSelection(); foreach (var r in rows) grid.Rows[r].Selected = true; }
    /// <summary>
    /// Sets the text and raises OnLeave directly, as when focus leaves the box; the sidebar saves
    /// and fills parties on that event.
    /// </summary>
    private static void Leave(Control box, string text) { box.Text = text; Ui.Call(box, "OnLeave", EventArgs.Empty); }

    /// <summary>
    /// Columns are found by bound property name, which works for generated columns and register
    /// columns alike.
    /// </summary>
    private static int Column(DataGridView grid, string name) => grid.Columns.Cast<DataGridViewColumn>().First(c => c.DataPropertyName == name).Index;

    /// <summary>Types into a cell of the window's grid the way a user does: edit, change, leave.</summary>
    private static void EditCell(DataGridView grid, int row, string column, Action<Control> change)
    {
        // BeginEdit and EndEdit are asserted, so a refused edit fails here rather than in the
        // value checks that follow.
        grid.CurrentCell = grid.Rows[row].Cells[Column(grid, column)];
        Assert.True(grid.BeginEdit(true));
        change(grid.EditingControl);
        Assert.True(grid.EndEdit());
    }

    [Fact]
    public void EachRegisteredViewLoadsItsTemplateTableAndPreviewsTheCurrentRow()
    {
        Ui.Run(() =>
        {
            Seed();
            using var form = Open("check");
            // settlement comes first and last, so the loop also returns to a view after leaving
            // it; every visit must find the same three printable rows.
            foreach (var (module, template) in new[] { ("settlement", "业务委托书"), ("check", "支票"), ("deposit", "进账单"), ("settlement", "业务委托书") })
            {
                // Each view is left scrolled sideways to a current cell at its right before the next one opens,
                // the 进账单 view with a value typed into a cell and not yet entered.
                Grid(form).CurrentCell = Grid(form).Rows[0].Cells[Grid(form).Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).Last().Index];
                // This branch runs when leaving 进账单 for the second 业务委托书. The typed ticket is
                // still only in the editing control, and the last assertion shows that switching
                // modules stores it in record 0.
                if (template == "业务委托书" && Ui.Get<string>(form, "_templatePath").EndsWith("进账单.template.json"))
                {
                    Grid(form).CurrentCell = Grid(form).Rows[0].Cells[Column(Grid(form), "票据号码")];
                    Assert.True(Grid(form).BeginEdit(true));
                    Grid(form).EditingControl.Text = "ZP00099";
                }
                Ui.Call(form, "OpenModule", module);
                Grid(form).Refresh();
                Assert.EndsWith(template + ".template.json", Ui.Get<string>(form, "_templatePath"));
                // Table and grid each hold three rows: the four seeded records minus the empty
                // one.
                Assert.Equal((3, 3), (Table(form).Rows.Count, Grid(form).Rows.Count));
                Ui.Get<NumericUpDown>(form, "_rowSelector").Value = 1;
                // Selector 1 previews ZP00010, and selector 3 previews ZP00009, the third
                // printable record.
                Assert.Equal(("丙公司", "1200.5"), (Preview(form)["收款人"], Preview(form)["金额"]));
                // MoneyConvert turns the preview's 1200.5 into capital figures and into a grouped
                // currency figure, 1,200.50.
                Assert.StartsWith("壹仟贰佰元伍角", MoneyConvert.ConvertByFormat(Preview(form)["金额"], "大写金额"));
                Assert.Contains("1,200.50", MoneyConvert.ConvertByFormat(Preview(form)["金额"], "货币数字"));
                Ui.Get<NumericUpDown>(form, "_rowSelector").Value = 3;
                Assert.Equal(("丁公司", "50"), (Preview(form)["收款人"], Preview(form)["金额"]));
            }
            // The seeded PrintDate arrives split into a four-digit year and a zero-padded month
            // and day.
            Assert.Equal(("2024", "05", "03"), (Preview(form)["年"], Preview(form)["月"], Preview(form)["日"]));
            Assert.Equal("ZP00099", Saved()[0].TicketNumber);
        });
    }

    [Fact]
    public void NewEntriesLandAtTheTopWithThePayersNextTicketsAndAreSaved()
    {
        Ui.Run(() =>
        {
            Seed();
            using var form = Open("check");
            // Assert.Single shows that no message box follows the entry dialog.
            Assert.Single(Ui.Modal(() => Ui.Click(form, "新增"), dialog =>
            {
                // A known payer fills its account and proposes the ticket after its highest one:
                // ZP00010 + 1 = ZP00011.
                Ui.Type(dialog, "payerBox", "甲公司");
                Assert.Equal(("111", "ZP00011"), (Text(dialog, "payerAccountBox"), Text(dialog, "ticketBox")));
                // nextButton keeps the first entry and leaves the dialog open with the ticket
                // advanced to ZP00012. okButton then saves a second entry with a new payee and an
                // amount written with a separator.
                Ui.Fill("nextButton", ("payeeBox", "丙公司"), ("amountBox", "100"))(dialog);
                Assert.Equal("ZP00012", Text(dialog, "ticketBox"));
                Ui.Fill("okButton", ("payeeBox", "新收款人"), ("amountBox", "1,200.50"))(dialog);
            }));

            // The newest entry is record 0. The table now has 3 + 2 = 5 printable rows, with
            // ZP00012 on top and current.
            var top = Records(form)[0];
            Assert.Equal(("甲公司", "111", "工行", 1200.5m), (top.PayerName, top.PayerAccount, top.PayerBank, top.Amount));
            Assert.Equal((5, "ZP00012", "ZP00012"), (Table(form).Rows.Count, Table(form).Rows[0]["票据号码"], Preview(form)["票据号码"]));
            using var again = Open("check");
            // A reopened window lists the new tickets above ZP00010, newest first, and the unknown
            // payee 新收款人 has joined the stored payees.
            Assert.Equal(new[] { "ZP00012", "ZP00011", "ZP00010" }, Table(again).Rows.Cast<DataRow>().Take(3).Select(r => r["票据号码"]));
            Assert.Contains(new CheckRegistryStore().Data.Payees, p => p.Name == "新收款人");
        });
    }

    [Fact]
    public void EditCopyVoidAndDeleteChangeTheRegisterAndAreSaved()
    {
        Ui.Run(() =>
        {
            Seed();
            using var form = Open("check");
            // 编辑 works on the current record, store record 0, and its change is stored at once.
            Ui.Modal(() => Ui.Click(form, "编辑"), Ui.Fill("okButton", ("amountBox", "999"), ("purposeBox", "改")));
            Assert.Equal((999m, "改"), (Saved()[0].Amount, Saved()[0].Purpose));
            // Mono begins an in-cell edit on the double-click before the handler runs.
            var payeeCell = Grid(form).Rows[2].Cells[Column(Grid(form), "收款人")];
            Grid(form).CurrentCell = payeeCell;
            Assert.True(Grid(form).BeginEdit(true));
            // The handler is called with the cell already in edit mode. It opens the entry dialog
            // for generated row 2, which is store record 3. Afterwards the grid shows the new
            // payee and is out of edit mode.
            Ui.Modal(() => Ui.Call(form, "DataGrid_CellDoubleClick", Grid(form), new DataGridViewCellEventArgs(payeeCell.ColumnIndex, 2)), Ui.Fill("okButton", ("payeeBox", "丙公司")));
            Assert.Equal(("丙公司", "333", "丙公司"), (Saved()[3].PayeeName, Saved()[3].PayeeAccount, Table(form).Rows[2]["收款人"]));
            Assert.Equal(("丙公司", false), (Grid(form).Rows[2].Cells[Column(Grid(form), "收款人")].Value, Grid(form).IsCurrentCellInEditMode));

            // Selector 2 makes XJ00007 current. 复制 puts a copy at store index 0 with that payer's
            // next ticket, today's date and a zero amount, and makes the copy current.
            Ui.Get<NumericUpDown>(form, "_rowSelector").Value = 2;
            Ui.Click(form, "复制");
            var copy = Saved()[0];
            Assert.Equal(("乙公司", "丁公司", "XJ00008", DateTime.Today, 0m), (copy.PayerName, copy.PayeeName, copy.TicketNumber, copy.PrintDate, copy.Amount));
            Assert.Equal((0, "XJ00008"), (Current(form), Preview(form)["票据号码"]));

            // After the copy, grid rows 1 and 2 are ZP00010 and XJ00007, which are store records 1
            // and 3, hence flags false, true, false, true, false.
            Select(Grid(form), 1, 2);
            Assert.Contains("2 条", Ui.Modal(() => Ui.Click(form, "作废"), Ui.Yes)[0]);
            Assert.Equal(new[] { false, true, false, true, false }, Saved().Select(r => r.IsVoided));
            // Voided records stay in the generated table, marked 作废, so it still has four rows.
            Assert.Equal((4, "作废"), (Table(form).Rows.Count, Table(form).Rows[1]["状态"]));
            Select(Grid(form), 1);
            // Selecting only an already voided row leaves nothing to void, and a message box says
            // so.
            Assert.Contains("没有可作废", Ui.Modal(() => Ui.Click(form, "作废"), Ui.Ok)[0]);

            // Row 0 is the copy. Answering No keeps all five records; Yes removes it and leaves
            // the seeded tickets in order.
            Select(Grid(form), 0);
            Ui.Modal(() => Ui.Click(form, "删除"), Ui.No);
            Assert.Equal(5, Saved().Count);
            Ui.Modal(() => Ui.Click(form, "删除"), Ui.Yes);
            Assert.Equal(new[] { "ZP00010", "", "XJ00007", "ZP00009" }, Saved().Select(r => r.TicketNumber));
            Assert.Equal(3, Table(form).Rows.Count);
        });
    }

    [Fact]
    public void CurrentDataPanelSavesTypedValuesMovesAndFillsParties()
    {
        Ui.Run(() =>
        {
            // With nothing registered (and no cheque view to start a record) the sidebar's save
            // has nothing to save, and says nothing.
            using (var empty = Open("expense"))
                Assert.Empty(Ui.Modal(() => Ui.Click(empty, "保存当前数据")));
            Seed();
            using var form = Open("check");
            // Leaving the purpose box stores the value into the current record, store record 0,
            // without any button.
            Leave(Box(form, "_inputPurpose"), "办公");
            Assert.Equal("办公", Saved()[0].Purpose);
            // The amount is only set, not left, so 保存 is what stores it, reading 2,000 as 2000 and
            // showing it without the separator.
            Box(form, "_inputAmount").Text = "2,000";
            Assert.Contains("已保存", Ui.Modal(() => Ui.Click(form, "保存"), Ui.Ok)[0]);
            Assert.Equal((2000m, "2000"), (Saved()[0].Amount, Table(form).Rows[0]["金额"]));

            // 下一条 moves to index 1, generated row 1, which is XJ00007 with payee 丁公司; moving on
            // and back returns to it.
            Ui.Click(form, "下一条");
            Assert.Equal((1, "丁公司"), (Current(form), Box(form, "_inputPayeeName").Text));
            Ui.Click(form, "下一条");
            Ui.Click(form, "上一条");
            Assert.Equal((1, "XJ00007"), (Current(form), Box(form, "_inputTicketNumber").Text));

            // The party picker fills the chosen payee's account and bank into the sidebar and into
            // the current record, store record 2.
            Ui.Modal(() => Ui.Click(form, "选择收款人"), dialog =>
            {
                Ui.Find<DataGridView>(dialog, "partyGrid").Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Name"].Value == "丙公司").Selected = true;
                Ui.Click(dialog, "okButton");
            });
            Assert.Equal(("333", "农行"), (Box(form, "_inputPayeeAccount").Text, Box(form, "_inputPayeeBank").Text));
            Assert.Equal(("丙公司", "333", "农行"), (Saved()[2].PayeeName, Saved()[2].PayeeAccount, Saved()[2].PayeeBank));

            // Leaving the payer name box fills account and bank from the known payer and stores
            // them, and the payer stays in the stored list.
            Leave(Box(form, "_inputPayerName"), "甲公司");
            Assert.Equal(("111", "工行"), (Box(form, "_inputPayerAccount").Text, Box(form, "_inputPayerBank").Text));
            Assert.Equal(("111", "工行"), (Saved()[2].PayerAccount, Saved()[2].PayerBank));
            Assert.Contains(new CheckRegistryStore().Data.Payers, p => p.Name == "甲公司" && p.Account == "111");

            // OnOpenRegistry switches to the register grid, where every record has a row, so index
            // 2 there is the grid's current row.
            Ui.Call(form, "OnOpenRegistry", null, EventArgs.Empty);
            Ui.Click(form, "下一条");
            Ui.Click(form, "下一条");
            Assert.Equal((2, 2), (Current(form), Grid(form).CurrentRow.Index));
            // Store record 2 now has payer 甲公司. Its copy keeps purpose 货款 and takes 甲公司's next
            // ticket, ZP00011, rather than one following XJ00007.
            Ui.Click(form, "复制");
            Assert.Equal(("货款", "ZP00011"), (Saved()[0].Purpose, Saved()[0].TicketNumber));
        });
    }

    [Fact]
    public void TypingInTheGeneratedTableReachesTheRecordAndIsShownNormalised()
    {
        Ui.Run(() =>
        {
            Seed();
            using var form = Open("check");
            // Generated row 1 is store record 2. The amount typed with ¥ and separators is stored
            // as 1200.5 and formatted as 1200.5.
            EditCell(Grid(form), 1, "金额", box => box.Text = "¥1,200.50");
            // A known payee also fills its account and bank, and the sidebar shows it.
            EditCell(Grid(form), 1, "收款人", box => box.Text = "丙公司");
            Assert.Equal((1200.5m, "丙公司", "333", "农行"), (Saved()[2].Amount, Saved()[2].PayeeName, Saved()[2].PayeeAccount, Saved()[2].PayeeBank));
            Assert.Equal(("1200.5", "丙公司"), (Grid(form).Rows[1].Cells["金额"].FormattedValue, Box(form, "_inputPayeeName").Text));

            var june15 = new DateTime(2024, 6, 15);
            // The 日期 column edits through a CalendarEditingControl. The picked date becomes
            // PrintDate and is split into 年, 月 and 日 as MoneyConvert.GetCheckDateParts splits it.
            EditCell(Grid(form), 1, "日期", picker => Assert.IsType<CalendarEditingControl>(picker).Value = june15);
            Assert.Equal(june15, Saved()[2].PrintDate);
            var row = Table(form).Rows[1];
            Assert.Equal(MoneyConvert.GetCheckDateParts(june15), ((string)row["年"], (string)row["月"], (string)row["日"]));
        });
    }

    [Fact]
    public void RegisterMenuShowsEveryRecordWithAllColumnsEditableAndVoidedMarked()
    {
        Ui.Run(() =>
        {
            // The extra voided record gives five register rows, the last one voided.
            Seed(new CheckRecord { PayeeName = "作废户", IsVoided = true });
            using var form = Open("deposit");
            var data = (ToolStripMenuItem)form.MainMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "数据");
            data.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "开票登记").PerformClick();

            var grid = Grid(form);
            // All five records appear, the empty one included, across 20 columns, and the bank
            // columns are editable too.
            Assert.Equal((5, 20), (grid.Rows.Count, grid.Columns.Count));
            Assert.Contains(grid.Columns.Cast<DataGridViewColumn>(), c => c.HeaderText == "出票人开户银行" && !c.ReadOnly);
            Assert.Equal(("ZP00010", "作废"), (grid.Rows[0].Cells["TicketNumber"].FormattedValue, grid.Rows[4].Cells["Status"].FormattedValue));
            // Voided rows get a light red background, ARGB 254, 226, 226.
            Assert.Equal(Color.FromArgb(254, 226, 226), grid.Rows[4].DefaultCellStyle.BackColor);

            // Row 1 is the empty record, store record 1. Naming payee 丁公司 fills account 444, which
            // both the store and the grid cell show.
            EditCell(grid, 1, "PayeeName", box => box.Text = "丁公司");
            EditCell(grid, 1, "Notes", box => box.Text = "补录");
            Assert.Equal(("丁公司", "444", "补录"), (Saved()[1].PayeeName, Saved()[1].PayeeAccount, Saved()[1].Notes));
            Assert.Equal("444", grid.Rows[1].Cells["PayeeAccount"].FormattedValue);
        });
    }

    /// <summary>
    /// Finds a party grid row by its Name cell; First throws when no row has that name.
    /// </summary>
    private static DataGridViewRow PartyRow(Form dialog, string grid, string name) =>
        Ui.Find<DataGridView>(dialog, grid).Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Name"].Value == name);

    [Fact]
    public void PartyMaintenanceAddsEditsAndDeletesPartiesThatLookupsThenUse()
    {
        Ui.Run(() =>
        {
            Seed();
            using var form = Open("check");
            // 维护出票人 opens the party dialog on its first tab. The added row, the changed account
            // and the deletion are kept through okButton, while the third dialog's edit is
            // discarded by cancelButton.
            Ui.Modal(() => Ui.Click(form, "维护出票人"), dialog =>
            {
                Assert.Equal(0, Ui.Find<TabControl>(dialog, "partyTabs").SelectedIndex);
                Ui.Click(dialog, "addButton");
                var grid = Ui.Find<DataGridView>(dialog, "payerGrid");
                var added = grid.Rows[grid.Rows.Count - 1].Cells;
                (added["Name"].Value, added["Account"].Value, added["Bank"].Value) = ("戊公司", "555", "招行");
                PartyRow(dialog, "payerGrid", "甲公司").Cells["Account"].Value = "1110";
                grid.ClearSelection();
                // Deleting works from one selected cell, without selecting the whole row.
                PartyRow(dialog, "payerGrid", "乙公司").Cells["Name"].Selected = true;
                Ui.Click(dialog, "deleteButton");
                Ui.Click(dialog, "okButton");
            });
            Ui.Modal(() => Ui.Click(form, "维护收款人"), dialog =>
            {
                Assert.Equal(1, Ui.Find<TabControl>(dialog, "partyTabs").SelectedIndex);
                Ui.Find<DataGridView>(dialog, "payeeGrid").ClearSelection();
                PartyRow(dialog, "payeeGrid", "丁公司").Cells["Bank"].Selected = true;
                Ui.Click(dialog, "deleteButton");
                Ui.Click(dialog, "okButton");
            });
            // OpenModule with party shows the same dialog modally.
            Ui.Modal(() => Ui.Call(form, "OpenModule", "party"), dialog =>
            {
                PartyRow(dialog, "payerGrid", "戊公司").Cells["Bank"].Value = "不保存";
                Ui.Click(dialog, "cancelButton");
            });

            var store = new CheckRegistryStore();
            // Payers are compared sorted, so their stored order does not matter.
            Assert.Equal(new[] { "戊公司:555:招行", "甲公司:1110:工行" }, store.Data.Payers.Select(p => $"{p.Name}:{p.Account}:{p.Bank}").OrderBy(t => t));
            Assert.Equal(new[] { "丙公司" }, store.Data.Payees.Select(p => p.Name));
            // The newly added payer is used for lookups at once.
            Leave(Box(form, "_inputPayerName"), "戊公司");
            Assert.Equal(("555", "招行"), (Box(form, "_inputPayerAccount").Text, Box(form, "_inputPayerBank").Text));
        });
    }

    [Fact]
    public void LegacyWorkbookLandsItsRecordsAndPartiesInTheRegister()
    {
        Ui.Run(() =>
        {
            Seed();
            // The workbook goes to a file with a unique name under the temp folder.
            var path = Path.Combine(Path.GetTempPath(), "printapp-tests", Guid.NewGuid().ToString("N") + ".xlsx");
            using (var package = new OfficeOpenXml.ExcelPackage())
            {
                // Writes each row starting at spreadsheet row 2 and column 1, leaving row 1 empty.
                void Sheet(string name, params object[][] rows)
                {
                    var sheet = package.Workbook.Worksheets.Add(name);
                    for (var r = 0; r < rows.Length; r++)
                        for (var c = 0; c < rows[r].Length; c++)
                            sheet.Cells[r + 2, c + 1].Value = rows[r][c];
                }
                // 支票 rows hold year, month, day, payee, amount and purpose, and the third row has
                // only a date. 进账单 rows hold the date, the payer with account and bank, the payee
                // with account and bank, the amount, the ticket prefix and the ticket suffix.
                Sheet("支票", new object[] { 2023, 7, 1, "旧收款人A", "1,500.00", "租金" }, new object[] { 2023, 8, 2, "丙公司", 88, "杂费" }, new object[] { 2023, 8, 3 });
                Sheet("进账单", new object[] { 2023, 7, 1, "旧出票人", "666", "老银行", "旧收款人A", "777", "收款银行", 1500, "ZP", "00020" },
                    new object[] { 2023, 8, 2, "甲公司", "", "", "丙公司", "", "", 88, "XJ", "00030" });
                Sheet("出票人", new object[] { "旧出票人", "666", "老银行" });
                Sheet("收款人", new object[] { "新收款人B", "888", "某行" });
                package.SaveAs(new FileInfo(path));
            }

            using var form = Open("check");
            // The migration button shows a file dialog whose empty ComboBox takes the path before
            // Open; a message box then reports the count.
            var said = Ui.Modal(() => Ui.Click(form, "迁移旧Excel资料"), dialog =>
            {
                Ui.All(dialog).First(c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = path;
                Ui.Click(dialog, "Open");
            }, Ui.Ok);
            // Two records are migrated; the date-only 支票 row yields none.
            Assert.Contains("已迁移 2 条", said[1]);

            var store = new CheckRegistryStore();
            // Migrated records follow the four seeded ones. Purpose comes from the 支票 rows and the
            // ticket joins the 进账单 prefix and suffix. The blank accounts and banks of 甲公司 and 丙公司
            // are filled from the stored parties.
            Assert.Equal(new[]
            {
                "2023-07-01 旧出票人/666/老银行 旧收款人A/777/收款银行 1500 租金 ZP00020",
                "2023-08-02 甲公司/111/工行 丙公司/333/农行 88 杂费 XJ00030"
            }, store.Data.Records.Skip(4).Select(r =>
                $"{r.PrintDate:yyyy-MM-dd} {r.PayerName}/{r.PayerAccount}/{r.PayerBank} {r.PayeeName}/{r.PayeeAccount}/{r.PayeeBank} {r.Amount:0.##} {r.Purpose} {r.TicketNumber}"));
            // Parties from the 出票人 and 收款人 sheets join the stored lists.
            Assert.Contains(store.Data.Payers, p => p.Name == "旧出票人" && p.Account == "666");
            Assert.Contains(store.Data.Payees, p => p.Name == "新收款人B" && p.Bank == "某行");
            // Six grid rows match the 4 + 2 stored records, while the generated table holds the 3
            // + 2 printable ones.
            Assert.Equal((6, 5), (Grid(form).Rows.Count, Table(form).Rows.Count));
        });
    }

    [Fact]
    public void NextTicketIsPerPayerFromItsHighestTicketVoidedIncluded()
    {
        Ui.Run(() =>
        {
            // The extras give 甲公司 tickets ZP0099 and ZP100, the latter under a padded name, and
            // 乙公司 a voided XJ00009. Abc Co gets A9 and ABC CO a ticket without digits. 丁 gets no
            // ticket.
            Seed(Rec("甲公司", "丙公司", 1, "ZP0099"), Rec(" 甲公司 ", "丙公司", 1, "ZP100"), new CheckRecord { PayerName = "乙公司", TicketNumber = "XJ00009", IsVoided = true },
                Rec("Abc Co", "丙公司", 1, "A9"), Rec("ABC CO", "丙公司", 1, "现金"), Rec("丁", "丙公司", 1, ""));
            using var form = Open("check");
            // Names are matched trimmed and ignoring case, and the highest number plus one keeps
            // its prefix. 甲公司 goes from 100 to ZP101, 乙公司 from the voided 9 to XJ00010, and Abc Co
            // from 9 to A10. 丁 has no number and no entry.
            var next = (Dictionary<string, string>)Ui.Call(form, "BuildNextTicketNumbersByPayer", (CheckRecord)null);
            Assert.Equal(new[] { "Abc Co:A10", "乙公司:XJ00010", "甲公司:ZP101" }, next.Select(p => $"{p.Key}:{p.Value}").OrderBy(t => t, StringComparer.Ordinal));
            // Passing record 5, which holds ZP100, leaves it out. The highest 甲公司 number is then
            // 99 in ZP0099, giving ZP0100 at that ticket's width.
            Assert.Equal("ZP0100", Ui.Call(form, "NextTicketNumberForPayer", "甲公司", Records(form)[5]));

            Ui.Modal(() => Ui.Click(form, "新增"), dialog =>
            {
                Ui.Type(dialog, "payerBox", "乙公司");
                Assert.Equal("XJ00010", Text(dialog, "ticketBox"));
                // Clearing the proposed ticket before OK still saves XJ00010, so an empty ticket
                // is filled with the payer's next one.
                Ui.Fill("okButton", ("ticketBox", ""), ("payeeBox", "丙公司"))(dialog);
            });
            Assert.Equal("XJ00010", Saved()[0].TicketNumber);
        });
    }

    [Fact]
    public void GeneratedTableRowsMapToPrintableRecordsSkippingEmptyOnes()
    {
        Ui.Run(() =>
        {
            // The extras are a voided record with nothing else, one with only a payer name, and
            // one with only a ticket.
            Seed(new CheckRecord { IsVoided = true }, new CheckRecord { PayerName = "甲公司" }, new CheckRecord { TicketNumber = "ZP1" });
            using var form = Open("check");
            var records = Records(form);
            // Store records 1 (empty) and 5 (payer only) get no generated row. The voided blank
            // record 4 and the ticket-only record 6 do.
            var printable = new[] { 0, 2, 3, 4, 6 }.Select(i => records[i]).ToList();
            for (var i = 0; i < printable.Count; i++)
            {
                // Position i gives the i-th printable record, and that record's Id gives back i.
                Assert.Same(printable[i], Ui.Call(form, "GetPrintableRecordByPreviewIndex", i));
                Assert.Equal(i, Ui.Call(form, "GetPrintableRecordIndex", printable[i].Id));
                Assert.Equal((printable[i].TicketNumber, printable[i].Status), (Table(form).Rows[i]["票据号码"], Table(form).Rows[i]["状态"]));
            }
            // Past the last printable row the lookup gives null, and a record without a row gives
            // −1.
            Assert.Null(Ui.Call(form, "GetPrintableRecordByPreviewIndex", 5));
            Assert.Equal(-1, Ui.Call(form, "GetPrintableRecordIndex", records[1].Id));
            // Row 3 is the voided blank record, shaded like voided rows in the register.
            Assert.Equal(Color.FromArgb(254, 226, 226), Grid(form).Rows[3].DefaultCellStyle.BackColor);
        });
    }

    [Fact]
    public void VoidingInTheRegisterKeepsTheRecordMarkedAndUnprinted()
    {
        Ui.Run(() =>
        {
            Seed();
            using var form = Open("check");
            // In the register every record has a row, so row 2 is XJ00007, store record 2; voiding
            // keeps all four records.
            Ui.Call(form, "OnOpenRegistry", null, EventArgs.Empty);
            Select(Grid(form), 2);
            Ui.Modal(() => Ui.Click(form, "作废"), Ui.Yes);
            Assert.Equal((4, true), (Saved().Count, Saved()[2].IsVoided));

            // Marking indexes 0 and 1 as cheque-printed leaves only record 0 with a cheque print
            // time; the voided record is not stamped.
            new CheckRegistryStore().MarkPrinted(new[] { 0, 1 }, deposit: false);
            Assert.Equal(new[] { true, false, false, false }, Saved().Select(r => r.CheckPrintedAt.HasValue));
            using var again = Open("deposit");
            // The deposit view's status shows only the void mark, empty for the cheque-printed
            // record 0 and for ZP00009.
            Assert.Equal(new object[] { "", "作废", "" }, Table(again).Rows.Cast<DataRow>().Select(r => r["状态"]));
        });
    }

    [Fact]
    public void PartyFillMatchesNamesTrimmedAndIgnoringCaseAndLeavesUnknownNamesAlone()
    {
        Ui.Run(() =>
        {
            // Replaces the parties with one payer and no payees.
            new CheckRegistryStore().ReplaceParties(new[] { Party("Abc Co", "9", "B") }, new PartyInfo[0]);
            using var form = Open("check");
            var record = new CheckRecord { PayerName = " ABC co ", PayeeName = "无此人", PayeeAccount = "keep", PayeeBank = "keep" };
            // true fills the payer side and false the payee side. The payer name matches after
            // trimming and ignoring case, and the unknown payee keeps its account and bank.
            Ui.Call(form, "FillPartyInfo", record, true);
            Ui.Call(form, "FillPartyInfo", record, false);
            Assert.Equal(("9", "B", "keep", "keep"), (record.PayerAccount, record.PayerBank, record.PayeeAccount, record.PayeeBank));

            Ui.Modal(() => Ui.Click(form, "新增"), dialog =>
            {
                // In the entry dialog a match fills the account, and a name that stops matching
                // clears that filled account. An account typed by hand survives a non-matching
                // name.
                Ui.Type(dialog, "payerBox", "abc co");
                Assert.Equal("9", Text(dialog, "payerAccountBox"));
                Ui.Type(dialog, "payerBox", "abc");
                Assert.Equal("", Text(dialog, "payerAccountBox"));
                Ui.Type(dialog, "payerAccountBox", "typed");
                Ui.Type(dialog, "payerBox", "abcd");
                Assert.Equal("typed", Text(dialog, "payerAccountBox"));
                Ui.Cancel(dialog);
            });
        });
    }

    [Fact]
    public void AmountsAreReadWithCurrencySignsAndSeparatorsAndTextIsRefused()
    {
        Ui.Run(() =>
        {
            Seed();
            using var form = Open("check");
            // Neither text nor a negative amount is accepted. Each attempt shows a message box
            // while the dialog stays open, and after cancelling no record has been added.
            foreach (var text in new[] { "abc", "-5" })
            {
                Ui.Modal(() => Ui.Click(form, "新增"), dialog =>
                {
                    var inner = Ui.Modal(() => Ui.Fill("okButton", ("payeeBox", "丙公司"), ("amountBox", text))(dialog), Ui.Ok);
                    Assert.Contains("金额格式不正确", inner[0]);
                    Assert.True(dialog.Visible);
                    Ui.Cancel(dialog);
                });
            }
            Assert.Equal(4, Saved().Count);

            // Generated row 2 is store record 3; the full-width ￥ and the separator are accepted.
            EditCell(Grid(form), 2, "金额", box => box.Text = "￥3,000");
            Assert.Equal(3000m, Saved()[3].Amount);
            // Text that is not a number leaves the stored 3000 unchanged, and the cell shows 3000
            // again. A blank amount then stores 0.
            EditCell(Grid(form), 2, "金额", box => box.Text = "三千");
            Assert.Equal((3000m, "3000"), (Saved()[3].Amount, Table(form).Rows[2]["金额"]));
            EditCell(Grid(form), 2, "金额", box => box.Text = " ");
            Assert.Equal(0m, Saved()[3].Amount);

            // Where the period groups digits (de-DE), "1200.50" is still 1200.5, in words too.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Ui.Modal(() => Ui.Click(form, "新增"), Ui.Fill("okButton", ("payeeBox", "丙公司"), ("amountBox", "1200.50")));
                Assert.Equal(1200.5m, Saved()[0].Amount);
                Assert.Equal("壹仟贰佰元伍角整", MoneyConvert.GetUpperMoney(Preview(form)["金额"]));
            }
            finally
            {
                // Restored in finally so later code runs under the thread's original culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        });
    }

    [Fact]
    public void TicketNumberSurvivesSaveAndReloadThroughPrefixAndSuffix()
    {
        Ui.Run(() =>
        {
            var store = new CheckRegistryStore();
            // Record 0's ticket is changed after adding and before Save, so the stored value is
            // XJ0005.
            foreach (var ticket in new[] { "ZP00123", "00077", "现金支票", "" })
                store.Data.Records.Add(new CheckRecord { PayeeName = "丙公司", TicketNumber = ticket });
            store.Data.Records[0].TicketNumber = "XJ0005";
            store.Save();

            // Saving splits tickets: XJ0005 into XJ and 0005, 00077 into an empty prefix and
            // 00077, and 现金支票 into itself and an empty suffix. An empty ticket gives two empty
            // parts, and loading joins the parts back.
            Assert.Equal(new[] { "XJ:0005", ":00077", "现金支票:", ":" }, Saved().Select(r => r.TicketPrefix + ":" + r.TicketSuffix));
            using var form = Open("check");
            Assert.Equal(new[] { "XJ0005", "00077", "现金支票", "" }, Records(form).Select(r => r.TicketNumber));
            Assert.Equal("XJ0005", Table(form).Rows[0]["票据号码"]);
        });
    }
}
