/*
 * Shows a modal, fixed-size form for entering the cover fields of a voucher book: unit name, date
 * span, book numbering, voucher range and counts. The constructor keeps the passed object as
 * EntryData and then fills the inputs, using the current month when no dates are stored. On OK,
 * Confirm checks the date order and replaces EntryData with a new object built from the trimmed
 * inputs. The three people names are copied from the old object. On Cancel, EntryData remains the
 * object that was passed in.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrintApp
{
    public class VoucherCoverEntryDialog : Form
    {
        private readonly TextBox _unitNameText = NewTextBox();
        private readonly DateTimePicker _startDatePicker = NewDatePicker();
        private readonly DateTimePicker _endDatePicker = NewDatePicker();
        private readonly TextBox _bookIndexText = NewTextBox();
        private readonly TextBox _bookCountText = NewTextBox();
        private readonly TextBox _voucherRangeText = NewTextBox();
        private readonly TextBox _voucherCountText = NewTextBox();
        private readonly TextBox _attachmentCountText = NewTextBox();

        public VoucherCoverEntryData EntryData { get; private set; } = new();

        public VoucherCoverEntryDialog(VoucherCoverEntryData initialData)
        {
            EntryData = initialData;
            InitializeComponent();
            ApplyInitialData(initialData);
        }

        private void InitializeComponent()
        {
            Text = "记账凭证封面 - 快速录入";
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Size = new Size(660, 520);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("微软雅黑", 9F);

            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18, 16, 18, 8),
                ColumnCount = 2,
                RowCount = 8
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (var i = 0; i < body.RowCount; i++)
                body.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));

            AddRow(body, 0, "单位名称", _unitNameText);
            AddRow(body, 1, "起始时间", _startDatePicker);
            AddRow(body, 2, "截止时间", _endDatePicker);
            AddRow(body, 3, "第几册", _bookIndexText);
            AddRow(body, 4, "共几册", _bookCountText);
            AddRow(body, 5, "起讫号数", _voucherRangeText);
            AddRow(body, 6, "凭证张数", _voucherCountText);
            AddRow(body, 7, "附件张数", _attachmentCountText);

            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 92,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(18, 18, 18, 12)
            };
            var cancel = CreateDialogButton("取消", 90);
            cancel.DialogResult = DialogResult.Cancel;
            var ok = CreateDialogButton("确定", 90);
            ok.Click += (_, _) => Confirm();
            footer.Controls.Add(cancel);
            footer.Controls.Add(ok);

            Controls.Add(body);
            Controls.Add(footer);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void ApplyInitialData(VoucherCoverEntryData data)
        {
            _unitNameText.Text = data.UnitName;
            // A default DateTime means no start date was stored, so the first day of today's month
            // is used instead; a stored value is cut to its date part.
            _startDatePicker.Value = data.StartDate == default ? CurrentMonthStart() : data.StartDate.Date;
            // This runs after the start picker is set because an unset end date becomes the last
            // day of the start picker's month, so a February start in a leap year gives the 29th.
            _endDatePicker.Value = data.EndDate == default ? CurrentMonthEnd(_startDatePicker.Value) : data.EndDate.Date;
            _bookIndexText.Text = data.BookIndex;
            _bookCountText.Text = data.BookCount;
            _voucherRangeText.Text = data.VoucherRange;
            _voucherCountText.Text = data.VoucherCount;
            _attachmentCountText.Text = data.AttachmentCount;
        }

        private void Confirm()
        {
            // This compares date parts only, so equal days pass. On failure the dialog stays open,
            // because the OK button has no DialogResult of its own, and focus moves to the end
            // picker.
            if (_endDatePicker.Value.Date < _startDatePicker.Value.Date)
            {
                MessageBox.Show("截止时间不能早于起始时间。", "快速录入", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _endDatePicker.Focus();
                return;
            }

            // The old object is kept so the keeper, reviewer and binder names, which this form has
            // no inputs for, carry over into the new object.
            var current = EntryData;
            EntryData = new VoucherCoverEntryData
            {
                UnitName = _unitNameText.Text.Trim(),
                StartDate = _startDatePicker.Value.Date,
                EndDate = _endDatePicker.Value.Date,
                BookIndex = _bookIndexText.Text.Trim(),
                BookCount = _bookCountText.Text.Trim(),
                VoucherRange = _voucherRangeText.Text.Trim(),
                VoucherCount = _voucherCountText.Text.Trim(),
                AttachmentCount = _attachmentCountText.Text.Trim(),
                KeeperName = current.KeeperName,
                ReviewerName = current.ReviewerName,
                BinderName = current.BinderName
            };
            // This is what ShowDialog returns to the caller; Cancel closes through the cancel
            // button's own DialogResult without reaching Confirm.
            DialogResult = DialogResult.OK;
            Close();
        }

        private static TextBox NewTextBox() => new()
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("微软雅黑", 9.5F),
            Margin = new Padding(0, 4, 0, 4)
        };

        private static DateTimePicker NewDatePicker() => new()
        {
            Dock = DockStyle.Fill,
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "yyyy-MM-dd",
            Margin = new Padding(0, 4, 0, 4)
        };

        internal static Button CreateDialogButton(string text, int width)
        {
            var font = new Font("微软雅黑", 9.5F);
            var textSize = TextRenderer.MeasureText(text, font);
            // The width is the larger of the requested width and the measured text plus 52 px.
            // With a width of 90, text measuring 30 px gives 90 and text measuring 50 px gives
            // 102.
            var buttonWidth = Math.Max(width, textSize.Width + 52);
            var button = new Button
            {
                Text = text,
                Width = buttonWidth,
                Height = 42,
                MinimumSize = new Size(buttonWidth, 42),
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

        private static void AddRow(TableLayoutPanel body, int row, string label, Control input)
        {
            body.Controls.Add(new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(0, 0, 8, 0),
                ForeColor = Color.FromArgb(71, 85, 105)
            }, 0, row);
            body.Controls.Add(input, 1, row);
        }

        private static DateTime CurrentMonthStart()
        {
            var today = DateTime.Today;
            return new DateTime(today.Year, today.Month, 1);
        }

        private static DateTime CurrentMonthEnd(DateTime date)
        {
            // Going to the first of the month, forward one month, then back one day gives the
            // month's last day whatever its length, including across a year end.
            return new DateTime(date.Year, date.Month, 1).AddMonths(1).AddDays(-1);
        }
    }
}
