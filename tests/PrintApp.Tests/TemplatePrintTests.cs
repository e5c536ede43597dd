/*
 * Exercises Form1's cheque module end to end through reflection: template editing by simulated
 * mouse and key input, per-row field overrides, print preview, printing to PDF, rules for voided
 * records, printed-time stamps and paper sizing. Most tests start from OpenCheques, which saves
 * four cheque records, shows a Form1, opens the "check" module and can load a fresh copy of the
 * template. It then hands back the template's live item list, which later edits change in place.
 * Printed output is taken to be the new PDF in ~/PDF whose text contains Mark; it is read with the
 * external pdftotext tool and moved out of that folder.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Reflection;
using System.Text.RegularExpressions;
using PrintApp.Models;
using PrintApp.Services;

namespace PrintApp.Tests;

public class TemplatePrintTests
{
    /// <summary>
    /// Folder polled for new PDFs after a print; Pdfs returns an empty set while it does not exist.
    /// </summary>
    private static readonly string PdfDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
    /// <summary>
    /// Modal handler that accepts the print dialog by clicking its OK button.
    /// </summary>
    private static readonly Action<Form> PrintDialogOk = form => Ui.Click(form, "OK");

    [Fact]
    public void EditModeMovesEditsAndDeletesItemsAndTheSavedTemplateReloadsTheSame()
    {
        Ui.Run(() =>
        {
            // Working on a copy means the save at the end writes to that copy through
            // _templatePath, not to the bundled template.
            using var form = OpenCheques(out var items, ".template.json");
            Ui.Click(form, "编辑模板");
            // Edit mode must reveal the save and delete header buttons and the offset group.
            Assert.All(new[] { "_saveTemplateHeaderButton", "_deleteTemplateHeaderButton", "_offsetGroup" }, name => Assert.True(Ui.Get<Control>(form, name).Visible));

            var payee = items.First(i => i.Field == "收款人");
            var before = Rect(form, payee);
            // Dragging from the centre by 30,20 screen pixels selects the item and moves its
            // screen rectangle by that amount; the comparison is rounded to two decimals.
            Drag(form, Center(before), 30, 20);
            Assert.Same(payee, Ui.Get<GraphicItem>(form, "_selectedItem"));
            Assert.Equal((Round(before.X + 30), Round(before.Y + 20)), (Round(Rect(form, payee).X), Round(Rect(form, payee).Y)));

            // A double-click as Mono delivers it: down, up, down (2 clicks), double-click, up.
            var purpose = items.First(i => i.Field == "用途");
            var at = Center(Rect(form, purpose));
            var said = Ui.Modal(() =>
            {
                foreach (var (handler, clicks) in new[] { ("MouseDown", 1), ("MouseUp", 1), ("MouseDown", 2), ("MouseDoubleClick", 2), ("MouseUp", 2) })
                    Mouse(form, "PreviewPanel_" + handler, at, clicks);
            }, dialog =>
            {
                Ui.Get<TextBox>(dialog, "_prefixBox").Text = "用途：";
                Ui.Click(dialog, "确定");
            });
            // The whole click sequence must open exactly one field dialog, not one per click.
            Assert.Equal(new[] { "编辑模板字段" }, said);
            Assert.Equal("用途：", purpose.Prefix);

            // Keys typed into a text box stay with it; a click on the preview takes them back.
            var purposeBox = Ui.Get<TextBox>(form, "_inputPurpose");
            // With focus in a text box, ProcessCmdKey reports Delete and Left as unhandled, so the
            // selected item is neither deleted nor moved.
            Assert.True(purposeBox.Focus());
            Assert.False(Key(form, Keys.Delete) || Key(form, Keys.Left));
            Assert.Contains(purpose, items);

            var amount = items.First(i => i.Field == "金额");
            // A drag of zero distance only selects the amount item, so the Delete that follows
            // removes it from the list.
            Drag(form, Center(Rect(form, amount)), 0, 0);
            Assert.True(Key(form, Keys.Delete));
            Assert.DoesNotContain(amount, items);

            // Saves, reloads, and checks that every remaining item keeps its field, format, prefix
            // and geometry.
            SaveAndReload(form, items);
        });
    }

    [Fact]
    public void ADtzTemplateIsSavedThroughTheAnalyzerAndReloadsTheSame()
    {
        Ui.Run(() =>
        {
            // The same template JSON, copied with a .dtz extension, goes through the save path
            // that the test name attributes to the analyzer.
            using var form = OpenCheques(out var items, ".dtz");
            Ui.Click(form, "编辑模板");
            Drag(form, Center(Rect(form, items.First(i => i.Field == "收款人"))), 0, 0);
            // Shift+Right moves the selected payee item, so the save has a change to write.
            Assert.True(Key(form, Keys.Right | Keys.Shift));
            SaveAndReload(form, items);
            Assert.Contains("\"Field\": \"4\"", File.ReadAllText(Ui.Get<string>(form, "_templatePath")));
        });
    }

    [Fact]
    public void ArrowKeysItemPropertiesAndTheOffsetWorkInMillimetresAtTheTemplatesDpi()
    {
        Ui.Run(() =>
        {
            using var form = OpenCheques(out var items, ".template.json");
            var template = Ui.Get<GraphicsList>(form, "_template");
            // At 300 DPI one millimetre is 300 / 25.4 ≈ 11.81 template units, which is the mm used
            // in every expectation below.
            template.SourcedpiX = template.SourcedpiY = 300;
            const float mm = 300 / 25.4f;
            var offset = Ui.Get<Button>(form, "_offsetTemplateHeaderButton");
            // Outside edit mode the offset button only shows a message containing 请先进入模板编辑模式.
            Assert.Contains("请先进入模板编辑模式", Ui.Modal(offset.PerformClick, Ui.Ok)[0]);

            Ui.Click(form, "编辑模板");
            var payee = items.First(i => i.Field == "收款人");
            float left = payee.Left, top = payee.Top;
            Drag(form, Center(Rect(form, payee)), 0, 0);
            // Each key must be handled. The net result is 4 mm left and 0.1 mm down; Control+Down
            // is the only vertical step, so it accounts for the 0.1 mm.
            Assert.True(Key(form, Keys.Right) && Key(form, Keys.Down | Keys.Control) && Key(form, Keys.Left | Keys.Shift));
            Near(left - 4 * mm, payee.Left);
            Near(top + 0.1f * mm, payee.Top);

            // The dialog is created directly so its values can be read. It works in millimetres:
            // _leftBox shows Left / mm within 0.01, and a width of 50 becomes 50 × 11.81 ≈ 590.55
            // units.
            using var dialog = (ItemPropertyDialog)Ui.Call(form, "CreateItemPropertyDialog", payee);
            decimal shownLeft = 0;
            Ui.Modal(() => dialog.ShowDialog(form), d =>
            {
                shownLeft = Ui.Get<NumericUpDown>(d, "_leftBox").Value;
                Ui.Get<NumericUpDown>(d, "_widthBox").Value = 50;
                Ui.Click(d, "确定");
            });
            Near(payee.Left / mm, (float)shownLeft, 0.01f);
            Near(50 * mm, payee.Width);
            Assert.Equal("宋体", payee.Font.OriginalFontName); // the template's font, not Mono's substitute

            // Positions recorded before the offset, in list order, for the per-item check below.
            var before = items.Select(i => (i.Left, i.Top)).ToList();
            Ui.Modal(offset.PerformClick, d =>
            {
                var inputs = Ui.All(d).OfType<NumericUpDown>().ToList(); // 上 下 左 右
                // Index 1 (下) set to 1 and index 3 (右) set to 2 should move every item 1 mm down
                // and 2 mm right.
                inputs[1].Value = 1;
                inputs[3].Value = 2;
                Ui.Click(d, "确认偏移");
            });
            for (int i = 0; i < items.Count; i++)
            {
                Near(before[i].Left + 2 * mm, items[i].Left);
                Near(before[i].Top + mm, items[i].Top);
            }
            // Confirming the offset also writes the file: reloading _templatePath gives the same
            // descriptions as the items in memory.
            Assert.Equal(items.Select(Describe), TemplateFileStore.Load(Ui.Get<string>(form, "_templatePath")).Items.Select(Describe));
            // An offset of zero on both axes only produces a message containing 偏移量为零.
            Assert.Contains("偏移量为零", Ui.Modal(() => Ui.Call(form, "ApplyOffsetXY", 0f, 0f), Ui.Ok)[0]);
        });
    }

    [Fact]
    public void HitTestingTakesTheTopItemWithAMarginAndACornerHandleResizes()
    {
        Ui.Run(() =>
        {
            using var form = OpenCheques(out var items);
            // The items are replaced by two overlapping boxes and a 400×400 item at the origin;
            // over comes later in the list than under.
            var under = new GraphicItem { Field = "收款人", Left = 100, Top = 100, Width = 200, Height = 40 };
            var over = new GraphicItem { Field = "用途", Left = 200, Top = 120, Width = 200, Height = 40 };
            items.Clear();
            items.AddRange(new[] { under, over, new GraphicItem { Field = "金额", Width = 400, Height = 400 } });
            Ui.Click(form, "编辑模板");
            var u = Rect(form, under);
            var o = Rect(form, over);
            var inside = new PointF(u.X + 12, u.Y + u.Height / 2);
            GraphicItem Hit(float x, float y) => (GraphicItem)Ui.Call(form, "HitTestItem", new PointF(x, y));
            int Handle(float x, float y) => (int)Ui.Call(form, "HitTestHandle", new PointF(x, y), u);

            // Where the boxes overlap, the later item is hit.
            Assert.Same(over, Hit(o.X + 5, o.Y + 5));
            // A point 5 px left of under's edge still hits it, but 8 px does not, so the hit
            // margin lies between the two.
            Assert.Same(under, Hit(u.X - 5, u.Y + 5));
            Assert.Null(Hit(u.X - 8, u.Y + 5));
            Assert.Null(Hit(22, 22)); // the item at (0,0) is laid out by the flow, never hit
            // Corner handles are numbered 0 top-left, 1 top-right, 2 bottom-left and 3
            // bottom-right; an inside point away from the corners gives -1.
            Assert.Equal(new[] { 0, 1, 2, 3, -1 }, new[] { Handle(u.Left, u.Top), Handle(u.Right, u.Top), Handle(u.Left, u.Bottom), Handle(u.Right, u.Bottom), Handle(inside.X, inside.Y) });

            // under is selected first, so the next drag, which starts on its top-left corner,
            // grabs handle 0 and resizes. The top-left corner moves by 10,6 while the right and
            // bottom edges stay put.
            Drag(form, inside, 0, 0);
            Drag(form, u.Location, 10, 6);
            var r = Rect(form, under);
            Assert.Equal((Round(u.X + 10), Round(u.Y + 6), Round(u.Right), Round(u.Bottom)), (Round(r.X), Round(r.Y), Round(r.Right), Round(r.Bottom)));
            // A drag of 2000 px to the left ends with Left exactly 1 in template units.
            Drag(form, new PointF(r.X + 12, r.Y + r.Height / 2), -2000, 0);
            Assert.Equal(1f, under.Left);
        });
    }

    [Fact]
    public void ClickingAFieldOverridesItsValueForThatRowAndClearingRestoresIt()
    {
        Ui.Run(() =>
        {
            using var form = OpenCheques(out var items);
            // Row 0 is the 乙公司 record, and this is its payee box on screen.
            var rect = Rect(form, items.First(i => i.Field == "收款人"));
            Action click = () => Mouse(form, "PreviewPanel_FieldValueClick", Center(rect), 1);
            Assert.False(Underlined(form, rect));

            // Ui.Fill types 戊公司 into valueBox and clicks okButton; the override applies to row 0
            // only, so row 2 still reads 丁公司.
            Assert.Equal("修改字段值", Ui.Modal(click, Ui.Fill("okButton", ("valueBox", "戊公司")))[0]);
            Assert.Equal(("戊公司", "丁公司"), (RowData(form, 0)["收款人"], RowData(form, 2)["收款人"]));
            // An overridden field is drawn with the orange-red line that Underlined looks for.
            Assert.True(Underlined(form, rect));

            Ui.Click(form, "编辑模板");
            // In edit mode the same click opens no dialog at all.
            Assert.Empty(Ui.Modal(click));
            Ui.Click(form, "退出编辑");

            string shown = null;
            // The dialog opens already showing the override; clearButton removes it, so row 0
            // returns to 乙公司 and the underline disappears.
            Ui.Modal(click, dialog =>
            {
                shown = Ui.Find<TextBox>(dialog, "valueBox").Text;
                Ui.Click(dialog, "clearButton");
            });
            Assert.Equal(("戊公司", "乙公司"), (shown, RowData(form, 0)["收款人"]));
            Assert.False(Underlined(form, rect));
        });
    }

    [Fact]
    public void PrintCurrentPutsTheRowWhereTheTemplateSaysAndStampsOnlyThatRecord()
    {
        Ui.Run(() =>
        {
            using var form = OpenCheques(out var items);
            Form preview = null;
            // The preview dialog is cancelled; only its type is checked, and no record may be
            // stamped by previewing.
            Ui.Modal(() => Ui.Click(form, "打印预览"), f => (preview = f).DialogResult = DialogResult.Cancel);
            Assert.IsType<PrintPreviewDialog>(preview);
            // At least 20 dark pixels must fall inside the ticket-number box of the rendered
            // preview page.
            Assert.InRange(InkInPreview(form, items.First(i => i.Field == "票据号码")), 20, int.MaxValue);
            Assert.All(new CheckRegistryStore().Data.Records, r => Assert.Null(r.CheckPrintedAt));

            var pdf = Print(() => Ui.Modal(() => Ui.Click(form, "打印当前"), PrintDialogOk));
            // pdftotext -bbox reports each word's top-left corner in points; the dictionary keeps
            // the first occurrence of each word.
            var words = Regex.Matches(Run("pdftotext", $"-bbox \"{pdf}\" -"), "xMin=\"([\\d.]+)\" yMin=\"([\\d.]+)\"[^>]*>([^<]+)<").Cast<Match>()
                .GroupBy(m => m.Groups[3].Value).ToDictionary(g => g.Key, g => (x: float.Parse(g.First().Groups[1].Value), y: float.Parse(g.First().Groups[2].Value)));
            foreach (var (text, field, format) in new[] { ("乙公司", "收款人", ""), ("壹仟贰佰元伍角整", "金额", "支票大写金额"), ("ZP00010", "票据号码", "") })
            {
                // A word must start 0–2 points right of and 0–5 points below its item's position;
                // for example, Left 400 scales to 300 pt, so xMin lies in [300, 302].
                var item = items.First(i => i.Field == field && i.Format == format);
                Assert.InRange(words[text].x - item.Left * 0.75f, 0, 2); // 96 template units an inch, 72 points
                Assert.InRange(words[text].y - item.Top * 0.75f, 0, 5);
            }

            // Only the printed record gets CheckPrintedAt, both in the store on disk and in the
            // form's bound list.
            Assert.Equal(new[] { "乙公司" }, new CheckRegistryStore().Data.Records.Where(r => r.CheckPrintedAt != null).Select(r => r.PayeeName));
            Assert.NotNull(Ui.Get<BindingList<CheckRecord>>(form, "_registeredRecords").First(r => r.PayeeName == "乙公司").CheckPrintedAt);
        });
    }

    [Fact]
    public void BatchPrintSkipsVoidedRowsSaysHowManyAndStampsOnlyThePrintedRecords()
    {
        Ui.Run(() =>
        {
            using var form = OpenCheques(out _);
            // The key is the row index and the field joined by a colon; here row 2's payee becomes
            // 戊公司 for this print only.
            Ui.Get<Dictionary<string, string>>(form, "_fieldOverrides")["2:收款人"] = "戊公司";
            // All three grid rows are selected, including the voided row 1.
            foreach (DataGridViewRow row in Ui.Get<DataGridView>(form, "_dataGrid").Rows) row.Selected = true;

            List<string> said = null;
            // The handlers answer in order: Yes to the confirmation, OK to the print dialog and OK
            // to the final count.
            var pdf = Print(() => said = Ui.Modal(() => Ui.Click(form, "批量打印"), Ui.Yes, PrintDialogOk, Ui.Ok));
            // The confirmation reports one voided row skipped and two rows left to print.
            Assert.Contains("已跳过 1 条作废记录。\n确定要打印剩余 2 条数据？", said[0]);
            Assert.Contains("已打印 2 条记录", said[2]);
            var pages = Run("pdftotext", $"\"{pdf}\" -").Split('\f').Where(p => p.Trim().Length > 0).ToList();
            Assert.Equal(2, pages.Count);
            // Pages are split on form feeds. The first page is row 2's record (amount 3, written
            // 叁元整) under its override, and the second is row 0.
            Assert.True(pages[0].Contains("戊公司") && pages[0].Contains("叁元整") && pages[1].Contains("乙公司"));
            Assert.DoesNotContain(pages, p => p.Contains("丙公司") || p.Contains("丁公司"));
            // Stamps follow the records: 丁公司's record is stamped even though its page showed 戊公司.
            Assert.Equal(new[] { "乙公司", "丁公司" }, new CheckRegistryStore().Data.Records.Where(r => r.CheckPrintedAt != null).Select(r => r.PayeeName));
        });
    }

    [Fact]
    public void VoidedRowsAreRefusedAndOnlyWhatIsPrintedGetsItsViewsPrintedTime()
    {
        Ui.Run(() =>
        {
            using var form = OpenCheques(out _);
            var pdfs = Pdfs();
            // Row 1 is the voided 丙公司 record.
            Ui.Call(form, "SelectPreviewGridRow", 1);
            Assert.Contains("当前记录已作废，不能打印", Ui.Modal(() => Ui.Click(form, "打印当前"), Ui.Ok)[0]);
            Assert.Contains("选中的记录均已作废", Ui.Modal(() => Ui.Click(form, "批量打印"), Ui.Ok)[0]);
            Ui.Call(form, "SelectPreviewGridRow", 0);
            // With row 0 alone selected, the batch asks to confirm 1 row; answering No cancels it.
            Assert.Contains("确定要打印选中的 1 条数据", Ui.Modal(() => Ui.Click(form, "批量打印"), Ui.No)[0]);
            // Cancelling the print dialog must print and stamp nothing.
            Ui.Modal(() => Ui.Click(form, "打印当前"), Ui.Cancel);
            Assert.All(new CheckRegistryStore().Data.Records, r => Assert.Null(r.CheckPrintedAt));
            // No PDF that appeared during this test may carry this test's Mark.
            Assert.DoesNotContain(Pdfs().Except(pdfs), f => Run("pdftotext", $"\"{f}\" -").Contains(Mark));

            Ui.Call(form, "OpenModule", "deposit");
            // MarkRegisteredRowsPrinted stamps the open module's own time field. Deposit rows 0–2
            // stamp only 乙公司 and 丁公司, skipping the voided row; settlement row 2 stamps only 丁公司,
            // and CheckPrintedAt stays empty.
            Ui.Call(form, "MarkRegisteredRowsPrinted", new[] { 0, 1, 2 });
            Ui.Call(form, "OpenModule", "settlement");
            Ui.Call(form, "MarkRegisteredRowsPrinted", new[] { 2 });
            var records = new CheckRegistryStore().Data.Records;
            Assert.Equal(new[] { "乙公司", "丁公司" }, records.Where(r => r.DepositPrintedAt != null).Select(r => r.PayeeName));
            Assert.Equal(new[] { "丁公司" }, records.Where(r => r.SettlementPrintedAt != null).Select(r => r.PayeeName));
            Assert.All(records, r => Assert.Null(r.CheckPrintedAt));
        });
    }

    [Fact]
    public void PaperSizeIsThePrintersWhenCloseAndCustomOtherwise()
    {
        Ui.Run(() =>
        {
            using var form = OpenCheques(out _);
            using var document = new PrintDocument();
            // Sizes are in hundredths of an inch. 826×1169 is close to A4, so a named printer
            // paper within 12 hundredths in total is chosen.
            Ui.Call(form, "ApplyPaperSettings", document, 826, 1169);
            var a4 = document.DefaultPageSettings.PaperSize;
            Assert.NotEqual("Custom", a4.PaperName);
            Assert.InRange(Math.Abs(a4.Width - 826) + Math.Abs(a4.Height - 1169), 0, 12);
            // 944×314 matches no printer paper, so a Custom size of exactly that, with a zero left
            // margin, is used.
            Ui.Call(form, "ApplyPaperSettings", document, 944, 314);
            var paper = document.DefaultPageSettings.PaperSize;
            Assert.Equal(("Custom", 944, 314, 0), (paper.PaperName, paper.Width, paper.Height, document.DefaultPageSettings.Margins.Left));

            // 240 × 80 mm equals about 944 × 315 hundredths of an inch, close to the custom size
            // above.
            var (width, height) = ((float, float))Ui.Call(form, "GetTemplatePaperMm");
            Assert.Equal((240f, 80f), (Round(width), Round(height))); // the cheque's PWidth/PHeight, in inches
        });
    }

    // Printed as every record's 用途, so this test's PDFs are told from those of other runs;
    // upper case, since a printed "ff" comes back from pdftotext as a ligature.
    private static string Mark => Path.GetFileName(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")).Substring(0, 12).ToUpperInvariant();

    // The cheque view: 乙公司 row 0, voided 丙公司 row 1, 丁公司 row 2 (an empty record first, not printable);
    // with an extension, on a copy of the cheque template (a .dtz holds the same JSON: the stand-in's form).
    private static Form1 OpenCheques(out List<GraphicItem> items, string templateCopy = null)
    {
        var store = new CheckRegistryStore();
        store.Data.Records.Add(new CheckRecord());
        store.Data.Records.Add(new CheckRecord { PayerName = "甲公司", PayeeName = "乙公司", Amount = 1200.5m, TicketNumber = "ZP00010", Purpose = Mark });
        store.Data.Records.Add(new CheckRecord { PayerName = "甲公司", PayeeName = "丙公司", Amount = 88m, TicketNumber = "ZP00011", Purpose = Mark, IsVoided = true });
        store.Data.Records.Add(new CheckRecord { PayerName = "甲公司", PayeeName = "丁公司", Amount = 3m, TicketNumber = "ZP00012", Purpose = Mark });
        store.Save();
        var form = new Form1();
        form.Show();
        Ui.Call(form, "OpenModule", "check");
        if (templateCopy != null)
        {
            var path = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "支票" + templateCopy);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "支票.template.json"), path);
            // Reloading from the copy points _templatePath at it, so later saves leave the bundled
            // template unchanged.
            Ui.Call(form, "LoadTemplate", path, false);
        }
        // This is the template's own list, so changes the test makes show in the form and changes
        // the form makes show here.
        items = Ui.Get<GraphicsList>(form, "_template").Items;
        return form;
    }

    private static void SaveAndReload(Form1 form, List<GraphicItem> items)
    {
        // The descriptions are captured before saving; passing true to LoadTemplate re-reads the
        // saved file for the comparison.
        var edited = items.Select(Describe).ToList();
        Assert.Contains("模板字段已保存", Ui.Modal(() => Ui.Click(form, "保存模板"), Ui.Ok)[0]);
        Ui.Call(form, "LoadTemplate", Ui.Get<string>(form, "_templatePath"), true);
        Assert.Equal(edited, Ui.Get<GraphicsList>(form, "_template").Items.Select(Describe));
    }

    /// <summary>
    /// Rounding to three decimals keeps tiny float differences from the save and load round trip
    /// from failing comparisons.
    /// </summary>
    private static string Describe(GraphicItem i) => $"{i.Field}|{i.Format}|{i.Prefix}|{i.Left:0.###}|{i.Top:0.###}|{i.Width:0.###}|{i.Height:0.###}";

    private static RectangleF Rect(Form1 form, GraphicItem item) => (RectangleF)Ui.Call(form, "GetItemScreenRect", item);

    private static PointF Center(RectangleF r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    /// <summary>
    /// Screen coordinates are compared at two decimals.
    /// </summary>
    private static float Round(float value) => (float)Math.Round(value, 2);

    private static void Near(float expected, float actual, float tolerance = 0.001f) => Assert.InRange(actual, expected - tolerance, expected + tolerance);

    private static Dictionary<string, string> RowData(Form1 form, int row) => (Dictionary<string, string>)Ui.Call(form, "GetRowData", row);

    /// <summary>
    /// Calls the handler directly with a null sender and a left-button event; coordinates are
    /// truncated to int.
    /// </summary>
    private static void Mouse(Form1 form, string handler, PointF at, int clicks) =>
        Ui.Call(form, handler, null, new MouseEventArgs(MouseButtons.Left, clicks, (int)at.X, (int)at.Y, 0));

    private static void Drag(Form1 form, PointF from, float dx, float dy)
    {
        Mouse(form, "PreviewPanel_MouseDown", from, 1);
        // The start point is truncated before the delta is added, so MouseMove and MouseUp land
        // exactly dx,dy from the pixel where MouseDown landed.
        Mouse(form, "PreviewPanel_MouseMove", new PointF((int)from.X + dx, (int)from.Y + dy), 0);
        Mouse(form, "PreviewPanel_MouseUp", new PointF((int)from.X + dx, (int)from.Y + dy), 1);
    }

    // A key as the window receives it.
    private static bool Key(Form1 form, Keys keys) => (bool)typeof(Form1).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)
        .Invoke(form, new object[] { new Message(), keys });

    // Paints the preview; the override's orange-red line runs along the bottom of the item's box.
    private static bool Underlined(Form1 form, RectangleF r)
    {
        var panel = Ui.Get<Panel>(form, "_previewPanel");
        using var bitmap = new Bitmap(panel.ClientSize.Width, panel.ClientSize.Height);
        using (var graphics = Graphics.FromImage(bitmap))
            Ui.Call(form, "PreviewPanel_Paint", panel, new PaintEventArgs(graphics, panel.ClientRectangle));
        // Counts the columns of the box, inset 2 px on each side, that have a strongly red pixel
        // in the bottom 3 rows; more than half the width counts as underlined.
        return Enumerable.Range((int)r.X + 2, (int)r.Width - 4).Count(x => Enumerable.Range((int)r.Bottom - 3, 3)
            .Select(y => bitmap.GetPixel(x, y)).Any(c => c.R > 200 && c.G < 150 && c.B < 100)) > r.Width / 2;
    }

    // Dark pixels of the print preview's page (hundredths of an inch) inside the item's box.
    private static int InkInPreview(Form1 form, GraphicItem item)
    {
        // The document is printed through a PreviewPrintController, and the first page is painted
        // onto white at its physical size.
        using var document = (PrintDocument)Ui.Call(form, "CreatePrintDocument");
        var controller = new PreviewPrintController();
        document.PrintController = controller;
        document.Print();
        var info = controller.GetPreviewPageInfo()[0];
        using var page = new Bitmap(info.PhysicalSize.Width, info.PhysicalSize.Height);
        using (var graphics = Graphics.FromImage(page))
        {
            graphics.Clear(Color.White);
            graphics.DrawImage(info.Image, 0, 0, page.Width, page.Height);
        }
        // Template units are 96 to the inch and the page is in hundredths, so Left 96 maps to 100.
        const float k = 100 / 96f;
        var box = Rectangle.Round(new RectangleF(item.Left * k, item.Top * k, item.Width * k, item.Height * k));
        return Enumerable.Range(box.Left, box.Width).Sum(x => Enumerable.Range(box.Top, box.Height).Count(y => page.GetPixel(x, y).GetBrightness() < 0.5f));
    }

    private static HashSet<string> Pdfs() => Directory.Exists(PdfDir) ? new(Directory.GetFiles(PdfDir, "*.pdf")) : new();

    // Runs a printing step and moves the stand-in printer's PDF with this test's mark out of ~/PDF.
    private static string Print(Action step)
    {
        var before = Pdfs();
        step();
        string pdf = null;
        // Polls for up to 60 s for a PDF that is new since the step and contains Mark, then moves
        // it to printed.pdf under XDG_CONFIG_HOME.
        Ui.WaitFor(() => (pdf = Pdfs().FirstOrDefault(f => !before.Contains(f) && Run("pdftotext", $"\"{f}\" -").Contains(Mark))) != null, 60000);
        var copy = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "printed.pdf");
        File.Move(pdf, copy);
        return copy;
    }

    private static string Run(string tool, string arguments)
    {
        // Starts the tool directly, without a shell, and returns its whole standard output after
        // it exits.
        using var process = Process.Start(new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
