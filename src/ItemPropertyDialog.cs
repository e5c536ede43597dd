/*
 * A modal WinForms dialog that edits one GraphicItem in place, with content, position and style
 * tabs. The constructor builds the controls, then LoadFromItem copies the item into them, turning
 * position and size from template units into millimetres with the given DPI. Only the OK button
 * runs ApplyToItem, which writes every control back and turns millimetres into template units
 * again. Cancel closes without touching the item. The colour is held in _selectedColor and changes
 * only through ChooseColor.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using PrintApp.Models;
using System.Linq;

namespace PrintApp
{
    public class ItemPropertyDialog : Form
    {
        private readonly GraphicItem _item;
        /// <summary>
        /// DPI values used for the horizontal (Left, Width) and vertical (Top, Height) unit
        /// conversions.
        /// </summary>
        private readonly float _sourceDpiX;
        private readonly float _sourceDpiY;
        private TextBox _textBox, _fieldBox, _descripBox, _prefixBox, _suffixBox;
        private ComboBox _formatBox, _typeBox;
        private NumericUpDown _leftBox, _topBox, _widthBox, _heightBox, _charPitchBox, _angleBox;
        private ComboBox _alignBox, _valignBox, _fontNameBox;
        private NumericUpDown _fontSizeBox;
        private CheckBox _boldBox, _italicBox, _underlineBox, _multilineBox, _verticalBox, _distributeBox, _lockedBox;
        private Panel _colorPreview;
        /// <summary>
        /// Pending colour, shown in _colorPreview and written to the item only by ApplyToItem.
        /// </summary>
        private Color _selectedColor;

        public ItemPropertyDialog(GraphicItem item, float sourceDpiX = 96f, float sourceDpiY = 96f)
        {
            _item = item;
            _sourceDpiX = sourceDpiX > 0 ? sourceDpiX : 96f;
            _sourceDpiY = sourceDpiY > 0 ? sourceDpiY : 96f;
            // An empty item colour is shown as black, so pressing OK stores black on the item.
            _selectedColor = item.Color.IsEmpty ? Color.Black : item.Color;
            // The controls must exist before LoadFromItem assigns to them.
            InitializeComponent();
            LoadFromItem();
        }

        /// <summary>
        /// The OK handler applies the values before it sets DialogResult and closes, so the caller
        /// sees the edited item when OK is returned.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "编辑模板字段";
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Size = new Size(560, 610);
            Font = new Font("微软雅黑", 9F);

            var tabs = new TabControl { Dock = DockStyle.Top, Height = 510 };
            var content = new TabPage("内容");
            var position = new TabPage("位置");
            var style = new TabPage("样式");
            tabs.TabPages.Add(content);
            tabs.TabPages.Add(position);
            tabs.TabPages.Add(style);
            Controls.Add(tabs);

            var contentGrid = CreateGrid(8);
            content.Controls.Add(contentGrid);
            _textBox = NewTextBox(); _fieldBox = NewTextBox(); _descripBox = NewTextBox(); _prefixBox = NewTextBox(); _suffixBox = NewTextBox();
            _formatBox = NewCombo("无", "大写金额", "会计专用", "货币数字", "当前年", "当前月", "当前日", "大写数字", "支票日期", "支票大写金额");
            _typeBox = NewCombo(Enum.GetNames(typeof(GraphicType)));
            _multilineBox = new CheckBox { Text = "多行", AutoSize = true };
            _verticalBox = new CheckBox { Text = "竖排", AutoSize = true };
            _distributeBox = new CheckBox { Text = "分散", AutoSize = true };
            _lockedBox = new CheckBox { Text = "锁定", AutoSize = true };
            AddRow(contentGrid, 0, "显示文字", _textBox);
            AddRow(contentGrid, 1, "绑定字段", _fieldBox);
            AddRow(contentGrid, 2, "字段说明", _descripBox);
            AddRow(contentGrid, 3, "前缀", _prefixBox);
            AddRow(contentGrid, 4, "后缀", _suffixBox);
            AddRow(contentGrid, 5, "格式", _formatBox);
            AddRow(contentGrid, 6, "类型", _typeBox);
            AddRow(contentGrid, 7, "选项", Flow(_multilineBox, _verticalBox, _distributeBox, _lockedBox));

            var positionGrid = CreateGrid(7);
            position.Controls.Add(positionGrid);
            _leftBox = NewNumber(-10000, 10000, 2); _topBox = NewNumber(-10000, 10000, 2);
            _widthBox = NewNumber(0, 10000, 2); _heightBox = NewNumber(0, 10000, 2);
            _charPitchBox = NewNumber(0, 200, 2); _angleBox = NewNumber(-360, 360, 0);
            _alignBox = NewCombo("左对齐", "居中", "右对齐"); _valignBox = NewCombo("顶部", "居中", "底部");
            AddRow(positionGrid, 0, "左(mm)", _leftBox);
            AddRow(positionGrid, 1, "上(mm)", _topBox);
            AddRow(positionGrid, 2, "宽(mm)", _widthBox);
            AddRow(positionGrid, 3, "高(mm)", _heightBox);
            AddRow(positionGrid, 4, "字距", _charPitchBox);
            AddRow(positionGrid, 5, "角度", _angleBox);
            AddRow(positionGrid, 6, "对齐", Flow(_alignBox, _valignBox));

            var styleGrid = CreateGrid(5);
            style.Controls.Add(styleGrid);
            _fontNameBox = NewCombo(FontFamily.Families.Length > 0 ? Array.ConvertAll(FontFamily.Families, f => f.Name) : new[] { "宋体" });
            _fontSizeBox = NewNumber(4, 96, 1);
            _boldBox = new CheckBox { Text = "粗体", AutoSize = true };
            _italicBox = new CheckBox { Text = "斜体", AutoSize = true };
            _underlineBox = new CheckBox { Text = "下划线", AutoSize = true };
            _colorPreview = new Panel { Width = 42, Height = 24, BorderStyle = BorderStyle.FixedSingle, BackColor = _selectedColor, Margin = new Padding(0, 4, 8, 0) };
            var colorButton = new Button { Text = "选择颜色", Width = 90, Height = 28 };
            colorButton.Click += (_, _) => ChooseColor();
            AddRow(styleGrid, 0, "字体", _fontNameBox);
            AddRow(styleGrid, 1, "字号", _fontSizeBox);
            AddRow(styleGrid, 2, "字形", Flow(_boldBox, _italicBox, _underlineBox));
            AddRow(styleGrid, 3, "颜色", Flow(_colorPreview, colorButton));

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 12, 0) };
            var cancel = new Button { Text = "取消", Width = 80, Height = 30, DialogResult = DialogResult.Cancel };
            var ok = new Button { Text = "确定", Width = 80, Height = 30 };
            ok.Click += (_, _) => { ApplyToItem(); DialogResult = DialogResult.OK; Close(); };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void LoadFromItem()
        {
            _textBox.Text = _item.Text ?? "";
            _fieldBox.Text = _item.Field ?? "";
            _descripBox.Text = _item.Descrip ?? "";
            _prefixBox.Text = _item.Prefix ?? "";
            _suffixBox.Text = _item.Suffix ?? "";
            // A blank format is shown as "无", and ApplyToItem maps "无" back to an empty string.
            // The combo is editable, so a format not in the list is kept as typed.
            _formatBox.Text = string.IsNullOrWhiteSpace(_item.Format) ? "无" : _item.Format;
            _typeBox.Text = _item.Type.ToString();
            // Example at 96 DPI: Left 378 becomes 378 / 96 * 25.4 = 100.0125 mm. Values outside
            // the box range are pinned to its limits, because NumericUpDown rejects out-of-range
            // values.
            _leftBox.Value = Clamp(ToMm(_item.Left, _sourceDpiX), _leftBox);
            _topBox.Value = Clamp(ToMm(_item.Top, _sourceDpiY), _topBox);
            _widthBox.Value = Clamp(ToMm(_item.Width, _sourceDpiX), _widthBox);
            _heightBox.Value = Clamp(ToMm(_item.Height, _sourceDpiY), _heightBox);
            _charPitchBox.Value = Clamp(_item.CharPitch, _charPitchBox);
            _angleBox.Value = Clamp(_item.Angle, _angleBox);
            // Stored alignments are clamped to 0..2 so they are valid indexes into the three
            // entries.
            _alignBox.SelectedIndex = Math.Min(Math.Max(_item.Alignment, 0), 2);
            _valignBox.SelectedIndex = Math.Min(Math.Max(_item.VerticalAlignment, 0), 2);
            // Under Mono Font.Name is the machine's substitute; the template's own font is OriginalFontName.
            _fontNameBox.Text = string.IsNullOrEmpty(_item.Font?.OriginalFontName) ? _item.Font?.Name ?? "宋体" : _item.Font.OriginalFontName;
            // An item without a font shows size 10, which is then written back as a new font on
            // OK.
            _fontSizeBox.Value = Clamp(_item.Font?.Size ?? 10, _fontSizeBox);
            var style = _item.Font?.Style ?? FontStyle.Regular;
            _boldBox.Checked = style.HasFlag(FontStyle.Bold);
            _italicBox.Checked = style.HasFlag(FontStyle.Italic);
            _underlineBox.Checked = style.HasFlag(FontStyle.Underline);
            _multilineBox.Checked = _item.Multiline;
            _verticalBox.Checked = _item.VerticalText;
            _distributeBox.Checked = _item.Distribute;
            _lockedBox.Checked = _item.Islock;
        }

        private void ApplyToItem()
        {
            _item.Text = _textBox.Text;
            _item.Field = _fieldBox.Text.Trim();
            // OriginalField is overwritten with the same trimmed field name.
            _item.OriginalField = _item.Field;
            _item.Descrip = _descripBox.Text;
            _item.Prefix = _prefixBox.Text;
            _item.Suffix = _suffixBox.Text;
            _item.Format = _formatBox.Text == "无" ? "" : _formatBox.Text;
            // If the type text is not a GraphicType name, the item keeps its existing Type.
            if (Enum.TryParse(_typeBox.Text, out GraphicType type)) _item.Type = type;
            // Reverse of ToMm. For example, 100 mm at 96 DPI gives 100 / 25.4 * 96 ≈ 377.95 units.
            _item.Left = FromMm((float)_leftBox.Value, _sourceDpiX);
            _item.Top = FromMm((float)_topBox.Value, _sourceDpiY);
            _item.Width = FromMm((float)_widthBox.Value, _sourceDpiX);
            _item.Height = FromMm((float)_heightBox.Value, _sourceDpiY);
            _item.CharPitch = (float)_charPitchBox.Value;
            _item.Angle = (int)_angleBox.Value;
            // With no entry selected SelectedIndex is -1, and that is stored as 0.
            _item.Alignment = Math.Max(0, _alignBox.SelectedIndex);
            _item.VerticalAlignment = Math.Max(0, _valignBox.SelectedIndex);
            _item.Multiline = _multilineBox.Checked;
            _item.VerticalText = _verticalBox.Checked;
            _item.Distribute = _distributeBox.Checked;
            _item.Islock = _lockedBox.Checked;
            _item.Color = _selectedColor;
            var style = FontStyle.Regular;
            if (_boldBox.Checked) style |= FontStyle.Bold;
            if (_italicBox.Checked) style |= FontStyle.Italic;
            if (_underlineBox.Checked) style |= FontStyle.Underline;
            // A blank font name falls back to the current font's Name, or to "宋体" when the item
            // has no font.
            var fontName = !string.IsNullOrWhiteSpace(_fontNameBox.Text) ? _fontNameBox.Text : (_item.Font?.Name ?? "宋体");
            _item.Font = new Font(fontName, (float)_fontSizeBox.Value, style);
        }

        private void ChooseColor()
        {
            // The colour and preview change only when the picker returns OK.
            using var dialog = new ColorDialog();
            dialog.Color = _selectedColor;
            dialog.FullOpen = true;
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _selectedColor = dialog.Color;
                _colorPreview.BackColor = _selectedColor;
            }
        }

        /// <summary>
        /// Two columns: a fixed 86-pixel label column and the rest for the editor. Every row is a
        /// fixed 42 pixels high.
        /// </summary>
        private static TableLayoutPanel CreateGrid(int rows)
        {
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = rows, Padding = new Padding(14) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < rows; i++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            return table;
        }

        private static void AddRow(TableLayoutPanel table, int row, string label, Control control)
        {
            table.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 8, 0) }, 0, row);
            table.Controls.Add(control, 1, row);
        }

        private static TextBox NewTextBox() => new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
        /// <summary>
        /// Integer boxes step by 1 and decimal boxes by 0.1.
        /// </summary>
        private static NumericUpDown NewNumber(decimal min, decimal max, int decimals) => new NumericUpDown { Dock = DockStyle.Left, Width = 120, Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = decimals == 0 ? 1M : 0.1M };
        /// <summary>
        /// Selects the first entry so every combo starts with a value. DropDown style still lets
        /// free text be typed.
        /// </summary>
        private static ComboBox NewCombo(params string[] items) { var combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown }; combo.Items.AddRange(items); if (items.Length > 0) combo.SelectedIndex = 0; return combo; }
        private static FlowLayoutPanel Flow(params Control[] controls)
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = true, Padding = new Padding(0) };
            panel.Controls.AddRange(controls);
            return panel;
        }
        /// <summary>
        /// Converts to decimal and pins the value into the box's Minimum..Maximum range.
        /// </summary>
        private static decimal Clamp(float value, NumericUpDown box) { var v = (decimal)value; return v < box.Minimum ? box.Minimum : v > box.Maximum ? box.Maximum : v; }
        /// <summary>
        /// 25.4 mm per inch, and a non-positive DPI falls back to 96.
        /// </summary>
        private static float ToMm(float templateUnit, float dpi) { var effectiveDpi = dpi > 0 ? dpi : 96f; return templateUnit / effectiveDpi * 25.4f; }
        private static float FromMm(float mm, float dpi) { var effectiveDpi = dpi > 0 ? dpi : 96f; return (mm / 25.4f) * effectiveDpi; }
    }
}
