/*
 * Renders template items onto a Graphics and runs the preview panel's template editing.
 * DrawItemsToGraphics turns each item's field value, static text or date format into text, places
 * it at its own coordinates or in a row flow, and shrinks the font to fit. GetPreviewTransform is
 * the shared mapping from template units to panel pixels: GetItemScreenRect applies it to build
 * hit rectangles, and the mouse-move handler divides by it to turn screen deltas back into
 * template units. In edit mode, mouse handlers attached on toggle select, drag, resize and open
 * items, and shortcuts nudge or delete them, through shared selection and drag fields. Outside
 * edit mode, a click on a field stores a per-row override under a "row:field" key, which
 * ApplyFieldOverrides later copies into that row's data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PrintApp.Models;
using PrintApp.Services;

namespace PrintApp
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Draws every item that yields text, in template order, with all sizes multiplied by
        /// scale. The value comes from a date format, then from data by field name, then from
        /// static text, but static text is used only when the item has no field. Prefix, suffix,
        /// format conversion and space splitting follow. An exception in one item is swallowed, so
        /// the remaining items still draw.
        /// </summary>
        private void DrawItemsToGraphics(Graphics g, Dictionary<string, string> data, float scale, float sourceDpi)
        {
            if (_template == null) return;
            // Row-flow cursor for items without coordinates. It is shared across the loop and only
            // those items advance it.
            float currentY = 30 * scale;
            float currentX = 20 * scale;
            float itemWidth = 80 * scale;
            float itemHeight = 20 * scale;

            // Compute printable bounds
            float printableW = _template.PWidth > 0 ? _template.PWidth * scale : 210 * scale;
            // Right edge used to wrap the row flow. With PWidth 0 and scale 1 it is 210 - 20 =
            // 190.
            printableW -= 20 * scale; // subtract margins

            // 标签在元数据 Items 中，每个 Item 有自己的 Left/Top/Font/Format 配置
            // mixed mode: 某些字段可能已有坐标，某些没有 → 各走各的逻辑
            foreach (var item in _template.Items)
            {
                // 跳过“字段为空 + 静态文本为空”的占位项
                bool hasField = !string.IsNullOrEmpty(item.Field) && item.Field != "无" && item.Field != "0";
                bool hasText = !string.IsNullOrEmpty(item.Text);
                // 日期格式字段（当前年/当前月/当前日）不需要字段值即可渲染
                bool isDateFormat = !string.IsNullOrEmpty(item.Format) && (item.Format == "当前年" || item.Format == "当前月" || item.Format == "当前日");

                // An item is skipped only when all three tests fail. A field named "无" or "0"
                // counts as no field, so such an item with empty Text and no date format draws
                // nothing.
                if (!hasField && !hasText && !isDateFormat)
                {
                    continue;
                }

                try
                {
                    float pixelX, pixelY, pixelW, pixelH;
                    string strValue;

                    // Either coordinate above zero counts as placed. An item at exactly (0,0) goes
                    // through the row flow, and GetItemScreenRect gives it no screen rectangle.
                    if (item.Left > 0 || item.Top > 0)
                    {
                        // Template-unit preview coordinates.
                        pixelX = item.Left * scale;
                        pixelY = item.Top * scale;
                        float fontSize = item.Font?.Size ?? 10f;

                        if (item.Multiline)
                        {
                            // For multiline text, use remaining page width/height as available area
                            float pageW = _template.PWidth > 0 ? _template.PWidth * 100f : 800f;
                            float pageH = _template.PHeight > 0 ? _template.PHeight * 100f : 1100f;
                            // Without an explicit size, a multiline box stretches to the page
                            // edge. With PHeight 0 and PWidth 0, pageW is 800; at scale 0.5 and
                            // Left 100, pixelX is 50 and pixelW is 400 - 50 = 350.
                            pixelW = item.Width > 0 ? item.Width * scale : (pageW * scale - pixelX);
                            pixelH = item.Height > 0 ? item.Height * scale : (pageH * scale - pixelY);
                        }
                        else
                        {
                            // Rough estimate: 1 char ≈ font.Size * 20 (in 0.01mm)
                            pixelW = item.Width > 0 ? item.Width * scale : (fontSize * 20) * scale;
                            // With font size 10 and scale 1, an unsized single-line item gets a
                            // 200 by 15 box.
                            pixelH = item.Height > 0 ? item.Height * scale : (fontSize * 1.5f) * scale;
                        }
                    }
                    else
                    {
                        // Fallback: lay items out in rows
                        pixelX = currentX;
                        pixelY = currentY;
                        pixelW = itemWidth;
                        pixelH = itemHeight;
                        // The advance happens after this item is placed, so the wrap test decides
                        // where the next item goes. At scale 1 with PWidth 0: the first item sits
                        // at X 20 and the cursor moves to 110 (110 + 80 = 190 does not exceed
                        // 190). The second sits at 110 and the cursor moves to 200, which wraps to
                        // X 20, Y 55, so two items fit per row.
                        currentX += itemWidth + 10;
                        if (currentX + itemWidth > printableW)
                        {
                            currentX = 20 * scale;
                            currentY += itemHeight + 5;
                        }
                    }

                    // These fallbacks are not multiplied by scale. A non-positive size occurs, for
                    // example, when a multiline item starts beyond the page edge.
                    if (pixelW <= 0) pixelW = 50;
                    if (pixelH <= 0) pixelH = 15;
                    if (pixelX < 0) pixelX = 0;
                    if (pixelY < 0) pixelY = 0;

                    strValue = "";

                    // Resolve value: date format → field data → static text/field name
                    if (isDateFormat)
                    {
                        // A date format is converted from an empty input. The non-empty result
                        // still passes through the general format conversion below, because Format
                        // is set and is not "无".
                        strValue = PrintApp.Services.MoneyConvert.ConvertByFormat("", item.Format!);
                    }
                    else if (hasField && data.TryGetValue(item.Field!, out string? val))
                    {
                        // If the field is missing from data, strValue stays empty and the item
                        // draws nothing; its static text is not used as a fallback.
                        strValue = val;
                    }
                    else if (hasText && !hasField)
                    {
                        strValue = item.Text!;
                    }

                    // Apply format conversion (大写金额 → 支票大写金额 → direct)
                    if (!string.IsNullOrEmpty(strValue) && !string.IsNullOrEmpty(item.Format) && item.Format != "无")
                    {
                        strValue = PrintApp.Services.MoneyConvert.ConvertByFormat(strValue, item.Format);
                    }

                    // Prepend prefix, append suffix
                    if (!string.IsNullOrEmpty(strValue))
                    {
                        // Prefix and suffix go only on non-empty values, so an empty field never
                        // prints a lone prefix or suffix.
                        if (!string.IsNullOrEmpty(item.Prefix)) strValue = item.Prefix + strValue;
                        if (!string.IsNullOrEmpty(item.Suffix)) strValue += item.Suffix;
                    }

                    // Runs of two or more spaces become line breaks, so each segment gets its own row.
                    if (!string.IsNullOrEmpty(strValue) && strValue.Contains("  "))
                    {
                        // Example: "A  B   C" becomes "A\nB\nC", while single spaces are kept.
                        // This runs after the prefix and suffix are added, so spaces inside them
                        // count too. Any "\n" produced here sends the item into the multiline
                        // branch below.
                        strValue = System.Text.RegularExpressions.Regex.Replace(strValue, @"[ ]{2,}", "\n");
                    }

                    // For amount formats, widen the box to fit the whole amount text.
                    if (!string.IsNullOrEmpty(item.Format))
                    {
                        // For these four format values the box width is raised to at least font
                        // size × 20 × scale; a larger width is kept. With font 12 and scale 1 the
                        // minimum is 240.
                        if (item.Format == "大写金额" || item.Format == "支票大写金额" ||
                            item.Format == "1" || item.Format == "24")
                        {
                            float fs = item.Font?.Size ?? 10f;
                            pixelW = Math.Max(pixelW, fs * 20 * scale);
                        }
                    }

                    RectangleF rect = new RectangleF(pixelX, pixelY, pixelW, pixelH);

                    if (!string.IsNullOrEmpty(strValue))
                    {
                        // A font made here for an item without one is released after the item is drawn.
                        using Font? ownFont = item.Font == null ? new Font("宋体", 10) : null;
                        Font itemFont = item.Font ?? ownFont!;
                        // The brush is disposed once this item is drawn.
                        using (SolidBrush brush = new SolidBrush(item.Color))
                        {
                            // 分散对齐：显式标记，或宽度超过100的货币数字字段
                            if (item.Distribute || ((item.Format == "4" || item.Format == "货币数字") && item.Width > 100f))
                            {
                                // The distributed path receives the font name and size, not the
                                // Font object. Its width test reads item.Width in template units,
                                // not the pixel width.
                                DrawStringDistributed(g, strValue, itemFont.Name, itemFont.Size, brush, rect, item, scale);
                            }
                            else
                            {
                                // Multiline path: the font shrinks in steps of 0.5 until the
                                // wrapped height at the box width fits the box height. Test fonts
                                // are built from family and size only, so this path drops the
                                // item's font style, unlike the single-line path.
                                if (strValue.Contains("\n") || item.Multiline)
                                {
                                    using StringFormat stringFormat = new StringFormat();
                                    stringFormat.Trimming = StringTrimming.None;
                                    float fontSize = itemFont.Size;
                                    float minFontSize = 4;
                                    // The loop ends when the text fits or the size reaches 4. A
                                    // starting size of 4 or below skips measuring and draws at
                                    // that size.
                                    while (fontSize > minFontSize)
                                    {
                                        using (Font testFont = new Font(itemFont.FontFamily, fontSize))
                                        {
                                            SizeF sz = g.MeasureString(strValue, testFont, (int)rect.Width, stringFormat);
                                            if (sz.Height <= rect.Height) break;
                                        }
                                        fontSize -= 0.5f;
                                        // Keeps the last step from undershooting: a start of 4.2
                                        // steps to 3.7, is raised to 4, and the loop then stops.
                                        if (fontSize < minFontSize) fontSize = minFontSize;
                                    }
                                    // A new Font is created even when no shrinking happened, so
                                    // the drawn size is fontSize from the loop.
                                    using (Font fitFont = new Font(itemFont.FontFamily, fontSize))
                                    {
                                        g.DrawString(strValue, fitFont, brush, rect, stringFormat);
                                    }
                                }
                                else
                                {
                                    // Auto-shrink font to fit width
                                    float fitFontSize = itemFont.Size;
                                    if (pixelW > 0)
                                    {
                                        // Single-line path: the text is measured unwrapped at
                                        // unlimited width and compared with pixelW, which may have
                                        // been widened for amount formats. The font shrinks in
                                        // steps of 0.5 while it is too wide.
                                        using (StringFormat sfTest = new StringFormat(StringFormatFlags.NoWrap))
                                        {
                                            while (fitFontSize > 4)
                                            {
                                                using (Font testFont = new Font(itemFont.FontFamily, fitFontSize, itemFont.Style))
                                                {
                                                    var testSize = g.MeasureString(strValue, testFont, new SizeF(float.MaxValue, 0), sfTest);
                                                    if (testSize.Width <= pixelW) break;
                                                }
                                                fitFontSize -= 0.5f;
                                            }
                                            // If the item's font is smaller than 4, the loop never
                                            // runs and this raises the size to 4. The test below
                                            // then keeps the original font, since 4 is not below
                                            // the font's own size... only when the original is at
                                            // least 4; otherwise the original font is used because
                                            // 4 >= its size.
                                            if (fitFontSize < 4) fitFontSize = 4;
                                        }
                                    }
                                    // Text is drawn at the box's top-left point, not inside the
                                    // rectangle, so it is neither wrapped nor clipped to the box
                                    // height.
                                    if (fitFontSize >= itemFont.Size)
                                    {
                                        g.DrawString(strValue, itemFont, brush, rect.X, rect.Y);
                                    }
                                    else
                                    {
                                        using (Font fitFont = new Font(itemFont.FontFamily, fitFontSize, itemFont.Style))
                                        {
                                            g.DrawString(strValue, fitFont, brush, rect.X, rect.Y);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Ignore bad items
                }
            }
        }

        // ==================== Edit mode helpers ====================

        /// <summary>
        /// Compute the (zoom, originX, originY, xScale, yScale, sourceDpiX, sourceDpiY) used to convert
        /// template coordinates into preview-panel pixels.
        /// xScale/yScale are background-to-page calibration factors (1.0 when absent).
        /// </summary>
        private (float zoom, float originX, float originY, float xScale, float yScale, float dpiX, float dpiY) GetPreviewTransform()
        {
            // Without a template the transform is zoom 1, origin (20, 20), no calibration and 96
            // DPI.
            if (_template == null) return (1f, 20, 20, 1f, 1f, 96f, 96f);

            // A non-positive source DPI falls back to 96 on each axis.
            float dpiX = _template.SourcedpiX > 0 ? _template.SourcedpiX : 96f;
            float dpiY = _template.SourcedpiY > 0 ? _template.SourcedpiY : 96f;
            float baseW, baseH;
            float bgW = 0, bgH = 0;
            bool hasBg = _template.BackgroundImage != null;
            if (hasBg)
            {
                bgW = _template.BackgroundImage!.Width;
                bgH = _template.BackgroundImage.Height;
                // Decide which dimensions to use for the preview baseline.
                // If the background is narrower than half the page width at source DPI, it is a
                // compressed render and the page size is used; otherwise the background is the baseline.
                float pWidthPx = _template.PWidth > 0 ? _template.PWidth * dpiX : 0f;
                float pHeightPx = _template.PHeight > 0 ? _template.PHeight * dpiY : 0f;
                // Example: PWidth 8.5 at dpiX 96 gives pWidthPx 816. A 300 px wide background is
                // under 408, so the page size becomes the baseline; an 816 px background becomes
                // the baseline itself.
                if (pWidthPx > 0 && bgW < pWidthPx * 0.5f)
                {
                    // Compressed render detected: use page size × sourceDpi.
                    baseW = pWidthPx;
                    baseH = pHeightPx;
                }
                else
                {
                    // bg is at least half the printable width — assume it matches the template space 1:1
                    baseW = bgW;
                    baseH = bgH;
                }
            }
            else if (_template.PWidth > 0 && _template.PHeight > 0)
            {
                baseW = _template.PWidth * dpiX;
                baseH = _template.PHeight * dpiY;
            }
            else
            {
                baseW = 8.267716f * dpiX;
                baseH = 11.692914f * dpiY;
            }

            // Zoom fits the baseline into the panel minus 40 px, which matches the 20 px origin on
            // each side. Panel 900×700 with baseline 816×1123 gives min(1.054, 0.588) = 0.588. The
            // cap of 1 means the preview never enlarges, and a panel under 40 px yields a
            // non-positive zoom that is replaced by 0.2.
            float zoom = Math.Min((_previewPanel.ClientSize.Width - 40) / baseW, (_previewPanel.ClientSize.Height - 40) / baseH);
            float xScale = 1f;
            float yScale = 1f;
            if (zoom <= 0) zoom = 0.2f;
            if (zoom > 1f) zoom = 1f;

            // Compute per-axis calibration (factor such that item.Left * factor = pixel offset from padding origin).
            // Only applied when the background defines the baseline.
            if (hasBg && baseW == bgW && _template.PWidth > 0 && dpiX > 0)
                xScale = bgW / (_template.PWidth * dpiX);
            // Example for both axes: a 1632 px wide background with PWidth × dpiX of 816 gives
            // xScale 2, so one template unit spans two background pixels before zoom.
            if (hasBg && baseH == bgH && _template.PHeight > 0 && dpiY > 0)
                yScale = bgH / (_template.PHeight * dpiY);

            // The origin is always (20, 20). GetItemScreenRect uses this tuple forward, and
            // PreviewPanel_MouseMove divides by xScale × zoom and yScale × zoom to go back.
            return (zoom, 20f, 20f, xScale, yScale, dpiX, dpiY);
        }

        /// <summary>
        /// Convert an item to its preview-panel screen rectangle.
        /// Mapping: template coord × calibration × zoom + origin.
        /// </summary>
        private RectangleF GetItemScreenRect(GraphicItem item)
        {
            // An item at (0,0) has no screen rectangle, matching the row-flow placement in
            // DrawItemsToGraphics, so hit tests skip it.
            if (item.Left == 0 && item.Top == 0) return RectangleF.Empty;
            var t = GetPreviewTransform();
            float zoom = t.zoom;
            float originX = t.originX;
            float originY = t.originY;
            float xScale = t.xScale; // background calibration (1.0 if bg matches template space)
            float yScale = t.yScale;
            float dpiX = t.dpiX;
            float dpiY = t.dpiY;
            // item.Left/Top are in template-unit coordinates.
            float pixelX = item.Left * xScale * zoom + originX;
            float pixelY = item.Top * yScale * zoom + originY;
            float fontSize = item.Font?.Size ?? 10f;
            // Unsized items get a box about eight font heights wide and 1.4 high. Font 10 at 96
            // DPI and zoom 0.5 gives 13.33 × 8 × 0.5 ≈ 53.3 wide and 13.33 × 1.4 × 0.5 ≈ 9.3 high.
            float defaultW = (fontSize / 72f) * dpiX * 8f * zoom;
            float defaultH = (fontSize / 72f) * dpiY * 1.4f * zoom;
            float w = item.Width > 0 ? item.Width * xScale * zoom : defaultW;
            float h = item.Height > 0 ? item.Height * yScale * zoom : defaultH;
            // The 18 by 8 minimum keeps tiny items clickable at low zoom.
            return new RectangleF(pixelX, pixelY, Math.Max(w, 18f), Math.Max(h, 8f));
        }

        /// <summary>
        /// Grows the rectangle by 6 px on every side, 12 px in total per axis, so small items are
        /// easier to hit. An empty rectangle is returned unchanged.
        /// </summary>
        private static RectangleF ExpandHitRect(RectangleF rect)
        {
            if (rect.IsEmpty) return rect;
            rect.Inflate(6f, 6f);
            return rect;
        }

        /// <summary>
        /// Hit-test: returns the GraphicItem whose screen rect contains the point, or null.
        /// Iterates in reverse so later items (drawn on top) get hit first.
        /// </summary>
        private GraphicItem? HitTestItem(PointF pt)
        {
            if (_template == null) return null;
            for (int i = _template.Items.Count - 1; i >= 0; i--)
            {
                var item = _template.Items[i];
                var rect = GetItemScreenRect(item);
                if (rect.IsEmpty) continue;
                if (ExpandHitRect(rect).Contains(pt)) return item;
            }
            return null;
        }

        /// <summary>
        /// Hit-test resize handle on a rect for the selected item. Returns handle index
        /// (0=TL, 1=TR, 2=BL, 3=BR) or -1 if none.
        /// </summary>
        private int HitTestHandle(PointF pt, RectangleF rect)
        {
            var handles = new PointF[]
            {
                new PointF(rect.Left, rect.Top),
                new PointF(rect.Right, rect.Top),
                new PointF(rect.Left, rect.Bottom),
                new PointF(rect.Right, rect.Bottom)
            };
            // Each handle is a 10 px square centred on a corner, tested in the order TL, TR, BL,
            // BR. On a rectangle at the 8 px minimum height, the top and bottom handles overlap,
            // and the top one wins.
            const float size = 10f;
            for (int i = 0; i < handles.Length; i++)
            {
                var handleRect = new RectangleF(handles[i].X - size / 2, handles[i].Y - size / 2, size, size);
                if (handleRect.Contains(pt)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Apply current field value overrides (from click edit) to rowData.
        /// Called before per-row export.
        /// </summary>
        private void ApplyFieldOverrides(Dictionary<string, string> rowData, int rowIndex)
        {
            // Keys have the form "row:field". Splitting at the first colon keeps field names that
            // contain ':' intact. With rowIndex 3, the key "3:Amount" sets rowData["Amount"],
            // adding or overwriting it; keys whose prefix is not a number are ignored.
            foreach (var kv in _fieldOverrides)
            {
                var parts = kv.Key.Split(new[] { ':' }, 2);
                if (parts.Length == 2 && int.TryParse(parts[0], out int idx) && idx == rowIndex)
                {
                    rowData[parts[1]] = kv.Value;
                }
            }
        }

        /// <summary>
        /// Value editing outside edit mode. It is reached only when a left click lands on an item
        /// that has a field.
        /// </summary>
        private void PreviewPanel_FieldValueClick(object? sender, MouseEventArgs e)
        {
            if (_isEditMode) return;   // in edit mode, drag handler owns clicks
            if (_template == null) return;
            if (e.Button != MouseButtons.Left) return;

            var hit = HitTestItem(new PointF(e.X, e.Y));
            if (hit == null) return;
            if (string.IsNullOrEmpty(hit.Field) || hit.Field == "无") return;

            string fieldName = hit.Field;
            string currentValue = "";
            // Same key format that ApplyFieldOverrides parses.
            string overrideKey = $"{_currentRowIndex}:{fieldName}";

            // The dialog starts from an existing override, else the current Excel cell, else an
            // empty string.
            if (_fieldOverrides.TryGetValue(overrideKey, out string? existingOverride))
            {
                currentValue = existingOverride;
            }
            else if (_excelData != null && _currentRowIndex >= 0 && _currentRowIndex < _excelData.Rows.Count
                     && _excelData.Columns.Contains(fieldName))
            {
                currentValue = _excelData.Rows[_currentRowIndex][fieldName]?.ToString() ?? "";
            }

            using var dlg = new FieldValueEditDialog(fieldName, currentValue);
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                // ClearOverride drops the key so the row's own data shows again. The preview is
                // redrawn only when the dialog returns OK.
                if (dlg.ClearOverride) _fieldOverrides.Remove(overrideKey);
                else _fieldOverrides[overrideKey] = dlg.NewValue;
                _previewPanel.Invalidate();
            }
        }

        /// <summary>
        /// Only flips Checked. OnEditModeToggled reads that state to switch the mode.
        /// </summary>
        private void ToggleTemplateEditMode(object? sender, EventArgs e)
        {
            _editModeButton.Checked = !_editModeButton.Checked;
        }

        /// <summary>
        /// Syncs edit mode from the button. Selection and drag state are cleared so nothing carries
        /// across the switch, and the mouse handlers are attached or detached to match.
        /// </summary>
        private void OnEditModeToggled(object? sender, EventArgs e)
        {
            _isEditMode = _editModeButton.Checked;
            _saveTemplateButton.Enabled = _isEditMode;
            if (_editTemplateHeaderButton != null)
            {
                _editTemplateHeaderButton.Text = _isEditMode ? "退出编辑" : "编辑模板";
                _editTemplateHeaderButton.BackColor = Color.FromArgb(248, 250, 252);
                _editTemplateHeaderButton.ForeColor = Color.FromArgb(185, 28, 28);
            }
            if (_saveTemplateHeaderButton != null)
            {
                _saveTemplateHeaderButton.Enabled = _isEditMode;
                _saveTemplateHeaderButton.Visible = _isEditMode;
            }
            if (_deleteTemplateHeaderButton != null)
            {
                _deleteTemplateHeaderButton.Enabled = _isEditMode;
                _deleteTemplateHeaderButton.Visible = _isEditMode;
            }
            if (_offsetTemplateHeaderButton != null)
            {
                // The offset button stays visible and enabled in both modes;
                // ShowTemplateOffsetDialog itself refuses to run outside edit mode.
                _offsetTemplateHeaderButton.Enabled = true;
                _offsetTemplateHeaderButton.Visible = true;
                _offsetTemplateHeaderButton.ForeColor = Color.FromArgb(185, 28, 28);
            }
            _selectedItem = null;
            _isDragging = false;
            _activeHandle = -1;
            _offsetGroup.Visible = _isEditMode;
            _offsetPlaceholder.Visible = !_isEditMode;

            if (_isEditMode)
            {
                _previewPanel.MouseDown += PreviewPanel_MouseDown;
                _previewPanel.MouseMove += PreviewPanel_MouseMove;
                _previewPanel.MouseUp += PreviewPanel_MouseUp;
                _previewPanel.MouseDoubleClick += PreviewPanel_MouseDoubleClick;
                _previewPanel.Cursor = Cursors.Default;
            }
            else
            {
                _previewPanel.MouseDown -= PreviewPanel_MouseDown;
                _previewPanel.MouseMove -= PreviewPanel_MouseMove;
                _previewPanel.MouseUp -= PreviewPanel_MouseUp;
                _previewPanel.MouseDoubleClick -= PreviewPanel_MouseDoubleClick;
                _previewPanel.Cursor = Cursors.Default;
            }
            _previewPanel.Invalidate();
        }



        /// <summary>
        /// KeyDown and ProcessCmdKey share HandleTemplateEditShortcut. SuppressKeyPress also stops
        /// the matching KeyPress event.
        /// </summary>
        private void Form1_KeyDown(object? sender, KeyEventArgs e)
        {
            if (HandleTemplateEditShortcut(e.KeyData))
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Text-box shortcuts are Form1-level, while arrows lose to enabled
            // MenuStrip items. Intercept template-edit commands before that.
            if (HandleTemplateEditShortcut(keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Returns true when the key was consumed. It walks nested ActiveControl chains down to the
        /// innermost focused control, so a focused text box inside a container still keeps its
        /// keys.
        /// </summary>
        private bool HandleTemplateEditShortcut(Keys keyData)
        {
            if (!_isEditMode) return false;
            // Keys typed into a text box (an input, a grid cell editor) stay with that box.
            Control focused = ActiveControl;
            while (focused is ContainerControl container && container.ActiveControl != null) focused = container.ActiveControl;
            if (focused is TextBoxBase && focused.Focused) return false;

            Keys key = keyData & Keys.KeyCode;
            // Delete is consumed whenever edit mode is on and no text box has focus, even with
            // nothing selected.
            if (key == Keys.Delete)
            {
                DeleteSelectedTemplateItem();
                return true;
            }
            // Only the four arrows act on the selection; any other key returns false, so normal
            // processing continues.
            if (_selectedItem == null) return false;

            float dx = 0;
            float dy = 0;
            switch (key)
            {
                case Keys.Left: dx = -1; break;
                case Keys.Right: dx = 1; break;
                case Keys.Up: dy = -1; break;
                case Keys.Down: dy = 1; break;
                default: return false;
            }

            // Arrow = 1mm, Ctrl = 0.1mm, Shift = 5mm. Shift+Ctrl uses fine movement.
            Keys modifiers = keyData & Keys.Modifiers;
            float stepMm = 1f;
            if ((modifiers & Keys.Control) == Keys.Control) stepMm = 0.1f;
            else if ((modifiers & Keys.Shift) == Keys.Shift) stepMm = 5f;

            // Example: Shift+Left moves the item 5 mm to the left; Ctrl+Shift+Left moves it 0.1
            // mm.
            MoveSelectedTemplateItem(dx * stepMm, dy * stepMm);
            return true;
        }

        private void MoveSelectedTemplateItem(float dxMm, float dyMm)
        {
            if (_selectedItem == null) return;
            // Clamping to 1 keeps the item from reaching (0,0), which would drop it into the row
            // flow and remove its screen rectangle. The drag and resize handlers use the same
            // floor.
            _selectedItem.Left = Math.Max(1, _selectedItem.Left + MmToTemplateUnitX(dxMm));
            _selectedItem.Top = Math.Max(1, _selectedItem.Top + MmToTemplateUnitY(dyMm));
            _isDragging = false;
            _activeHandle = -1;
            _previewPanel.Invalidate();
            // FirstNonEmpty is given Descrip, Field, Text and a fixed label, in that order, for
            // the status text.
            string label = FirstNonEmpty(_selectedItem.Descrip ?? "", _selectedItem.Field ?? "", _selectedItem.Text ?? "", "字段");
            _statusLabel.Text = $"已移动“{label}” X={TemplateUnitToMmX(_selectedItem.Left):0.0}mm Y={TemplateUnitToMmY(_selectedItem.Top):0.0}mm，保存模板后生效";
        }

        /// <summary>
        /// Order matters: focus first, then the double-click guard, then a handle check on the
        /// current selection, so a handle wins over any item beneath it, and finally a plain hit
        /// test.
        /// </summary>
        private void PreviewPanel_MouseDown(object? sender, MouseEventArgs e)
        {
            if (!_isEditMode || e.Button != MouseButtons.Left) return;
            var pt = new PointF(e.X, e.Y);
            // A click on the preview takes the focus from a text box, so Delete and the arrows
            // reach the template items again.
            _previewPanel.Focus();

            // The second press of a double-click only waits: MouseDoubleClick opens the properties
            // once the button is up. A dialog opened here takes the release, and Mono then keeps
            // counting two clicks, so every later click would open the dialog again.
            if (e.Clicks >= 2)
                return;

            // First: check resize handle on already-selected item
            if (_selectedItem != null)
            {
                // Only the already-selected item's handles are tested; an unselected item must be
                // clicked once before it can be resized.
                var rect = GetItemScreenRect(_selectedItem);
                int handle = HitTestHandle(pt, rect);
                if (handle >= 0)
                {
                    _activeHandle = handle;
                    _resizeStartScreen = pt;
                    // Start sizes are floored at 40 by 16 template units, so an unsized item
                    // (Width 0) resizes from a usable size. At zoom 0.5 with xScale 1, dragging BR
                    // 20 px right gives dxTpl 40 and Width 80.
                    _resizeStartW = Math.Max(_selectedItem.Width, 40);
                    _resizeStartH = Math.Max(_selectedItem.Height, 16);
                    _dragStartLeft = _selectedItem.Left;
                    _dragStartTop = _selectedItem.Top;
                    return;
                }
            }

            var hit = HitTestItem(pt);
            // Clicking empty space clears the selection.
            _selectedItem = hit;
            _activeHandle = -1;
            if (hit != null)
            {
                _isDragging = true;
                _dragStartScreen = pt;
                _dragStartLeft = hit.Left;
                _dragStartTop = hit.Top;
            }
            _previewPanel.Invalidate();
        }

        /// <summary>
        /// Handles three states in priority order: resizing, dragging, then cursor feedback.
        /// Example: at zoom 0.5 and xScale 2, one screen pixel equals one template unit.
        /// </summary>
        private void PreviewPanel_MouseMove(object? sender, MouseEventArgs e)
        {
            if (!_isEditMode) return;
            var pt = new PointF(e.X, e.Y);
            var t = GetPreviewTransform();
            float zoom = t.zoom;
            float xScale = t.xScale;
            float yScale = t.yScale;

            // Resize handle drag
            if (_activeHandle >= 0 && _selectedItem != null)
            {
                // Deltas are measured from the press point against the stored start values, not
                // step by step, so rounding does not accumulate while moving.
                float dxScreen = pt.X - _resizeStartScreen.X;
                float dyScreen = pt.Y - _resizeStartScreen.Y;
                float dxTpl = dxScreen / (xScale * zoom);
                float dyTpl = dyScreen / (yScale * zoom);
                // Each handle moves the edges it touches. TL and BL shift Left by dxTpl and shrink
                // Width by the same amount; TR and BR only change Width. Width and Height never go
                // below 2, and Left and Top never below 1.
                switch (_activeHandle)
                {
                    case 0: // TL
                        _selectedItem.Left = Math.Max(1f, _dragStartLeft + dxTpl);
                        _selectedItem.Top = Math.Max(1f, _dragStartTop + dyTpl);
                        _selectedItem.Width = Math.Max(2, _resizeStartW - dxTpl);
                        _selectedItem.Height = Math.Max(2, _resizeStartH - dyTpl);
                        break;
                    case 1: // TR
                        _selectedItem.Top = Math.Max(1f, _dragStartTop + dyTpl);
                        _selectedItem.Width = Math.Max(2, _resizeStartW + dxTpl);
                        _selectedItem.Height = Math.Max(2, _resizeStartH - dyTpl);
                        break;
                    case 2: // BL
                        _selectedItem.Left = Math.Max(1f, _dragStartLeft + dxTpl);
                        _selectedItem.Width = Math.Max(2, _resizeStartW - dxTpl);
                        _selectedItem.Height = Math.Max(2, _resizeStartH + dyTpl);
                        break;
                    case 3: // BR
                        _selectedItem.Width = Math.Max(2, _resizeStartW + dxTpl);
                        _selectedItem.Height = Math.Max(2, _resizeStartH + dyTpl);
                        break;
                }
                _previewPanel.Invalidate();
                return;
            }

            // Drag item
            if (_isDragging && _selectedItem != null)
            {
                // A drag changes only position, never size.
                float dxScreen = pt.X - _dragStartScreen.X;
                float dyScreen = pt.Y - _dragStartScreen.Y;
                float dxTpl = dxScreen / (xScale * zoom);
                float dyTpl = dyScreen / (yScale * zoom);
                _selectedItem.Left = Math.Max(1f, _dragStartLeft + dxTpl);
                _selectedItem.Top = Math.Max(1f, _dragStartTop + dyTpl);
                _previewPanel.Invalidate();
                return;
            }

            // Cursor feedback (no active drag)
            if (_selectedItem != null)
            {
                // Resize cursors appear over the selected item's handles and the move cursor over
                // its unexpanded rectangle. Elsewhere, the move cursor shows over any hittable
                // item.
                var rect = GetItemScreenRect(_selectedItem);
                if (!rect.IsEmpty)
                {
                    int handle = HitTestHandle(pt, rect);
                    if (handle >= 0)
                    {
                        _previewPanel.Cursor = (handle == 0 || handle == 3) ? Cursors.SizeNWSE : Cursors.SizeNESW;
                        return;
                    }
                    if (rect.Contains(pt))
                    {
                        _previewPanel.Cursor = Cursors.SizeAll;
                        return;
                    }
                }
            }
            _previewPanel.Cursor = HitTestItem(pt) != null ? Cursors.SizeAll : Cursors.Default;
        }

        /// <summary>
        /// Ends both resizing and dragging on any button release.
        /// </summary>
        private void PreviewPanel_MouseUp(object? sender, MouseEventArgs e)
        {
            _isDragging = false;
            _activeHandle = -1;
        }

        private void PreviewPanel_MouseDoubleClick(object? sender, MouseEventArgs e)
        {
            if (!_isEditMode) return;
            _isDragging = false;
            OpenTemplateItemProperties(new PointF(e.X, e.Y));
        }

        private void OpenTemplateItemProperties(PointF pt)
        {
            // A double-click on empty space falls back to the current selection. The item becomes
            // selected and drag state is cleared before the dialog opens.
            var item = HitTestItem(pt) ?? _selectedItem;
            if (item == null) return;
            _selectedItem = item;
            _isDragging = false;
            _activeHandle = -1;

            using var dialog = CreateItemPropertyDialog(item);
            // The preview is redrawn only when the properties dialog returns OK.
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _previewPanel.Invalidate();
            }
        }

        private void ShowTemplateOffsetDialog()
        {
            // Edit mode is checked before the template, so the edit-mode message wins when both
            // are missing.
            if (!_isEditMode)
            {
                MessageBox.Show("请先进入模板编辑模式。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (_template == null)
            {
                MessageBox.Show("请先加载模板。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dialog = new Form();
            dialog.Text = "整体偏移";
            dialog.AutoScaleDimensions = new SizeF(96f, 96f);
            dialog.AutoScaleMode = AutoScaleMode.Dpi;
            dialog.ClientSize = new Size(370, 245);
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;
            dialog.Font = new Font("微软雅黑", 9f);

            // The grid has four 38 px rows (up, down, left, right) and columns of 68 px, the
            // remaining width, and 62 px.
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 178,
                Padding = new Padding(18, 16, 18, 0),
                ColumnCount = 3,
                RowCount = 4
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62));
            for (int i = 0; i < 4; i++)
            {
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            }

            var up = CreateOffsetInput();
            var down = CreateOffsetInput();
            var left = CreateOffsetInput();
            var right = CreateOffsetInput();
            AddOffsetInputRow(table, "上", up, 0);
            AddOffsetInputRow(table, "下", down, 1);
            AddOffsetInputRow(table, "左", left, 2);
            AddOffsetInputRow(table, "右", right, 3);

            dialog.Controls.Add(table);

            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 54,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 10, 18, 0)
            };
            var cancel = new Button { Text = "取消", Width = 82, Height = 32, DialogResult = DialogResult.Cancel };
            var ok = new Button { Text = "确认偏移", Width = 96, Height = 32 };
            // The OK button has no DialogResult of its own, so this handler sets it. Cancel
            // carries DialogResult.Cancel and closes the dialog without running any code.
            ok.Click += (_, _) =>
            {
                // Each axis is the difference of two non-negative inputs. With up 2, down 0, left
                // 0 and right 3.5, dx is 3.5 and dy is -2. The dialog closes before ApplyOffsetXY
                // runs.
                float dx = (float)(right.Value - left.Value);
                float dy = (float)(down.Value - up.Value);
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
                ApplyOffsetXY(dx, dy);
            };
            buttonPanel.Controls.Add(cancel);
            buttonPanel.Controls.Add(ok);
            dialog.Controls.Add(buttonPanel);
            // Enter triggers the OK handler and Esc the Cancel button.
            dialog.AcceptButton = ok;
            dialog.CancelButton = cancel;
            dialog.ShowDialog(this);
        }

        private static NumericUpDown CreateOffsetInput()
        {
            // Each input ranges from 0 to 500 mm in steps of 0.5 with one decimal; a negative
            // offset is entered in the opposite direction's field.
            var input = new NumericUpDown
            {
                Dock = DockStyle.Fill,
                DecimalPlaces = 1,
                Minimum = 0m,
                Maximum = 500m,
                Increment = 0.5m
            };
            input.TextAlign = HorizontalAlignment.Right;
            return input;
        }

        private static void AddOffsetInputRow(TableLayoutPanel table, string label, NumericUpDown input, int row)
        {
            // Fills one row: a right-aligned direction label, the input, then a left-aligned "mm"
            // unit label.
            table.Controls.Add(new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 8, 0)
            }, 0, row);
            table.Controls.Add(input, 1, row);
            table.Controls.Add(new Label
            {
                Text = "mm",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize = false,
                UseMnemonic = false,
                Padding = new Padding(6, 0, 0, 0)
            }, 2, row);
        }
    }
}
