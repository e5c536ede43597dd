/*
 * Edits the display value of one field in a modal dialog with three outcomes: OK takes NewValue
 * from the box; the clear button also closes with OK but sets ClearOverride and leaves NewValue as
 * given; Cancel changes neither. Once shown, the box has the focus with its text selected.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrintApp
{
    /// <summary>
    /// 修改预览中一个字段的显示值。确定返回新值；清除覆盖也以 OK 关闭，并置 ClearOverride，
    /// 调用方据此删除该字段的覆盖值、恢复为表格中的值。
    /// </summary>
    public class FieldValueEditDialog : Form
    {
        private readonly TextBox _valueText = new()
        {
            Name = "valueBox",
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("微软雅黑", 9.5F),
            Multiline = true,
            AcceptsReturn = false,
            ScrollBars = ScrollBars.Vertical,
            Margin = new Padding(0, 4, 0, 4)
        };

        public string NewValue { get; private set; }

        public bool ClearOverride { get; private set; }

        public FieldValueEditDialog(string field, string value)
        {
            // Null becomes "", so NewValue is never null, even after Cancel.
            NewValue = value ?? "";
            InitializeComponent(field ?? "");
            _valueText.Text = NewValue;
        }

        private void InitializeComponent(string field)
        {
            Text = "修改字段值";
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Size = new Size(520, 344);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("微软雅黑", 9F);

            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18, 16, 18, 0),
                ColumnCount = 2,
                RowCount = 3
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

            body.Controls.Add(NewLabel("字段"), 0, 0);
            body.Controls.Add(new Label
            {
                Name = "fieldLabel",
                Text = field,
                Dock = DockStyle.Fill,
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("微软雅黑", 9.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 41, 59)
            }, 1, 0);
            var valueLabel = NewLabel("显示值");
            valueLabel.TextAlign = ContentAlignment.TopLeft;
            valueLabel.Padding = new Padding(0, 8, 8, 0);
            body.Controls.Add(valueLabel, 0, 1);
            body.Controls.Add(_valueText, 1, 1);
            body.Controls.Add(new Label
            {
                Text = "只改当前行打印时的显示值，不改动表格数据；“清除覆盖”恢复为表格中的值。",
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.TopLeft,
                Padding = new Padding(0, 4, 0, 0),
                ForeColor = Color.FromArgb(100, 116, 139)
            }, 1, 2);

            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 78,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(18, 14, 18, 12)
            };
            var cancel = DialogControls.CreateDialogButton("取消", 88, "cancelButton");
            cancel.DialogResult = DialogResult.Cancel;
            var clear = DialogControls.CreateDialogButton("清除覆盖", 88, "clearButton");
            clear.Click += (_, _) =>
            {
                ClearOverride = true;
                DialogResult = DialogResult.OK;
                Close();
            };
            var ok = DialogControls.CreateDialogButton("确定", 88, "okButton");
            ok.Click += (_, _) =>
            {
                NewValue = _valueText.Text;
                ClearOverride = false;
                DialogResult = DialogResult.OK;
                Close();
            };
            footer.Controls.Add(cancel);
            footer.Controls.Add(clear);
            footer.Controls.Add(ok);

            Controls.Add(body);
            Controls.Add(footer);
            AcceptButton = ok;
            CancelButton = cancel;
            Shown += (_, _) =>
            {
                _valueText.Focus();
                _valueText.SelectAll();
            };
        }

        private static Label NewLabel(string text) => new()
        {
            Text = text,
            Dock = DockStyle.Fill,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(0, 0, 8, 0),
            ForeColor = Color.FromArgb(71, 85, 105)
        };

    }
}
