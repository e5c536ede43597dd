/*
 * Drives the program's start-up and main window through the reflection helpers in Ui. One test
 * runs Program.Main and answers its first modal window, which must be a RegistrationForm, by
 * clicking 关闭; it then checks startup.log for the unlicensed exit path. The other test saves two
 * cheque records, opens Form1 and checks that the cheque module loads only the filled record into
 * its table and grid.
 */
using System.Data;
using PrintApp.Models;
using PrintApp.Services;

namespace PrintApp.Tests;

public class StartTests
{
    [Fact]
    public void StartOpensOnlyTheLicenceWindowAndClosingItEndsTheProgram()
    {
        Ui.Run(() =>
        {
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup.log");
            // Deleting the log first means the assertions below see only lines written by this run
            // of Main.
            File.Delete(log);
            var main = typeof(Form1).Assembly.GetType("PrintApp.Program");

            var said = Ui.Modal(() => Ui.Call(main, "Main"), form =>
            {
                Assert.IsType<RegistrationForm>(form);
                Ui.Click(form, "关闭");
            });

            // said collects the text of each message box shown during the modal step, in order;
            // the first one must mention 授权.
            Assert.Contains("授权", said[0]);
            var text = File.ReadAllText(log);
            Assert.Contains("授权状态: False", text);
            Assert.Contains("授权未完成，退出程序", text);
            Assert.DoesNotContain("启动主窗口", text);
        });
    }

    [Fact]
    public void MainWindowOpensOnHomeAndTheChequeModuleShowsPrintableRecords()
    {
        Ui.Run(() =>
        {
            var store = new CheckRegistryStore();
            store.Data.Records.Add(new CheckRecord { PayerName = "甲公司", PayeeName = "乙公司", Amount = 1200.5m, TicketNumber = "ZP00010" });
            // This record has no fields set, and it is left out of the printable data below.
            store.Data.Records.Add(new CheckRecord());
            store.Save();

            using var form = new Form1();
            form.Show();
            Assert.True(Ui.Get<Panel>(form, "_homePanel").Visible);
            Assert.False(Ui.Get<Control>(form, "_workArea").Visible);

            Ui.Call(form, "OpenModule", "check");

            Assert.EndsWith("支票.template.json", Ui.Get<string>(form, "_templatePath"));
            var table = Ui.Get<DataTable>(form, "_excelData");
            // Two records were saved, but only one row arrives, because the empty record is
            // dropped.
            Assert.Equal(1, table.Rows.Count);
            Assert.Equal("乙公司", table.Rows[0]["收款人"]);
            Assert.Equal("ZP00010", table.Rows[0]["票据号码"]);
            Assert.Equal(1, Ui.Get<DataGridView>(form, "_dataGrid").Rows.Count);
            Assert.False(Ui.Get<Panel>(form, "_homePanel").Visible);
        });
    }
}
