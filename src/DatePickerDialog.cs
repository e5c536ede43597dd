using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrintApp
{
    /// <summary>
    /// 选择一个日期。单击月历中的日期即确定；也可用键盘移动后按确定。
    /// Its size is final after construction, so callers can place it next to a grid cell.
    /// </summary>
    public class DatePickerDialog : Form
    {
        private readonly MonthCalendar _calendar = new()
        {
            Name = "calendar",
            MaxSelectionCount = 1,
            // Mono draws no day numbers once the text outgrows its day cells, which 9 pt does
            // under a non-Chinese locale; 8 pt fits everywhere.
            Font = new Font("微软雅黑", 8F),
            ShowToday = true,
            ShowTodayCircle = true,
            Location = new Point(12, 12)
        };

        public DateTime SelectedDate { get; private set; }

        public DatePickerDialog(DateTime date)
        {
            SelectedDate = TodayIfOutsideCalendar(date.Date);
            InitializeComponent();
            _calendar.SetDate(SelectedDate);
            // Hooked after the first SetDate so setting the start date cannot close the dialog.
            // A mouse pick on a day closes it at once; keyboard moves only change the date.
            _calendar.DateSelected += (_, _) => Accept();
        }

        private void InitializeComponent()
        {
            Text = "选择日期";
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("微软雅黑", 9F);

            Controls.Add(_calendar);

            var cancel = DialogControls.CreateDialogButton("取消", 76, "cancelButton");
            cancel.DialogResult = DialogResult.Cancel;
            var ok = DialogControls.CreateDialogButton("确定", 76, "okButton");
            ok.Click += (_, _) => Accept();

            var width = Math.Max(_calendar.Width, ok.Width + cancel.Width + 8) + 24;
            var buttonTop = _calendar.Bottom + 10;
            cancel.Location = new Point(width - 12 - cancel.Width, buttonTop);
            ok.Location = new Point(cancel.Left - 8 - ok.Width, buttonTop);
            Controls.Add(ok);
            Controls.Add(cancel);

            ClientSize = new Size(width, buttonTop + ok.Height + 12);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void Accept()
        {
            SelectedDate = _calendar.SelectionStart.Date;
            DialogResult = DialogResult.OK;
            Close();
        }

        private DateTime TodayIfOutsideCalendar(DateTime date)
        {
            if (date < _calendar.MinDate)
                return DateTime.Today;
            if (date > _calendar.MaxDate)
                return DateTime.Today;
            return date;
        }

    }
}
