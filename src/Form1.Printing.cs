/*
 * Renders a cheque or slip template in two ways: as an on-screen preview with optional edit
 * outlines, and as printed pages for one spreadsheet row or a batch of rows. The preview path
 * works in template pixel units scaled to fit the panel. The print path converts the template size
 * to hundredths of an inch and picks a matching printer paper size or a custom one. It then draws
 * through PrintPage in points (72 / DPI; the preview 100 / DPI). Before printing, voided grid
 * rows are skipped or refused. After pd.Print returns, MarkRegisteredRowsPrinted stamps the
 * register and copies the saved timestamps back into _registeredRecords so the grid shows them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using PrintApp.Models;
using PrintApp.Services;

namespace PrintApp
{
    public partial class Form1 : Form
    {
        private void PreviewPanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The whole panel is repainted on every Paint, so the dark background stands in for
            // everything outside the paper rectangle.
            g.Clear(Color.DarkGray);

            if (_template == null)
            {
                using (var font = new Font("微软雅黑", 14))
                    g.DrawString("请打开模板文件", font, Brushes.White, 20, 20);
                return;
            }

            // Row data is fetched once per paint for _currentRowIndex and shared by every item
            // below.
            var data = GetRowData(_currentRowIndex);

            float paperWidthPx, paperHeightPx;
            float templatePixelWidth = 0, templatePixelHeight = 0;
            bool hasBackgroundImage = _template.BackgroundImage != null;

            // A template without a recorded source DPI falls back to 96, so PWidth and PHeight
            // still convert to pixel units.
            float effectiveDpiX = _template.SourcedpiX > 0 ? _template.SourcedpiX : 96f;
            float effectiveDpiY = _template.SourcedpiY > 0 ? _template.SourcedpiY : 96f;

            if (hasBackgroundImage)
            {
                templatePixelWidth = _template.BackgroundImage.Width;
                templatePixelHeight = _template.BackgroundImage.Height;

                float originalWidth = _template.PWidth > 0 ? _template.PWidth * effectiveDpiX : 0;
                float originalHeight = _template.PHeight > 0 ? _template.PHeight * effectiveDpiY : 0;

                // A background image narrower than half the page size implied by PWidth is
                // stretched over that page size. Example: PWidth 8.5 at 96 DPI gives 816; an image
                // 300 pixels wide is under 408, so the paper is 816 wide. A wider image defines
                // the paper size itself.
                if (originalWidth > 0 && templatePixelWidth < originalWidth * 0.5f)
                {
                    paperWidthPx = originalWidth;
                    paperHeightPx = originalHeight;
                }
                else
                {
                    paperWidthPx = templatePixelWidth;
                    paperHeightPx = templatePixelHeight;
                }
            }
            else if (_template.PWidth > 0 && _template.PHeight > 0)
            {
                paperWidthPx = _template.PWidth * effectiveDpiX;
                paperHeightPx = _template.PHeight * effectiveDpiY;
            }
            else
            {
                // With no image and no PWidth/PHeight, a fixed default size multiplied by the DPI
                // is used.
                paperWidthPx = 8.267716f * effectiveDpiX;
                paperHeightPx = 11.692914f * effectiveDpiY;
            }

            // The scale fits the paper inside the panel with a 20-pixel margin on each side and
            // never enlarges past 1. Example: an 840-wide panel and 816-wide paper give 800/816 ≈
            // 0.98, and the smaller of the width and height ratios wins. A panel under 40 pixels
            // gives a non-positive ratio, which is replaced by 0.2.
            float scale = Math.Min((_previewPanel.ClientSize.Width - 40) / paperWidthPx, (_previewPanel.ClientSize.Height - 40) / paperHeightPx);
            if (scale <= 0) scale = 0.2f;
            if (scale > 1.0f) scale = 1.0f;
            float offsetX = 20, offsetY = 20;
            var paperRect = new RectangleF(offsetX, offsetY, paperWidthPx * scale, paperHeightPx * scale);

            g.FillRectangle(Brushes.White, paperRect);
            if (hasBackgroundImage)
            {
                try
                {
                    // DrawImage stretches the image to paperRect, so it always covers the paper
                    // whatever its pixel size.
                    g.DrawImage(_template.BackgroundImage, paperRect);
                }
                catch { }
            }
            g.DrawRectangle(Pens.Black, paperRect.X, paperRect.Y, paperRect.Width, paperRect.Height);

            // Item coordinates are in PWidth × DPI units. When the paper size was taken from the
            // image, they are rescaled to image pixels. Example: a 1632-wide image over PWidth 8.5
            // at 96 DPI (816) gives an X scale of 2, so Left 100 lands at image pixel 200. When
            // the paper came from PWidth, both scales stay 1.
            float templateToPaperXScale = 1f, templateToPaperYScale = 1f;
            if (hasBackgroundImage)
            {
                if (paperWidthPx == templatePixelWidth && _template.PWidth > 0 && effectiveDpiX > 0)
                {
                    float originalPaperWidthPx = _template.PWidth * effectiveDpiX;
                    templateToPaperXScale = templatePixelWidth / originalPaperWidthPx;
                }
                if (paperHeightPx == templatePixelHeight && _template.PHeight > 0 && effectiveDpiY > 0)
                {
                    float originalPaperHeightPx = _template.PHeight * effectiveDpiY;
                    templateToPaperYScale = templatePixelHeight / originalPaperHeightPx;
                }
            }

            // Items whose Left and Top are both zero are flowed left to right in 80×25 cells. The
            // flow starts 20/30 scaled units inside the paper.
            float x = 20 * scale + offsetX;
            float y = 30 * scale + offsetY;
            float itemWidth = 80 * scale;
            float itemHeight = 25 * scale;
            int columnCount = 0;

            foreach (var item in _template.Items)
            {
                // The field values "无" and "0" count as no field, so such items fall back to Text
                // or to a date format.
                bool hasField = !string.IsNullOrEmpty(item.Field) && item.Field != "无" && item.Field != "0";
                bool hasText = !string.IsNullOrEmpty(item.Text);
                // Only these three formats produce text with no input value. ConvertByFormat is
                // called with an empty string, so the result depends on the format alone.
                bool hasFormat = !string.IsNullOrEmpty(item.Format) && (item.Format == "当前年" || item.Format == "当前月" || item.Format == "当前日");

                if (hasField || hasText || hasFormat)
                {
                    float posX, posY, width, height;

                    // One positive coordinate is enough for absolute placement; an item at exactly
                    // (0,0) goes into the flow layout instead.
                    if (item.Left > 0 || item.Top > 0)
                    {
                        float templatePixelX = item.Left * templateToPaperXScale;
                        float templatePixelY = item.Top * templateToPaperYScale;
                        posX = templatePixelX * scale + offsetX;
                        posY = templatePixelY * scale + offsetY;

                        float fontSize = item.Font?.Size ?? 10f;
                        if (item.Multiline)
                        {
                            // A multiline item with no stored size stretches to the paper's right
                            // and bottom edges.
                            width = item.Width > 0 ? item.Width * templateToPaperXScale * scale : (paperWidthPx - templatePixelX) * scale;
                            height = item.Height > 0 ? item.Height * templateToPaperYScale * scale : (paperHeightPx - templatePixelY) * scale;
                        }
                        else
                        {
                            // A single-line item with no stored size gets a box about 20
                            // characters wide and 1.5 lines high, based on its font size.
                            width = item.Width > 0 ? item.Width * templateToPaperXScale * scale : fontSize * 20 * scale;
                            height = item.Height > 0 ? item.Height * templateToPaperYScale * scale : fontSize * 1.5f * scale;
                        }

                        // Boxes narrower or shorter than 5 screen pixels are reset to the
                        // font-based size, so tiny scales still leave room to draw.
                        if (width < 5) width = fontSize * 20 * scale;
                        if (height < 5) height = fontSize * 1.5f * scale;
                    }
                    else
                    {
                        posX = x;
                        posY = y;
                        width = itemWidth;
                        height = itemHeight;
                        columnCount++;
                        x += itemWidth + 10;
                        // Wraps to a new flow row when the next cell would pass 20 pixels inside
                        // the paper's right edge.
                        if (x + itemWidth > paperRect.Right - 20)
                        {
                            x = 20 * scale + offsetX;
                            y += itemHeight + 5;
                            columnCount = 0;
                        }
                    }

                    string text = "";

                    // Precedence is: date format, then the row's field value, then the static
                    // Text. A field value is formatted only when it is non-empty and Format is set
                    // and not "无".
                    if (hasFormat)
                    {
                        text = MoneyConvert.ConvertByFormat("", item.Format!);
                    }
                    else if (hasField && data.TryGetValue(item.Field!, out var fieldValue))
                    {
                        text = fieldValue;
                        if (!string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(item.Format) && item.Format != "无")
                        {
                            text = MoneyConvert.ConvertByFormat(text, item.Format);
                        }
                    }
                    else if (hasText)
                    {
                        // 只有当字段名不有效时，才使用文本项；有字段名但字段原本就没有数据，不再使用 Text 属性
                        if (!hasField || _excelData == null)
                        {
                            // Text also goes through ConvertByFormat, so a static amount can be
                            // shown in words or currency form.
                            text = item.Text!;
                            if (!string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(item.Format) && item.Format != "无")
                            {
                                text = MoneyConvert.ConvertByFormat(text, item.Format);
                            }
                        }
                    }

                    if (string.IsNullOrEmpty(text))
                    {
                        // An empty result shows the field name in brackets as a placeholder, or
                        // "[]" when there is no field. Prefix and Suffix are added only to real
                        // text.
                        text = "[" + item.Field + "]";
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(item.Prefix)) text = item.Prefix + text;
                        if (!string.IsNullOrEmpty(item.Suffix)) text += item.Suffix;
                    }

                    // 将连续两个或以上的空格视为换行符
                    if (!string.IsNullOrEmpty(text) && text.Contains("  "))
                    {
                        // Example: "甲  乙" becomes "甲\n乙". The newline then sends the item to the
                        // wrapped drawing branch below.
                        text = System.Text.RegularExpressions.Regex.Replace(text, @"[ ]{2,}", "\n");
                    }

                    if (!string.IsNullOrEmpty(item.Format))
                    {
                        // These formats get a box at least 20 font-size units wide, even when the
                        // stored Width is smaller.
                        if (item.Format == "大写金额" || item.Format == "支票大写金额" || item.Format == "1" || item.Format == "24")
                        {
                            float fontSize = item.Font?.Size ?? 10f;
                            width = Math.Max(width, fontSize * 20 * scale);
                        }
                    }

                    try
                    {
                        var boxRect = new RectangleF(posX, posY, width, height);

                        if (!string.IsNullOrEmpty(text))
                        {
                            // The template font size is scaled with the preview, but never below
                            // 0.5 points, because Font rejects sizes that are zero or smaller.
                            float fontSize = (item.Font?.Size ?? 10f) * scale;
                            if (fontSize < 0.5f) fontSize = 0.5f;

                            string fontFamily = item.Font?.Name ?? "宋体";

                            using (var fontBrush = new SolidBrush(item.Color))
                            {
                                // 处理换行（手动换行或多行模式）
                                bool hasManualBreak = text.Contains("\n");
                                bool isMultilineLayout = item.Multiline;

                                // Money-digit formats are spread into cells only when the stored
                                // Width is over 100. Narrower money boxes are drawn as plain text.
                                if (item.Distribute || ((item.Format == "4" || item.Format == "货币数字") && item.Width > 100))
                                {
                                    DrawStringDistributed(g, text, fontFamily, fontSize, fontBrush, boxRect, item, scale);
                                }
                                else if (hasManualBreak || isMultilineLayout)
                                {
                                    using var sf = new StringFormat { Trimming = StringTrimming.None };
                                    float currentFontSize = fontSize;
                                    float minFontSize = Math.Max(2f * scale, 0.5f);
                                    // Shrinks in 0.5 × scale steps until the text, wrapped to the
                                    // box width, fits the box height, stopping at 2 × scale
                                    // points. Example: at scale 1 a 12-point text steps 12, 11.5,
                                    // 11 … down to 2 at most.
                                    while (currentFontSize > minFontSize)
                                    {
                                        using var testFont = new Font(fontFamily, currentFontSize);
                                        var measured = g.MeasureString(text, testFont, (int)boxRect.Width, sf);
                                        if (measured.Height <= boxRect.Height) break;
                                        currentFontSize -= 0.5f * scale;
                                        if (currentFontSize < minFontSize) currentFontSize = minFontSize;
                                    }
                                    using var font = new Font(fontFamily, Math.Max(currentFontSize, 0.5f));
                                    g.DrawString(text, font, fontBrush, boxRect, sf);
                                }
                                else
                                {
                                    float currentFontSize = fontSize;
                                    float minFontSize = Math.Max(2f * scale, 0.5f);

                                    if (width > 0)
                                    {
                                        // The width is measured unwrapped. Text is drawn at a
                                        // point rather than in the rectangle, so overflow past the
                                        // box is never clipped.
                                        using var sf = new StringFormat(StringFormatFlags.NoWrap);
                                        while (currentFontSize > minFontSize)
                                        {
                                            using var testFont = new Font(fontFamily, currentFontSize);
                                            var measured = g.MeasureString(text, testFont, new SizeF(float.MaxValue, 0), sf);
                                            if (measured.Width <= width) break;
                                            currentFontSize -= 0.5f * scale;
                                        }
                                        if (currentFontSize < minFontSize) currentFontSize = minFontSize;
                                    }

                                    using var font = new Font(fontFamily, Math.Max(currentFontSize, 0.5f));
                                    // The 1-pixel X offset keeps the first glyph off the box's
                                    // left border.
                                    g.DrawString(text, font, fontBrush, boxRect.X + 1f, boxRect.Y);
                                }
                            }
                        }

                        if (hasField)
                        {
                            // The key joins the current row index and the field name. A matching
                            // entry in _fieldOverrides gets an orange-red line along the item's
                            // bottom edge.
                            string overrideKey = $"{_currentRowIndex}:{item.Field}";
                            if (_fieldOverrides.ContainsKey(overrideKey))
                            {
                                using var underlinePen = new Pen(Color.OrangeRed, 1.5f);
                                g.DrawLine(underlinePen, boxRect.X, boxRect.Bottom - 1, boxRect.Right, boxRect.Bottom - 1);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Edit outlines are drawn after all text so they stay on top. Their positions come
            // from GetItemScreenRect, not from the layout computed above, so flowed items may be
            // outlined elsewhere or not at all.
            if (_isEditMode)
            {
                using var itemBorderPen = new Pen(Color.Red, 1.6f)
                {
                    DashStyle = System.Drawing.Drawing2D.DashStyle.Dash
                };

                foreach (var item in _template.Items)
                {
                    var itemRect = GetItemScreenRect(item);
                    if (!itemRect.IsEmpty)
                        g.DrawRectangle(itemBorderPen, itemRect.X, itemRect.Y, itemRect.Width, itemRect.Height);
                }

                if (_selectedItem is not null)
                {
                    var selectedRect = GetItemScreenRect(_selectedItem);
                    if (!selectedRect.IsEmpty)
                    {
                        using var selectedPen = new Pen(Color.Red, 2.5f);
                        g.DrawRectangle(selectedPen, selectedRect.X, selectedRect.Y, selectedRect.Width, selectedRect.Height);

                        // The four 8×8 handles are centred on the selected rectangle's corners.
                        var selectedHandles = new[]
                        {
                            new PointF(selectedRect.Left, selectedRect.Top),
                            new PointF(selectedRect.Right, selectedRect.Top),
                            new PointF(selectedRect.Left, selectedRect.Bottom),
                            new PointF(selectedRect.Right, selectedRect.Bottom)
                        };

                        foreach (var handle in selectedHandles)
                        {
                            var handleRect = new RectangleF(handle.X - 4, handle.Y - 4, 8, 8);
                            g.FillRectangle(Brushes.Red, handleRect);
                            g.DrawRectangle(Pens.White, handleRect.X, handleRect.Y, handleRect.Width, handleRect.Height);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Money formats lay digits into 11 equal cells, filled from the right. Other text gets one
        /// equal-width cell per character, centred in each cell.
        /// </summary>
        private void DrawStringDistributed(Graphics g, string text, string fontName, float fontSize, Brush brush, RectangleF rect, GraphicItem item, float scale)
        {
            bool isMoneyFormat = item.Format == "4" || item.Format == "货币数字";

            if (isMoneyFormat)
            {
                // Only digits are kept, so separators and the decimal point vanish. Example:
                // "1,234.50" becomes "123450", with "0" in the rightmost cell and "1" in the sixth
                // from the right. Text with no digits draws nothing.
                string pureNumber = "";
                foreach (char c in text)
                {
                    if (char.IsDigit(c)) pureNumber += c;
                }

                if (string.IsNullOrEmpty(pureNumber)) return;

                int totalColumns = 11;
                float cellWidth = rect.Width / totalColumns;

                using (Font font = new Font(fontName, fontSize))
                {
                    using StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    // More than 11 digits drops the leading digits that have no cell.
                    for (int i = 0; i < pureNumber.Length && i < totalColumns; i++)
                    {
                        char c = pureNumber[pureNumber.Length - 1 - i];
                        float x = rect.Right - (i + 1) * cellWidth;
                        RectangleF cellRect = new RectangleF(x, rect.Y, cellWidth, rect.Height);
                        g.DrawString(c.ToString(), font, brush, cellRect, sf);

                        // After the most significant digit, "￥" goes in the cell just to its left.
                        // When all 11 cells hold digits, no sign is drawn.
                        if (i == pureNumber.Length - 1 && i + 1 < totalColumns)
                        {
                            float yenX = rect.Right - (i + 2) * cellWidth;
                            RectangleF yenRect = new RectangleF(yenX, rect.Y, cellWidth, rect.Height);
                            g.DrawString("￥", font, brush, yenRect, sf);
                        }
                    }
                }
            }
            else
            {
                if (string.IsNullOrEmpty(text)) return;

                using (Font font = new Font(fontName, fontSize))
                {
                    using StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    // Characters share the width equally. A long text in a narrow box shrinks the
                    // cells but not the font.
                    float charWidth = rect.Width / text.Length;
                    for (int i = 0; i < text.Length; i++)
                    {
                        RectangleF charRect = new RectangleF(rect.X + i * charWidth, rect.Y, charWidth, rect.Height);
                        g.DrawString(text[i].ToString(), font, brush, charRect, sf);
                    }
                }
            }
        }

        private void DrawItem(Graphics g, GraphicItem item, float scale, float ox, float oy, Dictionary<string, string> data)
        {
            // Out-of-range or non-finite coordinates fall back to the defaults: position 0 and a
            // 50×15 size.
            float left = ValidateCoord(item.Left, 0);
            float top = ValidateCoord(item.Top, 0);
            float width = ValidateCoord(item.Width, 50);
            float height = ValidateCoord(item.Height, 15);

            // The box is never smaller than 30×12 screen pixels, so empty or tiny items stay
            // visible.
            var rect = new RectangleF(left * scale + ox, top * scale + oy, Math.Max(width * scale, 30), Math.Max(height * scale, 12));

            // Items placed beyond 2000 pixels are skipped entirely. Oversized boxes are cut to
            // 100×20 instead of being drawn huge.
            if (rect.X > 2000 || rect.Y > 2000)
            {
                return;
            }

            if (rect.Width > 1000)
            {
                rect.Width = 100;
            }
            if (rect.Height > 500)
            {
                rect.Height = 20;
            }

            try
            {
                string text = "";
                // Unlike the preview paint, a field value wins over Text here, and no format,
                // prefix or suffix is applied.
                if (!string.IsNullOrEmpty(item.Field) && data.TryGetValue(item.Field, out string? value))
                {
                    text = value;
                }
                else if (!string.IsNullOrEmpty(item.Text))
                {
                    text = item.Text!;
                }
                else if (!string.IsNullOrEmpty(item.Field))
                {
                    text = "[" + item.Field + "]";
                }

                using (Pen borderPen = new Pen(Color.FromArgb(80, Color.Blue), 1))
                {
                    borderPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                    g.DrawRectangle(borderPen, rect.X, rect.Y, rect.Width, rect.Height);

                    if (!string.IsNullOrEmpty(text))
                    {
                        // The font follows the scale with a 7-point floor. A size above 48 is
                        // reset to 12 rather than capped at 48.
                        float fontSize = Math.Max(9f * scale, 7f);
                        if (fontSize > 48f)
                            fontSize = 12f;
                        using (Font font = new Font("宋体", fontSize))
                        using (SolidBrush brush = new SolidBrush(Color.Black))
                        {
                            // Text that does not fit the box ends with an ellipsis instead of
                            // spilling out.
                            using StringFormat sf = new StringFormat
                            {
                                Trimming = StringTrimming.EllipsisCharacter
                            };
                            g.DrawString(text, font, brush, rect, sf);
                        }
                    }
                }
            }
            catch
            {
            }
        }
        
        private float ValidateCoord(float value, float defaultValue = 0)
        {
            // NaN, infinity or a magnitude over 10000 counts as invalid and returns defaultValue.
            // Example: -20000 gives the default, while -500 is kept.
            if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 10000)
            {
                return defaultValue;
            }
            return value;
        }

        private void OnPrintPreview(object sender, EventArgs e)
        {
            if (_template == null)
            {
                MessageBox.Show("请先打开模板文件", "提示");
                return;
            }

            try
            {
                // The preview document prints _currentRowIndex through the same page routine as
                // real printing.
                PrintDocument pd = CreatePrintDocument();
                using PrintPreviewDialog ppd = new PrintPreviewDialog();
                ppd.Document = pd;
                ppd.WindowState = FormWindowState.Maximized;
                ppd.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("打印预览失败: " + ex.Message, "错误");
            }
        }

        private void OnPrintCurrent(object sender, EventArgs e)
        {
            if (_template == null)
            {
                MessageBox.Show("请先打开模板文件", "提示");
                return;
            }

            // The voided check applies only while a register view is active. In that case a voided
            // current row is refused before any dialog opens.
            if (_registeredPrintView != RegisteredPrintView.None &&
                IsGridRowIndexVoided(_currentRowIndex))
            {
                MessageBox.Show("当前记录已作废，不能打印。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            PrintDocument pd = CreatePrintDocument();
            using PrintDialog dialog = new PrintDialog();
            dialog.Document = pd;
            dialog.UseEXDialog = true;

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // Paper settings are applied again after the dialog. GetStandardPaper matches
                // against the PaperSizes of the printer chosen there, not the default one used at
                // creation.
                if (_template != null)
                {
                    (float paperWidthMm, float paperHeightMm) = GetTemplatePaperMm();
                    // Millimetres become hundredths of an inch, truncated. Example: 210 mm → 826.
                    int widthInHundredths = (int)(paperWidthMm / 25.4f * 100);
                    int heightInHundredths = (int)(paperHeightMm / 25.4f * 100);
                    ApplyPaperSettings(pd, widthInHundredths, heightInHundredths);
                }
                pd.Print();
                // The register is stamped once Print returns, with no check of what the printer
                // did.
                MarkRegisteredRowsPrinted(new[] { _currentRowIndex });
            }
        }

        private void OnPrintBatch(object sender, EventArgs e)
        {
            if (_template == null || _excelData == null)
            {
                MessageBox.Show("请先打开模板和数据文件", "提示");
                return;
            }

            List<int> selectedRows = new List<int>();
            foreach (DataGridViewRow row in _dataGrid.SelectedRows)
            {
                selectedRows.Add(row.Index);
            }

            // The list is sorted in descending order, so pages come out from the highest grid row
            // to the lowest.
            selectedRows.Sort((a, b) => b.CompareTo(a));

            if (selectedRows.Count == 0)
            {
                MessageBox.Show("请先在数据表中选中要打印的行", "提示");
                return;
            }

            // Voided rows are removed here whatever the register view. The count is kept so the
            // confirmation can report how many were skipped.
            var voidedSelection = selectedRows.Where(IsGridRowIndexVoided).ToList();
            if (voidedSelection.Count > 0)
            {
                selectedRows = selectedRows.Except(voidedSelection).ToList();
            }

            if (selectedRows.Count == 0)
            {
                MessageBox.Show("选中的记录均已作废，不能打印。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var tip = voidedSelection.Count == 0
                ? $"确定要打印选中的 {selectedRows.Count} 条数据？"
                : $"已跳过 {voidedSelection.Count} 条作废记录。\n确定要打印剩余 {selectedRows.Count} 条数据？";
            if (MessageBox.Show(tip, "批量打印确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            PrintDocument pd = CreatePrintDocumentBase();
            // printIndex is captured by the handler and moves one row per page. HasMorePages stays
            // true until every selected row has had a page.
            int printIndex = 0;
            pd.PrintPage += (s, args) =>
            {
                // A null Graphics returns without advancing printIndex or setting HasMorePages,
                // which ends the job after that page.
                if (args.Graphics == null || _template == null || _excelData == null) return;
                var data = GetRowData(selectedRows[printIndex]);
                PrintPage(args.Graphics, data);
                printIndex++;
                args.HasMorePages = printIndex < selectedRows.Count;
            };

            PrintDialog dialog = new PrintDialog();
            dialog.Document = pd;
            dialog.UseEXDialog = true;

            try
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    (float paperWidthMm, float paperHeightMm) = GetTemplatePaperMm();
                    int widthInHundredths = (int)(paperWidthMm / 25.4f * 100);
                    int heightInHundredths = (int)(paperHeightMm / 25.4f * 100);

                    ApplyPaperSettings(pd, widthInHundredths, heightInHundredths);
                    pd.Print();
                    // Only the non-voided rows that were sent to the printer are marked.
                    MarkRegisteredRowsPrinted(selectedRows);
                    MessageBox.Show($"已打印 {selectedRows.Count} 条记录", "完成");
                }
            }
            finally
            {
                // This dialog is created without using, so the finally block disposes it even when
                // showing or printing throws.
                dialog?.Dispose();
            }
        }

        private void MarkRegisteredRowsPrinted(IEnumerable<int> rowIndexes)
        {
            // Without a register view, printing leaves no record.
            if (_registeredPrintView == RegisteredPrintView.None)
                return;

            // The two flags choose which printed time the store sets. Deposit and Settlement each
            // have a flag, and the remaining view passes false for both.
            _checkRegistryStore.MarkPrinted(
                rowIndexes,
                _registeredPrintView == RegisteredPrintView.Deposit,
                _registeredPrintView == RegisteredPrintView.Settlement);

            // The store may hold instances other than those bound to the grid. Timestamps are
            // copied by Id into the grid's records. If an Id appears twice, the first record wins.
            var snapshotById = _checkRegistryStore.Data.Records
                .GroupBy(r => r.Id)
                .ToDictionary(g => g.Key, g => g.First());
            foreach (var record in _registeredRecords)
            {
                if (snapshotById.TryGetValue(record.Id, out var saved) && !ReferenceEquals(record, saved))
                {
                    record.CheckPrintedAt = saved.CheckPrintedAt;
                    record.DepositPrintedAt = saved.DepositPrintedAt;
                    record.SettlementPrintedAt = saved.SettlementPrintedAt;
                }
            }
            _dataGrid.Refresh();
            // Restyling after the refresh keeps voided rows marked even if the refresh reset their
            // look.
            ApplyVoidedRowStyles();
        }

        private bool IsGridRowIndexVoided(int rowIndex)
        {
            // Indexes outside the grid, or a missing grid, count as not voided, so such rows are
            // never skipped.
            if (rowIndex < 0 || _dataGrid == null || rowIndex >= _dataGrid.Rows.Count) return false;
            return IsVoidedGridRow(_dataGrid.Rows[rowIndex]);
        }

        private PrintDocument CreatePrintDocumentBase()
        {
            PrintDocument pd = new PrintDocument();
            // Together with the zero margins set in ApplyPaperSettings, this puts the drawing
            // origin at the physical page corner.
            pd.OriginAtMargins = true;

            if (_template != null)
            {
                (float paperWidthMm, float paperHeightMm) = GetTemplatePaperMm();
                int widthInHundredths = (int)(paperWidthMm / 25.4f * 100);
                int heightInHundredths = (int)(paperHeightMm / 25.4f * 100);
                ApplyPaperSettings(pd, widthInHundredths, heightInHundredths);
            }

            return pd;
        }

        private PrintDocument CreatePrintDocument()
        {
            PrintDocument pd = CreatePrintDocumentBase();
            // The row is read when the page prints, not when the document is built. Only one page
            // is produced because HasMorePages is never set.
            pd.PrintPage += (s, e) =>
            {
                if (e.Graphics == null || _template == null) return;
                var data = GetRowData(_currentRowIndex);

                PrintPage(e.Graphics, data, pd.PrintController?.IsPreview == true);
            };

            return pd;
        }

        private void ApplyPaperSettings(PrintDocument doc, int width100ths, int height100ths)
        {
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            doc.DefaultPageSettings.Landscape = false;

            // Every paper change clears the rotation flag that PrintPage reads.
            _needRotateForPrint = false;

            // A printer paper size is used when its width and height differ from the target by 12
            // hundredths in total or less. Example: a target of 826×1169 against a printer size of
            // 827×1169 differs by 1, so that size is used. Otherwise a custom size is built.
            var paper = GetStandardPaper(width100ths, height100ths, doc, maxTolerance: 12);

            if (paper != null)
            {
                doc.DefaultPageSettings.PaperSize = paper;
            }
            else
            {
                doc.DefaultPageSettings.PaperSize = new PaperSize("Custom", width100ths, height100ths);
            }
        }

        private (float, float) GetTemplatePaperMm()
        {
            if (_template == null) return (210f, 297f);
            // PWidth and PHeight are treated as inches here, since they are multiplied by 25.4.
            // They take precedence over the millimetre fields.
            if (_template.PWidth > 0 && _template.PHeight > 0)
            {
                return (_template.PWidth * 25.4f, _template.PHeight * 25.4f);
            }
            else if (_template.PaperWidthMm > 0 && _template.PaperHeightMm > 0)
            {
                return (_template.PaperWidthMm, _template.PaperHeightMm);
            }
            return (210f, 297f);
        }

        private PaperSize? GetStandardPaper(int width, int height, PrintDocument printDoc, int maxTolerance = 0)
        {
            PaperSize? bestMatch = null;
            int minDiff = int.MaxValue;

            foreach (PaperSize ps in printDoc.PrinterSettings.PaperSizes)
            {
                // The difference is the sum of the width and height gaps. An exact match ends the
                // search early.
                int diff = Math.Abs(ps.Width - width) + Math.Abs(ps.Height - height);
                if (diff < minDiff)
                {
                    minDiff = diff;
                    bestMatch = ps;
                }
                if (diff == 0) break;
            }

            // A tolerance of 0 accepts the nearest size however far off it is. With no paper sizes
            // at all, the result is null either way.
            if (maxTolerance > 0 && minDiff > maxTolerance)
            {
                return null;
            }

            return bestMatch;
        }

        private void PrintPage(Graphics g, Dictionary<string, string> data, bool preview = false)
        {
            if (_template == null) return;

            // Only the X DPI is used; both print axes are scaled by it.
            float effectiveDpi = _template.SourcedpiX > 0 ? _template.SourcedpiX : 96f;
            float scale;

            if (_needRotateForPrint && _template.Fangxiang == 1)
            {
                float rotatedWidthMm = Math.Min(_template.PaperWidthMm > 0 ? _template.PaperWidthMm : 210f,
                                                _template.PaperHeightMm > 0 ? _template.PaperHeightMm : 297f);
                float rotatedHeightMm = Math.Max(_template.PaperWidthMm > 0 ? _template.PaperWidthMm : 210f,
                                                 _template.PaperHeightMm > 0 ? _template.PaperHeightMm : 297f);

                // The bitmap is laid out with the longer side as its width and drawn at scale 1.
                // After a 90° turn it is placed portrait, sized to the paper in hundredths of an
                // inch.
                int bmpWidth = (int)(rotatedHeightMm / 25.4f * effectiveDpi);
                int bmpHeight = (int)(rotatedWidthMm / 25.4f * effectiveDpi);

                using (Bitmap rotatedBitmap = new Bitmap(bmpWidth, bmpHeight))
                {
                    rotatedBitmap.SetResolution(effectiveDpi, effectiveDpi);
                    using (Graphics rotatedGraphics = Graphics.FromImage(rotatedBitmap))
                    {
                        rotatedGraphics.Clear(Color.White);
                        DrawItemsToGraphics(rotatedGraphics, data, 1, effectiveDpi);
                    }
                    rotatedBitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);

                    float printWidth = (rotatedWidthMm / 25.4f) * 100;
                    float printHeight = (rotatedHeightMm / 25.4f) * 100;
                    g.DrawImage(rotatedBitmap, 0, 0, printWidth, printHeight);
                }
            }
            else
            {
                // A printer page is drawn in points, so template pixels are scaled by 72 / DPI:
                // at 96 DPI 0.75, so 96 pixels print as one inch. In the printer's default
                // hundredths of an inch libgdiplus puts text at 100/72 of its place. The preview
                // page is a bitmap of hundredths of an inch, where text stands right: 100 / DPI.
                if (!preview) g.PageUnit = GraphicsUnit.Point;
                scale = (preview ? 100f : 72f) / effectiveDpi;
                DrawItemsToGraphics(g, data, scale, effectiveDpi);
            }
        }
    }
}
