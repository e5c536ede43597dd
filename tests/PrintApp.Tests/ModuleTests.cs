/*
 * Drives the main window's non-cheque modules end to end: the expense sheet, the voucher cover
 * sheet, the workbook data path and switching between modules. Most tests open Form1 at a module
 * by calling OpenModule through Ui.Call, press visible buttons or menu items, and answer the
 * windows that follow through Ui.Modal callbacks. Private state such as _excelData, _dataGrid and
 * _statusLabel is read through Ui.Get. Storage is checked by opening a second Form1 on the same
 * module and comparing its table. Two tests call Form1 helpers directly to pin the parsing and
 * date rules without driving dialogs.
 */
using System.Data;
using PrintApp.Models;
using PrintApp.Services;

namespace PrintApp.Tests;

public class ModuleTests
{
    [Fact]
    public void ExpenseRowsAreAddedEditedCopiedDeletedAndKept()
    {
        Ui.Run(() =>
        {
            using var form = new Form1();
            form.Show();
            Ui.Call(form, "OpenModule", "expense");
            // The quick-entry dialog takes a unit, two subject amounts and an unpaid amount. The
            // row then holds 300 + 200 = 500 as the claim and 120 as unpaid. It holds 500 − 120 =
            // 380 both as the payment and in 支付令.
            var said = Ui.Modal(() => Press(form, "新增"), Ui.Fill("okButton",
                ("unitNameBox", "财务科"), ("subject:办公费", "300"), ("subject:差旅费", "200"), ("unpaidBox", "120")));
            var table = Ui.Get<DataTable>(form, "_excelData");
            var row = table.Rows[0];
            Assert.Equal("报账 - 快速录入", said.Single());
            Assert.Equal("报账 财务科 500 120 380 380", Text(row, "项目", "报账单位", "报销金额", "未付款金额", "实际付款金额", "支付令"));
            // 科目 keeps one line per subject plus a 汇总 line with the total, joined by
            // Environment.NewLine.
            Assert.Equal(string.Join(Environment.NewLine, "办公费 300", "差旅费 200", "汇总 500"), row["科目"]);

            // 编辑 reopens the row's values; a changed amount reaches the row.
            string shown = null;
            // The callback records what the reopened dialog shows before changing 差旅费 from 200 to
            // 250, so the claim becomes 300 + 250 = 550.
            Ui.Modal(() => Press(form, "编辑"), dialog =>
            {
                shown = string.Join(",", new[] { "unitNameBox", "unpaidBox", "subject:办公费", "subject:差旅费" }
                    .Select(name => Ui.Find<TextBox>(dialog, name).Text));
                Ui.Fill("okButton", ("subject:差旅费", "250"))(dialog);
            });
            Assert.Equal("财务科,120,300,200", shown);
            Assert.Equal("550", row["报销金额"]);

            // 复制 opens no dialog; it adds a second row whose ItemArray equals the first.
            Press(form, "复制");
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal(table.Rows[1].ItemArray, table.Rows[0].ItemArray);

            var grid = Ui.Get<DataGridView>(form, "_dataGrid");
            grid.SelectAll();
            // Selecting both 550 rows puts their count and the summed claim, 1,100 with a group
            // separator, in the status label.
            Assert.Contains("选中: 2条  汇总金额: 1,100", Ui.Get<ToolStripStatusLabel>(form, "_statusLabel").Text);

            grid.ClearSelection();
            grid.Rows[0].Selected = true;
            // Only row 0 is selected, so the confirmation names one row; Ui.Yes accepts it,
            // leaving one row.
            Assert.Equal("删除确认: 确定删除选中的 1 条数据？", Ui.Modal(() => Press(form, "删除"), Ui.Yes).Single());
            Assert.Equal(1, table.Rows.Count);

            // A fresh Form1 opened at the expense module must load exactly the surviving row, so
            // the edit and the deletion have to be stored and not only held in the first window's
            // table.
            using var again = new Form1();
            again.Show();
            Ui.Call(again, "OpenModule", "expense");
            var kept = Ui.Get<DataTable>(again, "_excelData");
            Assert.Equal(table.Rows[0].ItemArray, kept.Rows.Cast<DataRow>().Single().ItemArray);
        });
    }

    [Fact]
    public void VoucherCoverRowsGetDatesAndPartsAndPeopleDefaults()
    {
        Ui.Run(() =>
        {
            // The entry dialog's pickers are expected to open at the first and last day of the
            // current month, computed here from today.
            var monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            using var form = new Form1();
            form.Show();
            Ui.Call(form, "OpenModule", "voucherCover");

            // An end before the start is refused; the dialog stays open and takes the fixed dates.
            Form entry = null;
            DateTime shownStart = default, shownEnd = default;
            // The clicks are queued with BeginInvoke so each callback returns before the click
            // runs. The second callback closes the refusal box, then moves the end past the start
            // and confirms in the same dialog.
            var said = Ui.Modal(() => Press(form, "新增"), dialog =>
            {
                entry = dialog;
                shownStart = Ui.Get<DateTimePicker>(dialog, "_startDatePicker").Value;
                shownEnd = Ui.Get<DateTimePicker>(dialog, "_endDatePicker").Value;
                Ui.Get<TextBox>(dialog, "_unitNameText").Text = "一中";
                Ui.Get<DateTimePicker>(dialog, "_startDatePicker").Value = new DateTime(2024, 3, 5);
                Ui.Get<DateTimePicker>(dialog, "_endDatePicker").Value = new DateTime(2024, 3, 1);
                dialog.BeginInvoke(new Action(() => Ui.Click(dialog, "确定")));
            }, box =>
            {
                Ui.Ok(box);
                entry.BeginInvoke(new Action(() =>
                {
                    Ui.Get<DateTimePicker>(entry, "_endDatePicker").Value = new DateTime(2024, 4, 30);
                    Ui.Click(entry, "确定");
                }));
            });
            Assert.Equal(monthStart, shownStart.Date);
            Assert.Equal(monthStart.AddMonths(1).AddDays(-1), shownEnd.Date);
            // The refusal is the second window Ui.Modal reports, after the entry dialog itself.
            Assert.Equal("快速录入: 截止时间不能早于起始时间。", said[1]);
            var table = Ui.Get<DataTable>(form, "_excelData");
            // Only one row exists, so the refused attempt added nothing; the row holds DateTime
            // values and zero-padded text parts.
            var row = table.Rows.Cast<DataRow>().Single();
            Assert.Equal(new DateTime(2024, 3, 5), row["起始时间"]);
            Assert.Equal(new DateTime(2024, 4, 30), row["截止时间"]);
            Assert.Equal("一中 2024 03 05 2024 04 30", Text(row, "单位名称", "开始年", "开始月", "开始日", "结束年", "结束月", "结束日"));

            // 人员设置 stores the names as defaults and writes them into the current row and new rows.
            said = Ui.Modal(() => Press(form, "人员设置"), dialog =>
            {
                Ui.Get<TextBox>(dialog, "_keeperText").Text = "张三";
                Ui.Get<TextBox>(dialog, "_reviewerText").Text = "李四";
                Ui.Get<TextBox>(dialog, "_binderText").Text = "王五";
                Ui.Click(dialog, "确定");
            }, Ui.Ok);
            // The 人员设置 dialog is followed by a confirmation box, closed here with Ui.Ok.
            Assert.Equal("人员设置: 人员设置已保存。", said[1]);
            Assert.Equal("张三 李四 王五", Text(row, "保管", "复核", "装订"));
            // A second 新增 accepted unchanged lands at index 0 with the stored people and the
            // current month's start. row still refers to the first entry, now behind it.
            Ui.Modal(() => Press(form, "新增"), dialog => Ui.Click(dialog, "确定"));
            Assert.Equal("张三 李四 王五", Text(table.Rows[0], "保管", "复核", "装订"));
            Assert.Equal(monthStart, table.Rows[0]["起始时间"]);

            // A date cell opens the date picker; the pick reaches the date and its parts.
            var grid = Ui.Get<DataGridView>(form, "_dataGrid");
            // Grid row 1 is the first entry, because the newer row sits at index 0.
            var column = grid.Columns["截止时间"];
            // OnCellDoubleClick is invoked on the grid itself; the only window is the date dialog,
            // and its pick rewrites the end date parts of that row.
            said = Ui.Modal(() => Ui.Call(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(column.Index, 1)), dialog =>
            {
                Ui.Get<MonthCalendar>(dialog, "_calendar").SetDate(new DateTime(2024, 5, 31));
                Ui.Click(dialog, "okButton");
            });
            Assert.Equal("选择日期", said.Single());
            Assert.Equal("2024 05 31", Text(row, "结束年", "结束月", "结束日"));

            // The reload keeps both rows in the same order, with the picked end date and the 装订
            // default on the first entry.
            using var again = new Form1();
            again.Show();
            Ui.Call(again, "OpenModule", "voucherCover");
            var kept = Ui.Get<DataTable>(again, "_excelData");
            Assert.Equal(2, kept.Rows.Count);
            Assert.Equal(new DateTime(2024, 5, 31), kept.Rows[1]["截止时间"]);
            Assert.Equal("王五", kept.Rows[1]["装订"]);
        });
    }

    [Fact]
    public void DataPathLoadsTheChosenSheetAndStoresItInTheTemplate()
    {
        Ui.Run(() =>
        {
            // The workbook is written into XDG_CONFIG_HOME with two sheets. Each has a header row
            // and one data row, so the loaded sheet can be told apart by its unit.
            var workbook = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "经费.xlsx");
            using (var package = new OfficeOpenXml.ExcelPackage(new FileInfo(workbook)))
            {
                package.Workbook.Worksheets.Add("上年").Cells["A1"].LoadFromArrays(new[] { new object[] { "报账单位" }, new object[] { "旧单位" } });
                package.Workbook.Worksheets.Add("本年").Cells["A1"].LoadFromArrays(new[] { new object[] { "报账单位", "报销金额" }, new object[] { "新单位", 88 } });
                package.Save();
            }

            using var form = new Form1();
            form.Show();
            Ui.Call(form, "OpenModule", "expense");
            // Before a workbook is loaded the data path names the register's database, which is no workbook.
            Assert.Equal("提示: 请先打开一个 Excel 文件", Ui.Modal(() => MenuItem(form, "选择Sheet...").PerformClick(), Ui.Ok).Single());
            // The template file is copied byte for byte before the path change writes to it. The
            // finally block writes it back so the stored data path does not reach later tests.
            var templatePath = Ui.Get<string>(form, "_templatePath");
            var original = File.ReadAllBytes(templatePath);
            try
            {
                // pickSheet builds a callback that selects a sheet by its zero-based list position
                // and confirms.
                Action<Form> pickSheet(int index) => dialog =>
                {
                    Ui.Get<ListBox>(dialog, "_listBox").SelectedIndex = index;
                    Ui.Click(dialog, "确定");
                };
                // Three windows follow in order: the file dialog, the sheet list and the success
                // box. List position 1 is 本年.
                var said = Ui.Modal(() => MenuItem(form, "修改数据路径...").PerformClick(), dialog =>
                {
                    // Mono shows the file dialog as a modal form: the user types the name and opens it.
                    var fileDialog = Ui.Get<OpenFileDialog>(dialog, "owner");
                    Ui.Get<ComboBox>(fileDialog, "fileNameComboBox").Text = workbook;
                    Ui.Click(dialog, "Open");
                }, pickSheet(1), Ui.Ok);
                Assert.Equal("选择工作表", said[1]);
                Assert.StartsWith("成功: 数据文件路径已更新并保存到模板。", said[2]);
                Assert.Equal("新单位 88", Text(Ui.Get<DataTable>(form, "_excelData").Rows.Cast<DataRow>().Single(), "报账单位", "报销金额"));
                // A template may also name a column by its number, counted from 1.
                var byNumber = (Dictionary<string, string>)Ui.Call(form, "GetRowData", 0);
                Assert.Equal(("新单位", "88"), (byNumber["1"], byNumber["2"]));
                var stored = TemplateFileStore.Load(templatePath);
                Assert.Equal(workbook, stored.Datafilename);
                // The stored index is one-based: list position 1 is saved as 2, and position 0
                // later as 1.
                Assert.Equal(2, stored.Datafileindex);

                // 选择Sheet asks again although a sheet is stored, and stores the new choice.
                said = Ui.Modal(() => MenuItem(form, "选择Sheet...").PerformClick(), pickSheet(0));
                Assert.Equal("选择工作表", said.Single());
                Assert.Equal("旧单位", Ui.Get<DataTable>(form, "_excelData").Rows.Cast<DataRow>().Single()["报账单位"]);
                Assert.Equal(1, TemplateFileStore.Load(templatePath).Datafileindex);
            }
            finally
            {
                File.WriteAllBytes(templatePath, original);
            }
        });
    }

    [Fact]
    public void ExpenseSummaryParsesBackKeepsUnknownSubjectsSkipsTotalsAndClampsUnpaid()
    {
        Ui.Run(() =>
        {
            using var form = new Form1();
            // The row is built and filled without showing any window, from a table created for the
            // 经费报账 sheet.
            var table = (DataTable)Ui.Call(typeof(Form1), "CreateExpenseDataTable", "经费报账");
            var row = table.Rows.Add();
            var entry = new ExpenseEntryData { UnitName = "财务科", UnpaidAmount = 800 };
            entry.Subjects.Add(new ExpenseSubjectAmount { Subject = "办公费", Amount = 300 });
            entry.Subjects.Add(new ExpenseSubjectAmount { Subject = "打车费", Amount = 35.5m });
            // A zero amount stays out of 科目, so the total is 300 + 35.5 = 335.5, and the unpaid
            // 800 is cut down to that total.
            entry.Subjects.Add(new ExpenseSubjectAmount { Subject = "差旅费", Amount = 0 });
            Ui.Call(typeof(Form1), "ApplyExpenseEntry", row, entry);

            Assert.Equal(string.Join(Environment.NewLine, "办公费 300", "打车费 35.5", "汇总 335.5"), row["科目"]);
            // Unpaid is clamped to the total, leaving nothing to pay.
            Assert.Equal(new object[] { "335.5", "335.5", "", "" }, row.ItemArray.Skip(2).Take(4));

            // ReadExpenseEntry parses the row back: unpaid is the clamped 335.5, and the non-zero
            // subjects come back in order. Zero amounts are filtered before comparing, so the read
            // may also list subjects without an amount.
            var read = (ExpenseEntryData)Ui.Call(form, "ReadExpenseEntry", row);
            Assert.Equal(335.5m, read.UnpaidAmount);
            Assert.Equal(new[] { "办公费 300", "打车费 35.5" },
                read.Subjects.Where(s => s.Amount != 0).Select(s => s.Subject + " " + s.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)));

            // The text mixes a full-width colon, a ¥ sign, a thousands separator, full-width
            // semicolons and a newline. The 合计 entry is dropped and each other name maps to its
            // amount, so 1,200 is read as 1200.
            var typed = (Dictionary<string, decimal>)Ui.Call(typeof(Form1), "ParseExpenseSubjectSummary", "办公费：¥1,200；合计 1235\n打车费 35；资料费 1,200");
            Assert.Equal(new Dictionary<string, decimal> { ["办公费"] = 1200, ["打车费"] = 35, ["资料费"] = 1200 }, typed);
        });
    }

    [Fact]
    public void VoucherCoverDatesAreTypedFromTextAliasesOrPartsAndSplitIntoParts()
    {
        // Cells come in three shapes: typed date text under the alias 起始日期, split start parts
        // only, and nothing at all.
        var table = new DataTable("记账凭证封面");
        foreach (var column in new[] { "单位名称", "起始日期", "截止时间", "开始年", "开始月", "开始日" })
            table.Columns.Add(column);
        table.Rows.Add("一中", "2024-03-05", "2024/4/30", "", "", "");
        table.Rows.Add("二中", "", "", "2024", "2", "1");
        table.Rows.Add("三中", "", "", "", "", "");

        // The table is rewritten in place: the alias column is removed, 起始时间 and 截止时间 become
        // DateTime, and the six part columns are filled from the dates.
        Ui.Call(typeof(Form1), "EnsureVoucherCoverDateColumns", table);

        Assert.False(table.Columns.Contains("起始日期"));
        Assert.Equal(typeof(DateTime), table.Columns["起始时间"].DataType);
        Assert.Equal(typeof(DateTime), table.Columns["截止时间"].DataType);
        string Parts(DataRow row) => Text(row, "开始年", "开始月", "开始日", "结束年", "结束月", "结束日");
        Assert.Equal("2024 03 05 2024 04 30", Parts(table.Rows[0]));
        // From parts alone, 2024/2/1 gives the start, and the end is the last day of that month,
        // 29 in that leap year.
        Assert.Equal("2024 02 01 2024 02 29", Parts(table.Rows[1]));
        var monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // A row with no date gets the current month's first and last day.
        Assert.Equal(monthStart, table.Rows[2]["起始时间"]);
        Assert.Equal(monthStart.AddMonths(1).AddDays(-1), table.Rows[2]["截止时间"]);
    }

    [Fact]
    public void StatusBarSumsTheSelectedExpenseAmountsOnly()
    {
        Ui.Run(() =>
        {
            var store = new CheckRegistryStore();
            // The amounts include a ¥ sign with a separator and an empty cell. Selecting all three
            // sums 1,200.5 + 0 + 300 = 1,500.5, and the count still includes the empty row.
            store.SaveModuleTable("expense", "经费报账", Table("报销金额", "¥1,200.5", "", "300"));
            store.SaveModuleTable("voucherCover", "记账凭证封面", Table("单位名称", "一中"));
            using var form = new Form1();
            form.Show();
            var grid = Ui.Get<DataGridView>(form, "_dataGrid");
            var status = Ui.Get<ToolStripStatusLabel>(form, "_statusLabel");

            Ui.Call(form, "OpenModule", "expense");
            grid.SelectAll();
            Assert.EndsWith("选中: 3条  汇总金额: 1,500.5", status.Text);

            // The voucher cover module shows no 汇总金额 part in its status text at all.
            Ui.Call(form, "OpenModule", "voucherCover");
            grid.SelectAll();
            Assert.DoesNotContain("汇总金额", status.Text);
        });
    }

    [Fact]
    public void SwitchingModulesShowsOnlyTheOpenModulesTable()
    {
        Ui.Run(() =>
        {
            var store = new CheckRegistryStore();
            // One registered cheque and one row for each sheet module are stored before the window
            // opens, so every view has exactly one row to show.
            store.Data.Records.Add(new CheckRecord { PayerName = "甲公司", PayeeName = "乙公司", Amount = 1200.5m, TicketNumber = "ZP00010" });
            store.Save();
            store.SaveModuleTable("expense", "经费报账", Table("报账单位", "财务科"));
            store.SaveModuleTable("voucherCover", "记账凭证封面", Table("单位名称", "一中"));
            using var form = new Form1();
            form.Show();
            var grid = Ui.Get<DataGridView>(form, "_dataGrid");

            // Shows opens a view and checks three things. The grid must be bound to _excelData,
            // show the single expected value, and bind none of the other views' columns.
            void Shows(Action open, string column, string value, params string[] absent)
            {
                open();
                Assert.Same(Ui.Get<DataTable>(form, "_excelData"), grid.DataSource);
                Assert.Equal(value, grid.Rows.Cast<DataGridViewRow>().Single().Cells[column].Value);
                Assert.Empty(grid.Columns.Cast<DataGridViewColumn>().Select(c => c.DataPropertyName).Intersect(absent));
            }

            Shows(() => Ui.Call(form, "OpenModule", "expense"), "报账单位", "财务科", "收款人", "单位名称");
            Shows(() => Ui.Call(form, "OpenModule", "check"), "收款人", "乙公司", "报账单位", "单位名称");
            Shows(() => Ui.Call(form, "OpenModule", "voucherCover"), "单位名称", "一中", "收款人", "报账单位");
            // 开票登记 switches the grid to the register, whose columns are bound to property names
            // such as PayeeName; reopening expense afterwards must drop them.
            MenuItem(form, "开票登记").PerformClick();
            Shows(() => Ui.Call(form, "OpenModule", "expense"), "报账单位", "财务科", "PayeeName", "收款人");
            // The 进账单模板 button leads back to the generated cheque table that shows 收款人.
            Shows(() => Press(form, "进账单模板"), "收款人", "乙公司", "报账单位", "单位名称");
        });
    }

    /// <summary>
    /// Builds a one-column string table with one row per value, for seeding module tables.
    /// </summary>
    private static DataTable Table(string column, params string[] values)
    {
        var table = new DataTable();
        table.Columns.Add(column);
        foreach (var value in values) table.Rows.Add(value);
        return table;
    }

    /// <summary>
    /// Joins the named cells with single spaces, so one assertion checks several columns in order.
    /// </summary>
    private static string Text(DataRow row, params string[] columns) => string.Join(" ", columns.Select(c => row[c]));

    /// <summary>
    /// Searches only one level below each top menu and takes the first item with matching text.
    /// </summary>
    private static ToolStripMenuItem MenuItem(Form1 form, string text) =>
        Ui.Get<MenuStrip>(form, "MainMenuStrip").Items.OfType<ToolStripMenuItem>()
            .SelectMany(menu => menu.DropDownItems.OfType<ToolStripMenuItem>()).First(item => item.Text == text);

    /// <summary>Clicks the visible button with this text (the cheque input panel has hidden twins).</summary>
    private static void Press(Control root, string text) =>
        Ui.All(root).OfType<Button>().First(b => b.Text == text && b.Visible).PerformClick();
}
