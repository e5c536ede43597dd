/*
 * xUnit tests for the licence window, LicenseService, the Form1 home page and template conversion.
 * They check that the machine code is shown, copied and exported, and that every trial, key and
 * offline claim is refused, even when a hand-written licence file claims validity. They check that
 * each home button and module tab opens its template or dialog. They also check that
 * --convert-templates produces a loadable .template.json and leaves an existing one untouched when
 * the .dtz cannot be read. The tests write to a temp folder and to the real licence file.
 */
using System.Diagnostics;
using System.Text.Json;
using PrintApp.Models;
using PrintApp.Services;

namespace PrintApp.Tests;

public class LicenceHomeTests
{
    /// <summary>
    /// Walks through RegistrationForm in order: copy and export first, then blank inputs, then
    /// filled inputs that the server refuses.
    /// </summary>
    [Fact]
    public void LicenceWindowShowsAndCopiesTheMachineCodeExportsTheRequestAndRefusesEveryClaim()
    {
        Ui.Run(() =>
        {
            var code = LicenseService.GetMachineCode();
            using var window = new RegistrationForm();
            window.Show();
            var machineLabel = Ui.Get<Label>(window, "lblMachineCode");
            var status = Ui.Get<Label>(window, "lblLicenseStatus");
            // Waits until the machine code is on screen and the status label no longer shows its
            // loading text.
            Ui.WaitFor(() => machineLabel.Text == code && status.Text != "正在读取...");

            var said = Ui.Modal(() => Ui.Click(window, "复制"), Ui.Ok);
            Assert.Contains("已复制", said[0]);
            Assert.Equal(code, Clipboard.GetText());

            var request = Path.Combine(Path.GetTempPath(), "printapp-tests", Guid.NewGuid().ToString("N") + ".json");
            said = Ui.Modal(() => Ui.Click(window, "导出机器码"), ChooseFile(request), Ui.Ok);
            Assert.Contains("已导出", said[1]);
            using (var json = JsonDocument.Parse(File.ReadAllText(request)))
                Assert.Equal(code, json.RootElement.GetProperty("DeviceId").GetString());

            // With no name and no key entered, the form asks for the missing input.
            said = Ui.Modal(() => Ui.Click(window, "领取试用"), Ui.Ok);
            Assert.Contains("请输入单位名称", said[0]);
            said = Ui.Modal(() => Ui.Click(window, "在线校验"), Ui.Ok);
            Assert.Contains("请输入授权码", said[0]);

            Ui.Get<TextBox>(window, "txtCustomerName").Text = "测试单位";
            said = Ui.Modal(() => Ui.Click(window, "领取试用"), Ui.Ok);
            Assert.Contains("领取试用失败", said[0]);
            // The status label shows the reason LicenseServer gives for the refusal.
            Assert.Contains("不发放试用授权", status.Text);

            Ui.Get<TextBox>(window, "txtLicenseKey").Text = "ABCD-EFGH-1234";
            said = Ui.Modal(() => Ui.Click(window, "在线校验"), Ui.Ok);
            Assert.Contains("授权失败", said[0]);
            Assert.Contains("不接受任何授权码", status.Text);

            // The exported request file is fed back as an offline licence and is refused like
            // every other claim.
            said = Ui.Modal(() => Ui.Click(window, "导入离线授权"), ChooseFile(request), Ui.Ok);
            Assert.Contains("授权失败", said[1]);
            Assert.Contains("不接受任何离线授权文件", status.Text);

            Assert.False(window.LicenseActivated);
            Ui.Click(window, "关闭");
            Assert.Equal(DialogResult.Cancel, window.DialogResult);
        });
    }

    /// <summary>
    /// Checks the shape of the machine code and that recomputing it gives the cached value. It also
    /// checks that no claim path or saved file produces a valid status.
    /// </summary>
    [Fact]
    public void MachineCodeIsStableAndNoClaimFileOrSavedKeyActivates()
    {
        Ui.Run(() =>
        {
            var code = LicenseService.GetMachineCode();
            Assert.Matches("^[0-9A-F]{32}$", code);
            Assert.Equal(code, Ui.Call(typeof(LicenseService), "ComputeMachineCode"));
            Assert.Equal(code, Ui.Call(typeof(LicenseService), "ComputeMachineCode"));

            Assert.False(LicenseService.ClaimTrialLicenseAsync("测试单位", "13800000000").Result.Valid);
            Assert.False(LicenseService.VerifyLicenseAsync("ABCD-EFGH-1234").Result.Valid);
            // Offline text that claims Valid true for this exact machine code is still refused.
            var offline = LicenseService.ImportOfflineLicenseTextAsync("{\"DeviceId\":\"" + code + "\",\"Valid\":true}").Result;
            Assert.False(offline.Valid);
            Assert.Contains("不接受任何离线授权文件", LicenseService.DescribeStatus(offline));

            // A hand-made licence file claiming a valid key and a valid last answer changes nothing.
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelnerenPrintApp", "license.json");
            // Overwrites the real licence file. Its folder exists because the claims above went
            // through Remember, which creates the folder before saving.
            File.WriteAllText(file, "{\"LicenseKey\":\"ABCD-EFGH-1234\",\"CustomerName\":\"测试单位\"," +
                                    "\"LastStatus\":{\"Valid\":true,\"ExpiresAt\":\"2099-12-31\"}}");
            // The key is read back from the file, yet IsActivated still asks the server. The
            // cached status returns only refusals, so the stored Valid true has no effect.
            Assert.Equal("ABCD-EFGH-1234", LicenseService.LoadSavedLicense());
            Assert.False(LicenseService.IsActivated());
            Assert.False(LicenseService.GetCachedLicenseStatusAsync().Result.Valid);
        });
    }

    /// <summary>
    /// On both the home panel and the tab strip, each of the five module buttons must hide the home
    /// panel, show the work area and load a non-empty template of that name. The cover button's
    /// label differs between the two strips.
    /// </summary>
    [Fact]
    public void HomeButtonsAndTabsOpenTheirModulesAndDialogs()
    {
        Ui.Run(() =>
        {
            var store = new CheckRegistryStore();
            store.Data.Records.Add(new CheckRecord { PayerName = "甲公司", PayeeName = "乙公司", Amount = 100m, TicketNumber = "ZP00001" });
            store.Save();
            using var form = new Form1();
            form.Show();
            var home = Ui.Get<Panel>(form, "_homePanel");
            var tabs = Ui.Get<FlowLayoutPanel>(form, "_moduleTabFlow");

            foreach (var strip in new Control[] { home, tabs })
            {
                foreach (var (button, template) in new[] { ("支票", "支票"), ("进账单", "进账单"), ("业务委托书", "业务委托书"),
                             ("经费报账", "经费报账"), (strip == home ? "凭证封面" : "记账凭证封面", "记账凭证封面") })
                {
                    Ui.Click(tabs, "首页");
                    Assert.True(home.Visible);
                    Ui.Click(strip, button);
                    Assert.False(home.Visible);
                    Assert.True(Ui.Get<Control>(form, "_workArea").Visible);
                    Assert.EndsWith(template + ".template.json", Ui.Get<string>(form, "_templatePath"));
                    Assert.True(Ui.Get<GraphicsList>(form, "_template").Items.Count > 0);
                }

                Ui.Click(tabs, "首页");
                // Both strips also open the 资料维护 and 授权中心 dialogs, which are closed again without
                // changes.
                var said = Ui.Modal(() => Ui.Click(strip, "资料维护"), f => { Assert.IsType<PartyManageDialog>(f); Ui.Click(f, "取消"); });
                Assert.Equal("资料维护", said[0]);
                said = Ui.Modal(() => Ui.Click(strip, "授权中心"), f => { Assert.IsType<RegistrationForm>(f); Ui.Click(f, "关闭"); });
                Assert.Equal("软件授权", said[0]);
                Assert.True(form.Visible);
            }
        });
    }

    /// <summary>
    /// Copies the built binaries into a new temp folder and places a JSON-text 支票.dtz there. It
    /// then runs the program with --convert-templates under mono, allowing up to 60 seconds.
    /// </summary>
    [Fact]
    public void ConvertTemplatesTurnsTheDtzIntoATemplateThatLoadsWithTheSameItems()
    {
        Ui.Run(() =>
        {
            var app = Path.Combine(Path.GetTempPath(), "printapp-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(app, "Templates"));
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory)
                         .Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".config")))
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(app, "Templates", "支票.dtz"), Dtz);

            using (var process = Process.Start(new ProcessStartInfo("mono", "PrintApp.exe --convert-templates")
                   { WorkingDirectory = app, UseShellExecute = false }))
                Assert.True(process!.WaitForExit(60000));

            // The log must show two converted items, plus not-found lines for the two .dtz files
            // that were never created.
            var log = File.ReadAllText(Path.Combine(app, "startup.log"));
            Assert.Contains("已转换 支票.dtz → 支票.template.json (2 项)", log);
            Assert.Contains("未找到 进账单.dtz", log);
            Assert.Contains("未找到 业务委托书.dtz", log);
            Assert.Contains("共转换 1 个模板", log);

            using var form = new Form1();
            form.Show();
            // Loads the converted file into Form1 and compares each item's field, position, size,
            // font and Format. Fields keep their raw tokens because TemplateFileStore.Save passes
            // no column names, and Format 23 is expected back as 支票日期.
            Ui.Call(form, "LoadTemplate", Path.Combine(app, "Templates", "支票.template.json"), false);
            var items = Ui.Get<GraphicsList>(form, "_template").Items;
            Assert.Equal(new[] { "3|12.5|40|80|16|宋体|12|Bold|支票日期", "B|30|60.25|120|20|黑体|10.5|Regular|大写金额" },
                items.Select(i => $"{i.Field}|{i.Left}|{i.Top}|{i.Width}|{i.Height}|{i.Font.OriginalFontName ?? i.Font.Name}|{i.Font.Size}|{i.Font.Style}|{i.Format}"));
            Directory.Delete(app, true);
        });
    }

    [Fact]
    public void ConversionSkipsAnUnreadableDtzAndKeepsTheWorkingTemplate()
    {
        Ui.Run(() =>
        {
            var root = Path.Combine(Path.GetTempPath(), "printapp-tests", Guid.NewGuid().ToString("N"));
            var migration = typeof(Form1).Assembly.GetType("PrintApp.TemplateMigration");
            Assert.Contains("未找到模板目录", (string)Ui.Call(migration, "ConvertDefaultTemplates", root));

            var templates = Directory.CreateDirectory(Path.Combine(root, "Templates")).FullName;
            // An unparsable 进账单.dtz is placed beside a minimal 进账单.template.json that must survive
            // the conversion.
            File.WriteAllBytes(Path.Combine(templates, "进账单.dtz"), new byte[] { 0x44, 0x54, 0x5A, 0x00, 0x01 });
            File.WriteAllText(Path.Combine(templates, "进账单.template.json"), "{\"Items\":[]}");
            string log = null;
            // The read yields no items, so ConvertDefaultTemplates skips the save and the existing
            // JSON stays byte for byte the same.
            var said = Ui.Modal(() => log = (string)Ui.Call(migration, "ConvertDefaultTemplates", root), Ui.Ok);

            Assert.Contains("解析错误", said[0]);
            Assert.Contains("未转换 进账单.dtz", log);
            Assert.Contains("共转换 0 个模板", log);
            Assert.Equal("{\"Items\":[]}", File.ReadAllText(Path.Combine(templates, "进账单.template.json")));
        });
    }

    /// <summary>Answers a file dialog by typing the file name and pressing its open/save button.</summary>
    private static Action<Form> ChooseFile(string path) => form =>
    {
        // Treats the first combo box with the DropDown style as the file name field, then clicks
        // the dialog's accept button.
        Ui.All(form).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        ((Button)form.AcceptButton).PerformClick();
    };

    /// <summary>
    /// JSON text saved under the .dtz name: two items with raw column tokens 3 and B, with
    /// FontStyle 1 for Bold and 0 for Regular.
    /// </summary>
    private const string Dtz = """
        {
          "PageSettings": { "PWidth": 800, "PHeight": 300, "SourcedpiX": 96, "SourcedpiY": 96, "Datafilename": "" },
          "Items": [
            { "Index": 0, "Left": 12.5, "Top": 40, "Width": 80, "Height": 16, "Field": "3", "Format": "23",
              "FontName": "宋体", "FontSize": 12, "FontStyle": 1 },
            { "Index": 1, "Left": 30, "Top": 60.25, "Width": 120, "Height": 20, "Field": "B", "Format": "大写金额",
              "FontName": "黑体", "FontSize": 10.5, "FontStyle": 0 }
          ]
        }
        """;
}
