using System.ComponentModel;
using System.Data;
using PrintApp.Models;
using PrintApp.Services;

namespace PrintApp.Tests;

public class RegisterTests
{
    private static readonly DateTime May3 = new(2024, 5, 3);

    /// <summary>Two payers, two payees; the register holds an empty record between printable ones.</summary>
    private static void Seed(params CheckRecord[] extra)
    {
        var store = new CheckRegistryStore();
        store.Data.Payers.Add(new PartyInfo { Name = "甲公司", Account = "111", Bank = "工行" });
        store.Data.Payers.Add(new PartyInfo { Name = "乙公司", Account = "222", Bank = "建行" });
        store.Data.Payees.Add(new PartyInfo { Name = "丙公司", Account = "333", Bank = "农行" });
        store.Data.Payees.Add(new PartyInfo { Name = "丁公司", Account = "444", Bank = "中行" });
        store.Data.Records.Add(Rec("甲公司", "丙公司", 1200.5m, "ZP00010"));
        store.Data.Records.Add(new CheckRecord());
        store.Data.Records.Add(Rec("乙公司", "丁公司", 300m, "XJ00007"));
        store.Data.Records.Add(Rec("甲公司", "丁公司", 50m, "ZP00009"));
        store.Data.Records.AddRange(extra);
        store.Save();
    }

    private static CheckRecord Rec(string payer, string payee, decimal amount, string ticket) => new()
    {
        PayerName = payer, PayerAccount = payer == "甲公司" ? "111" : "222", PayerBank = payer == "甲公司" ? "工行" : "建行",
        PayeeName = payee, Amount = amount, TicketNumber = ticket, PrintDate = May3, Purpose = "货款"
    };

    private static Form1 Open(string module)
    {
        var form = new Form1();
        form.Show();
        Ui.Call(form, "OpenModule", module);
        return form;
    }

    private static DataTable Table(Form1 form) => Ui.Get<DataTable>(form, "_excelData");
    private static BindingList<CheckRecord> Records(Form1 form) => Ui.Get<BindingList<CheckRecord>>(form, "_registeredRecords");
    private static int Current(Form1 form) => Ui.Get<int>(form, "_currentRowIndex");
    private static Dictionary<string, string> Preview(Form1 form) => (Dictionary<string, string>)Ui.Call(form, "GetRowData", Current(form));
    private static List<CheckRecord> Saved() => new CheckRegistryStore().Data.Records;

    [Fact]
    public void EachRegisteredViewLoadsItsTemplateTableAndPreviewsTheCurrentRow()
    {
        Ui.Run(() =>
        {
            Seed();
            using var form = Open("check");
            foreach (var (module, template) in new[] { ("check", "支票"), ("deposit", "进账单"), ("settlement", "业务委托书") })
            {
                Ui.Call(form, "OpenModule", module);
                Assert.EndsWith(template + ".template.json", Ui.Get<string>(form, "_templatePath"));
                Assert.Equal(3, Table(form).Rows.Count);
                Assert.Equal(3, Ui.Get<DataGridView>(form, "_dataGrid").Rows.Count);
                Ui.Get<NumericUpDown>(form, "_rowSelector").Value = 1;
                var row = Preview(form);
                Assert.Equal("丙公司", row["收款人"]);
                Assert.Equal("1200.5", row["金额"]);
                Assert.StartsWith("壹仟贰佰元伍角", MoneyConvert.ConvertByFormat(row["金额"], "大写金额"));
                Assert.Contains("1,200.50", MoneyConvert.ConvertByFormat(row["金额"], "货币数字"));
                Ui.Get<NumericUpDown>(form, "_rowSelector").Value = 3;
                Assert.Equal("丁公司", Preview(form)["收款人"]);
                Assert.Equal("50", Preview(form)["金额"]);
            }
            Assert.Equal(("2024", "05", "03"), (Preview(form)["年"], Preview(form)["月"], Preview(form)["日"]));
        });
    }

    [Fact]
    public void NewEntriesLandAtTheTopWithThePayersNextTicketsAndAreSaved()
    {
        Ui.Run(() =>
        {
            Seed();
            using var form = Open("check");
            var said = Ui.Modal(() => Ui.Click(form, "新增"), dialog =>
            {
                Ui.Type(dialog, "payerBox", "甲公司");
                Assert.Equal("111", Ui.Find<Control>(dialog, "payerAccountBox").Text);
                Assert.Equal("ZP00011", Ui.Find<Control>(dialog, "ticketBox").Text);
                Ui.Fill("nextButton", ("payeeBox", "丙公司"), ("amountBox", "100"), ("purposeBox", "材料"))(dialog);
                Assert.Equal("ZP00012", Ui.Find<Control>(dialog, "ticketBox").Text);
                Ui.Fill("okButton", ("payeeBox", "新收款人"), ("amountBox", "1,200.50"))(dialog);
            });
            Assert.Single(said);

            var records = Records(form);
            Assert.Equal(new[] { "ZP00012", "ZP00011" }, records.Take(2).Select(r => r.TicketNumber));
            Assert.Equal(("甲公司", "111", "工行", 1200.5m), (records[0].PayerName, records[0].PayerAccount, records[0].PayerBank, records[0].Amount));
            Assert.Equal(("丙公司", "333"), (records[1].PayeeName, records[1].PayeeAccount));
            Assert.Equal("ZP00012", Table(form).Rows[0]["票据号码"]);
            Assert.Equal("ZP00012", Preview(form)["票据号码"]);
            Assert.Equal(5, Table(form).Rows.Count);

            using var again = Open("check");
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
            var grid = Ui.Get<DataGridView>(form, "_dataGrid");

            Ui.Modal(() => Ui.Click(form, "编辑"), Ui.Fill("okButton", ("amountBox", "999"), ("purposeBox", "改")));
            Assert.Equal((999m, "改"), (Saved()[0].Amount, Saved()[0].Purpose));

            Ui.Modal(() => Ui.Call(form, "DataGrid_CellDoubleClick", grid, new DataGridViewCellEventArgs(1, 2)),
                dialog => { Assert.Equal("ZP00009", Ui.Find<Control>(dialog, "ticketBox").Text); Ui.Fill("okButton", ("payeeBox", "丙公司"))(dialog); });
            Assert.Equal(("丙公司", "333"), (Saved()[3].PayeeName, Saved()[3].PayeeAccount));
            Assert.Equal("丙公司", Table(form).Rows[2]["收款人"]);

            Ui.Get<NumericUpDown>(form, "_rowSelector").Value = 2;
            Ui.Click(form, "复制");
            var copy = Saved()[0];
            Assert.Equal(("乙公司", "丁公司", "XJ00008", DateTime.Today, 0m), (copy.PayerName, copy.PayeeName, copy.TicketNumber, copy.PrintDate, copy.Amount));
            Assert.Equal(0, Current(form));
            Assert.Equal("XJ00008", Preview(form)["票据号码"]);

            grid.ClearSelection();
            grid.Rows[1].Selected = true;
            grid.Rows[2].Selected = true;
            var said = Ui.Modal(() => Ui.Click(form, "作废"), Ui.Yes);
            Assert.Contains("2 条", said[0]);
            Assert.Equal(new[] { false, true, false, true, false }, Saved().Select(r => r.IsVoided));
            Assert.Equal("作废", Table(form).Rows[1]["状态"]);
            Assert.Equal(4, Table(form).Rows.Count);
            grid.ClearSelection();
            grid.Rows[1].Selected = true;
            said = Ui.Modal(() => Ui.Click(form, "作废"), Ui.Ok);
            Assert.Contains("没有可作废", said[0]);

            grid.ClearSelection();
            grid.Rows[0].Selected = true;
            said = Ui.Modal(() => Ui.Click(form, "删除"), Ui.No);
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
            Seed();
            using var form = Open("check");
            TextBox Box(string name) => Ui.Get<TextBox>(form, name);
            void Leave(string name, string text) { Box(name).Text = text; Ui.Call(Box(name), "OnLeave", EventArgs.Empty); }

            Assert.Equal("丙公司", Box("_inputPayeeName").Text);
            Leave("_inputPurpose", "办公");
            Assert.Equal("办公", Saved()[0].Purpose);
            Box("_inputAmount").Text = "2,000";
            Assert.Contains("已保存", Ui.Modal(() => Ui.Click(form, "保存"), Ui.Ok)[0]);
            Assert.Equal(2000m, Saved()[0].Amount);
            Assert.Equal("2000", Table(form).Rows[0]["金额"]);

            Ui.Click(form, "下一条");
            Assert.Equal((1, "丁公司"), (Current(form), Box("_inputPayeeName").Text));
            Ui.Click(form, "下一条");
            Ui.Click(form, "上一条");
            Assert.Equal((1, "XJ00007"), (Current(form), Box("_inputTicketNumber").Text));

            Ui.Modal(() => Ui.Click(form, "选择收款人"), dialog =>
            {
                var partyGrid = Ui.Find<DataGridView>(dialog, "partyGrid");
                partyGrid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Name"].Value == "丙公司").Selected = true;
                Ui.Click(dialog, "okButton");
            });
            Assert.Equal(("丙公司", "333", "农行"), (Box("_inputPayeeName").Text, Box("_inputPayeeAccount").Text, Box("_inputPayeeBank").Text));
            Assert.Equal(("丙公司", "333", "农行"), (Saved()[2].PayeeName, Saved()[2].PayeeAccount, Saved()[2].PayeeBank));

            Leave("_inputPayerName", "甲公司");
            Assert.Equal(("111", "工行"), (Box("_inputPayerAccount").Text, Box("_inputPayerBank").Text));
            Assert.Equal(("甲公司", "111", "工行"), (Saved()[2].PayerName, Saved()[2].PayerAccount, Saved()[2].PayerBank));
            var payer = new CheckRegistryStore().Data.Payers.Single(p => p.Name == "甲公司");
            Assert.Equal(("111", "工行"), (payer.Account, payer.Bank));
        });
    }

    /// <summary>Types into a cell of the window's grid the way a user does: edit, change, leave.</summary>
    private static void EditCell(DataGridView grid, int row, string column, Action<Control> change)
    {
        grid.CurrentCell = grid.Rows[row].Cells[grid.Columns.Cast<DataGridViewColumn>().First(c => c.DataPropertyName == column).Index];
        Assert.True(grid.BeginEdit(true));
        change(grid.EditingControl);
        Assert.True(grid.EndEdit());
    }

    [Fact]
    public void TypingInTheGeneratedTableReachesTheRecordAndIsShownNormalised()
    {
        Ui.Run(() =>
        {
            Seed();
            using var form = Open("check");
            var grid = Ui.Get<DataGridView>(form, "_dataGrid");

            EditCell(grid, 1, "金额", box => box.Text = "¥1,200.50");
            EditCell(grid, 1, "收款人", box => box.Text = "丙公司");
            Assert.Equal((1200.5m, "丙公司", "333", "农行"), (Saved()[2].Amount, Saved()[2].PayeeName, Saved()[2].PayeeAccount, Saved()[2].PayeeBank));
            Assert.Equal("1200.5", Table(form).Rows[1]["金额"]);
            Assert.Equal("1200.5", grid.Rows[1].Cells["金额"].FormattedValue);
            Assert.Equal("丙公司", Ui.Get<TextBox>(form, "_inputPayeeName").Text);

            var june15 = new DateTime(2024, 6, 15);
            EditCell(grid, 1, "日期", picker => Assert.IsType<CalendarEditingControl>(picker).Value = june15);
            Assert.Equal(june15, Saved()[2].PrintDate);
            var (year, month, day) = MoneyConvert.GetCheckDateParts(june15);
            Assert.Equal((year, month, day), ((string)Table(form).Rows[1]["年"], (string)Table(form).Rows[1]["月"], (string)Table(form).Rows[1]["日"]));

            Ui.Call(form, "OpenModule", "deposit");
            EditCell(grid, 1, "票据号码", box => box.Text = " XJ00100 ");
            Assert.Equal(("XJ00100", "2024", "06", "15"), (Saved()[2].TicketNumber, Table(form).Rows[1]["年"], Table(form).Rows[1]["月"], Table(form).Rows[1]["日"]));
        });
    }

    [Fact]
    public void RegisterMenuShowsEveryRecordWithAllColumnsEditableAndVoidedMarked()
    {
        Ui.Run(() =>
        {
            Seed(new CheckRecord { PayerName = "乙公司", PayeeName = "作废户", IsVoided = true });
            using var form = Open("deposit");
            var data = (ToolStripMenuItem)form.MainMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "数据");
            data.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "开票登记").PerformClick();

            var grid = Ui.Get<DataGridView>(form, "_dataGrid");
            Assert.True(Ui.Get<bool>(form, "_showingRegistryGrid"));
            Assert.Equal(5, grid.Rows.Count);
            Assert.Equal(20, grid.Columns.Count);
            Assert.Contains(grid.Columns.Cast<DataGridViewColumn>(), c => c.HeaderText == "出票人开户银行" && !c.ReadOnly);
            Assert.Equal("作废", grid.Rows[4].Cells["Status"].FormattedValue);
            Assert.Equal(Color.FromArgb(254, 226, 226), grid.Rows[4].DefaultCellStyle.BackColor);
            Assert.Equal("ZP00010", grid.Rows[0].Cells["TicketNumber"].FormattedValue);

            EditCell(grid, 1, "PayeeName", box => box.Text = "丁公司");
            EditCell(grid, 1, "Notes", box => box.Text = "补录");
            Assert.Equal(("丁公司", "444", "补录"), (Saved()[1].PayeeName, Saved()[1].PayeeAccount, Saved()[1].Notes));
            Assert.Equal("444", grid.Rows[1].Cells["PayeeAccount"].FormattedValue);
        });
    }

    private static DataGridViewRow PartyRow(DataGridView grid, string name) =>
        grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Name"].Value == name);

    [Fact]
    public void PartyMaintenanceAddsEditsAndDeletesPartiesThatLookupsThenUse()
    {
        Ui.Run(() =>
        {
            Seed();
            using var form = Open("check");
            Ui.Modal(() => Ui.Click(form, "维护出票人"), dialog =>
            {
                Assert.Equal(0, Ui.Find<TabControl>(dialog, "partyTabs").SelectedIndex);
                var grid = Ui.Find<DataGridView>(dialog, "payerGrid");
                Ui.Click(dialog, "addButton");
                var added = grid.Rows[grid.Rows.Count - 1];
                (added.Cells["Name"].Value, added.Cells["Account"].Value, added.Cells["Bank"].Value) = ("戊公司", "555", "招行");
                PartyRow(grid, "甲公司").Cells["Account"].Value = "1110";
                grid.ClearSelection();
                PartyRow(grid, "乙公司").Cells["Name"].Selected = true;
                Ui.Click(dialog, "deleteButton");
                Ui.Click(dialog, "okButton");
            });
            Ui.Modal(() => Ui.Click(form, "维护收款人"), dialog =>
            {
                Assert.Equal(1, Ui.Find<TabControl>(dialog, "partyTabs").SelectedIndex);
                var grid = Ui.Find<DataGridView>(dialog, "payeeGrid");
                grid.ClearSelection();
                PartyRow(grid, "丁公司").Cells["Bank"].Selected = true;
                Ui.Click(dialog, "deleteButton");
                Ui.Click(dialog, "okButton");
            });
            Ui.Modal(() => Ui.Call(form, "OpenModule", "party"), dialog =>
            {
                PartyRow(Ui.Find<DataGridView>(dialog, "payerGrid"), "戊公司").Cells["Bank"].Value = "不保存";
                Ui.Click(dialog, "cancelButton");
            });

            var store = new CheckRegistryStore();
            Assert.Equal(new[] { "戊公司:555:招行", "甲公司:1110:工行" }, store.Data.Payers.Select(p => $"{p.Name}:{p.Account}:{p.Bank}").OrderBy(t => t));
            Assert.Equal(new[] { "丙公司" }, store.Data.Payees.Select(p => p.Name));

            Ui.Modal(() => Ui.Click(form, "新增"), dialog =>
            {
                var payers = Ui.Find<ComboBox>(dialog, "payerBox").Items.Cast<string>().ToList();
                Assert.Contains("戊公司", payers);
                Assert.DoesNotContain("乙公司", payers);
                Ui.Type(dialog, "payerBox", "戊公司");
                Assert.Equal("招行", Ui.Find<Control>(dialog, "payerBankBox").Text);
                Ui.Click(dialog, "cancelButton");
            });
            var payerName = Ui.Get<TextBox>(form, "_inputPayerName");
            payerName.Text = "甲公司";
            Ui.Call(payerName, "OnLeave", EventArgs.Empty);
            Assert.Equal("1110", Ui.Get<TextBox>(form, "_inputPayerAccount").Text);
        });
    }

    [Fact]
    public void LegacyWorkbookLandsItsRecordsAndPartiesInTheRegister()
    {
        Ui.Run(() =>
        {
            Seed();
            var path = Path.Combine(Path.GetTempPath(), "printapp-tests", Guid.NewGuid().ToString("N") + ".xlsx");
            using (var package = new OfficeOpenXml.ExcelPackage())
            {
                void Sheet(string name, params object[][] rows)
                {
                    var sheet = package.Workbook.Worksheets.Add(name);
                    for (var r = 0; r < rows.Length; r++)
                        for (var c = 0; c < rows[r].Length; c++)
                            sheet.Cells[r + 1, c + 1].Value = rows[r][c];
                }
                Sheet("支票", new object[] { "年", "月", "日", "收款人", "金额", "用途" },
                    new object[] { 2023, 7, 1, "旧收款人A", "1,500.00", "租金" }, new object[] { 2023, 8, 2, "丙公司", 88, "杂费" }, new object[] { 2023, 8, 3 });
                Sheet("进账单", new object[] { "年", "月", "日", "出票人", "账号", "开户行", "收款人", "账号", "开户行", "金额", "票号", "" },
                    new object[] { 2023, 7, 1, "旧出票人", "666", "老银行", "旧收款人A", "777", "收款银行", 1500, "ZP", "00020" },
                    new object[] { 2023, 8, 2, "甲公司", "", "", "丙公司", "", "", 88, "XJ", "00030" });
                Sheet("出票人", new object[] { "名称", "账号", "开户行" }, new object[] { "旧出票人", "666", "老银行" });
                Sheet("收款人", new object[] { "名称", "账号", "开户行" }, new object[] { "新收款人B", "888", "某行" });
                package.SaveAs(new FileInfo(path));
            }

            using var form = Open("check");
            var said = Ui.Modal(() => Ui.Click(form, "迁移旧Excel资料"), dialog =>
            {
                Ui.All(dialog).First(c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = path;
                Ui.Click(dialog, "Open");
            }, Ui.Ok);
            Assert.Contains("已迁移 2 条", said[1]);

            var store = new CheckRegistryStore();
            var text = store.Data.Records.Skip(4).Select(r =>
                $"{r.PrintDate:yyyy-MM-dd} {r.PayerName}/{r.PayerAccount}/{r.PayerBank} {r.PayeeName}/{r.PayeeAccount}/{r.PayeeBank} {r.Amount:0.##} {r.Purpose} {r.TicketNumber}");
            Assert.Equal(new[]
            {
                "2023-07-01 旧出票人/666/老银行 旧收款人A/777/收款银行 1500 租金 ZP00020",
                "2023-08-02 甲公司/111/工行 丙公司/333/农行 88 杂费 XJ00030"
            }, text);
            Assert.Contains(store.Data.Payers, p => p.Name == "旧出票人" && p.Account == "666");
            Assert.Contains(store.Data.Payees, p => p.Name == "新收款人B" && p.Bank == "某行");
            Assert.Contains(store.Data.Payees, p => p.Name == "旧收款人A" && p.Account == "777");
            Assert.Equal(6, Ui.Get<DataGridView>(form, "_dataGrid").Rows.Count);
            Assert.Equal(5, Table(form).Rows.Count);
        });
    }

    [Fact]
    public void NextTicketIsPerPayerFromItsHighestTicketVoidedIncluded()
    {
        Ui.Run(() =>
        {
            Seed(Rec("甲公司", "丙公司", 1, "ZP0099"), Rec(" 甲公司 ", "丙公司", 1, "ZP100"), new CheckRecord { PayerName = "乙公司", TicketNumber = "XJ00009", IsVoided = true },
                Rec("Abc Co", "丙公司", 1, "A9"), Rec("ABC CO", "丙公司", 1, "现金"), Rec("丁", "丙公司", 1, ""));
            using var form = Open("check");
            var next = (Dictionary<string, string>)Ui.Call(form, "BuildNextTicketNumbersByPayer", (CheckRecord)null);
            Assert.Equal(new[] { "Abc Co:A10", "乙公司:XJ00010", "甲公司:ZP101" }, next.Select(p => $"{p.Key}:{p.Value}").OrderBy(t => t, StringComparer.Ordinal));
            Assert.Equal("ZP0100", Ui.Call(form, "NextTicketNumberForPayer", "甲公司", Records(form)[5]));

            Ui.Modal(() => Ui.Click(form, "新增"), dialog =>
            {
                Ui.Type(dialog, "payerBox", "乙公司");
                Assert.Equal("XJ00010", Ui.Find<Control>(dialog, "ticketBox").Text);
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
            Seed(new CheckRecord { IsVoided = true }, new CheckRecord { PayerName = "甲公司" }, new CheckRecord { TicketNumber = "ZP1" });
            using var form = Open("check");
            var records = Records(form);
            var printable = new[] { 0, 2, 3, 4, 6 }.Select(i => records[i]).ToList();
            for (var i = 0; i < printable.Count; i++)
            {
                Assert.Same(printable[i], Ui.Call(form, "GetPrintableRecordByPreviewIndex", i));
                Assert.Equal(i, Ui.Call(form, "GetPrintableRecordIndex", printable[i].Id));
                Assert.Equal(printable[i].TicketNumber, Table(form).Rows[i]["票据号码"]);
                Assert.Equal(printable[i].Status, Table(form).Rows[i]["状态"]);
            }
            Assert.Null(Ui.Call(form, "GetPrintableRecordByPreviewIndex", 5));
            Assert.Equal(-1, Ui.Call(form, "GetPrintableRecordIndex", records[1].Id));
            Assert.Equal(Color.FromArgb(254, 226, 226), Ui.Get<DataGridView>(form, "_dataGrid").Rows[3].DefaultCellStyle.BackColor);
        });
    }

    [Fact]
    public void VoidingKeepsVoidedRecordsMarkedAndUnprintedAndAsksFirst()
    {
        Ui.Run(() =>
        {
            Seed();
            using var form = Open("check");
            Ui.Call(form, "OnOpenRegistry", null, EventArgs.Empty);
            var grid = Ui.Get<DataGridView>(form, "_dataGrid");
            grid.ClearSelection();
            grid.Rows[2].Selected = true;
            Ui.Modal(() => Ui.Click(form, "作废"), Ui.No);
            Assert.DoesNotContain(Saved(), r => r.IsVoided);
            Ui.Modal(() => Ui.Click(form, "作废"), Ui.Yes);
            Assert.True(Saved()[2].IsVoided);
            Assert.Equal(4, Saved().Count);

            var store = new CheckRegistryStore();
            store.MarkPrinted(new[] { 0, 1 }, deposit: false);
            Assert.Equal(new[] { true, false, false, false }, new CheckRegistryStore().Data.Records.Select(r => r.CheckPrintedAt.HasValue));
            using var again = Open("deposit");
            Assert.Equal(new object[] { "", "作废", "" }, Table(again).Rows.Cast<DataRow>().Select(r => r["状态"]));
        });
    }

    [Fact]
    public void PartyFillMatchesNamesTrimmedAndIgnoringCaseAndLeavesUnknownNamesAlone()
    {
        Ui.Run(() =>
        {
            Seed();
            new CheckRegistryStore().ReplaceParties(new[] { new PartyInfo { Name = "Abc Co", Account = "9", Bank = "B" } }, new PartyInfo[0]);
            using var form = Open("check");
            var record = new CheckRecord { PayerName = " ABC co ", PayeeName = "无此人", PayeeAccount = "keep", PayeeBank = "keep" };
            Ui.Call(form, "FillPartyInfo", record, true);
            Ui.Call(form, "FillPartyInfo", record, false);
            Assert.Equal(("9", "B", "keep", "keep"), (record.PayerAccount, record.PayerBank, record.PayeeAccount, record.PayeeBank));

            Ui.Modal(() => Ui.Click(form, "新增"), dialog =>
            {
                Ui.Type(dialog, "payerBox", "abc co");
                Assert.Equal("9", Ui.Find<Control>(dialog, "payerAccountBox").Text);
                Ui.Type(dialog, "payerBox", "abc");
                Assert.Equal("", Ui.Find<Control>(dialog, "payerAccountBox").Text);
                Ui.Type(dialog, "payerAccountBox", "typed");
                Ui.Type(dialog, "payerBox", "abcd");
                Assert.Equal("typed", Ui.Find<Control>(dialog, "payerAccountBox").Text);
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

            var grid = Ui.Get<DataGridView>(form, "_dataGrid");
            EditCell(grid, 2, "金额", box => box.Text = "￥3,000");
            Assert.Equal(3000m, Saved()[3].Amount);
            EditCell(grid, 2, "金额", box => box.Text = "三千");
            Assert.Equal((3000m, "3000"), (Saved()[3].Amount, Table(form).Rows[2]["金额"]));
            EditCell(grid, 2, "金额", box => box.Text = " ");
            Assert.Equal(0m, Saved()[3].Amount);
        });
    }

    [Fact]
    public void TicketNumberSurvivesSaveAndReloadThroughPrefixAndSuffix()
    {
        Ui.Run(() =>
        {
            var store = new CheckRegistryStore();
            foreach (var ticket in new[] { "ZP00123", "00077", "现金支票", "" })
                store.Data.Records.Add(new CheckRecord { PayeeName = "丙公司", TicketNumber = ticket });
            store.Data.Records[0].TicketNumber = "XJ0005";
            store.Save();

            var reloaded = new CheckRegistryStore().Data.Records;
            Assert.Equal(new[] { "XJ:0005", ":00077", "现金支票:", ":" }, reloaded.Select(r => r.TicketPrefix + ":" + r.TicketSuffix));
            using var form = Open("check");
            Assert.Equal(new[] { "XJ0005", "00077", "现金支票", "" }, Records(form).Select(r => r.TicketNumber));
            Assert.Equal("XJ0005", Table(form).Rows[0]["票据号码"]);
        });
    }
}
