/*
 * Shows a small modal form for editing three names, keeper, reviewer and binder, filled in from
 * the passed data. PeopleData holds the passed object until OK, when Confirm replaces it with a
 * new object that carries only the three trimmed names. Cancel closes through the cancel button's
 * DialogResult and leaves PeopleData unchanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrintApp
{
    public class VoucherCoverPeopleDialog : Form
    {
        private readonly TextBox _keeperText = NewTextBox();
        private readonly TextBox _reviewerText = NewTextBox();
        private readonly TextBox _binderText = NewTextBox();

        public VoucherCoverEntryData PeopleData { get; private set; }

        public VoucherCoverPeopleDialog(VoucherCoverEntryData initialData)
        {
            PeopleData = initialData;
            InitializeComponent();
            _keeperText.Text = initialData.KeeperName;
            _reviewerText.Text = initialData.ReviewerName;
            _binderText.Text = initialData.BinderName;
        }

        private void InitializeComponent()
        {
            Text = "记账凭证封面 - 人员设置";
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Size = new Size(520, 300);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("微软雅黑", 9F);

            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(22, 20, 22, 8),
                ColumnCount = 2,
                RowCount = 3
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (var i = 0; i < body.RowCount; i++)
                body.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            AddRow(body, 0, "保管", _keeperText);
            AddRow(body, 1, "复核", _reviewerText);
            AddRow(body, 2, "装订", _binderText);

            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 78,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(18, 14, 18, 12)
            };
            var cancel = CreateDialogButton("取消", 88);
            cancel.DialogResult = DialogResult.Cancel;
            var ok = CreateDialogButton("确定", 88);
            ok.Click += (_, _) => Confirm();
            footer.Controls.Add(cancel);
            footer.Controls.Add(ok);

            Controls.Add(body);
            Controls.Add(footer);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void Confirm()
        {
            // Only the three names are set here; every other member keeps whatever a new instance
            // of the type starts with, so a caller that needs the cover fields has to merge them
            // from its own copy.
            PeopleData = new VoucherCoverEntryData
            {
                KeeperName = _keeperText.Text.Trim(),
                ReviewerName = _reviewerText.Text.Trim(),
                BinderName = _binderText.Text.Trim()
            };
            DialogResult = DialogResult.OK;
            Close();
        }

        private static TextBox NewTextBox() => new()
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("微软雅黑", 10F),
            Margin = new Padding(0, 5, 0, 5)
        };

        private static Button CreateDialogButton(string text, int width)
        {
            var font = new Font("微软雅黑", 9.5F);
            var textSize = TextRenderer.MeasureText(text, font);
            // This uses the same sizing rule as the entry dialog's buttons, but 40 px tall: the
            // width is the larger of the requested width and the measured text plus 52.
            var buttonWidth = Math.Max(width, textSize.Width + 52);
            var button = new Button
            {
                Text = text,
                Width = buttonWidth,
                Height = 40,
                MinimumSize = new Size(buttonWidth, 40),
                Margin = new Padding(8, 0, 0, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(248, 250, 252),
                ForeColor = Color.FromArgb(51, 65, 85),
                Font = font,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(226, 232, 240);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(203, 213, 225);
            return button;
        }

        /// <summary>
        /// This places the label in column 0 and the input in column 1 of one fixed 48 px row, and
        /// both fill their cells.
        /// </summary>
        private static void AddRow(TableLayoutPanel body, int row, string label, Control input)
        {
            body.Controls.Add(new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(0, 0, 10, 0),
                ForeColor = Color.FromArgb(71, 85, 105)
            }, 0, row);
            body.Controls.Add(input, 1, row);
        }
    }
}
