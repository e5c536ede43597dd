/*
 * Collects one expense entry: a unit name, an unpaid amount and an amount for each subject, shown
 * two subjects to a row. The constructor orders the subject names, builds one text box per name,
 * then fills the boxes from the given data. Every edit of a subject box or the unpaid box
 * recomputes the total label. Confirm reads every box again, stops at the first unreadable or
 * negative amount, and only then replaces EntryData and closes with OK; Cancel leaves EntryData as
 * it was set by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using PrintApp.Services;

namespace PrintApp
{
    /// <summary>
    /// 报账录入对话框：报账单位、未付款金额和各科目金额，合计随输入即时更新。
    /// </summary>
    public class ExpenseEntryDialog : Form
    {
        private readonly TextBox _unitNameText = NewTextBox("unitNameBox");
        private readonly TextBox _unpaidText = NewTextBox("unpaidBox");
        /// <summary>
        /// Subject name and its box, in display order; UpdateTotal and Confirm walk it in that
        /// order, so the first bad box reported is the first one shown.
        /// </summary>
        private readonly List<KeyValuePair<string, TextBox>> _subjectBoxes = new();
        private readonly Label _totalLabel = new()
        {
            Name = "totalLabel",
            Dock = DockStyle.Bottom,
            Height = 34,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight,
            Padding = new Padding(18, 0, 22, 0),
            Font = new Font("微软雅黑", 10.5F, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 41, 59)
        };

        /// <summary>
        /// Until Confirm succeeds this is the object passed in; after it, a new object, so the
        /// caller's instance is never modified here.
        /// </summary>
        public ExpenseEntryData EntryData { get; private set; }

        public ExpenseEntryDialog(ExpenseEntryData data, string[] defaultSubjects, string[] optionalSubjects)
        {
            // A null argument becomes an empty entry, so the steps below can read its properties.
            EntryData = data ?? new ExpenseEntryData();
            // The boxes are created while laying out, so the subject list must be settled first
            // and the boxes filled only afterwards.
            InitializeComponent(OrderedSubjects(EntryData, defaultSubjects, optionalSubjects));
            ApplyInitialData(EntryData);
        }

        /// <summary>
        /// Default subjects, then optional ones, then any other subject already in the data, each
        /// once (names compare without case, as the row summary parser does).
        /// </summary>
        private static List<string> OrderedSubjects(ExpenseEntryData data, string[] defaultSubjects, string[] optionalSubjects)
        {
            var subjects = new List<string>();
            var candidates = (defaultSubjects ?? Array.Empty<string>())
                .Concat(optionalSubjects ?? Array.Empty<string>())
                .Concat((data.Subjects ?? new List<ExpenseSubjectAmount>()).Select(s => s.Subject));
            foreach (var subject in candidates)
            {
                var name = subject?.Trim() ?? "";
                // Names are trimmed before comparing, so "水费 " from the data matches the default
                // "水费"; the first spelling seen is the one kept.
                if (name.Length > 0 && !subjects.Contains(name, StringComparer.OrdinalIgnoreCase))
                    subjects.Add(name);
            }
            return subjects;
        }

        private void InitializeComponent(List<string> subjects)
        {
            Text = "报账 - 快速录入";
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Size = new Size(760, 660);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("微软雅黑", 9F);

            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 100,
                Padding = new Padding(18, 16, 18, 0),
                ColumnCount = 2,
                RowCount = 2
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            header.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            DialogControls.AddRow(header, 0, "报账单位", _unitNameText);
            DialogControls.AddRow(header, 1, "未付款金额", _unpaidText);

            var sectionLabel = new Label
            {
                Text = "科目金额（不填或填 0 的科目不计入）",
                Dock = DockStyle.Top,
                Height = 30,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(18, 0, 0, 0),
                ForeColor = Color.FromArgb(71, 85, 105)
            };

            // Two subjects per row: label, box, label, box.
            var rowCount = (subjects.Count + 1) / 2;
            var grid = new TableLayoutPanel
            {
                Name = "subjectGrid",
                Dock = DockStyle.Top,
                Height = rowCount * 40,
                ColumnCount = 4,
                RowCount = rowCount
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            for (var i = 0; i < rowCount; i++)
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            for (var i = 0; i < subjects.Count; i++)
            {
                var box = NewTextBox("subject:" + subjects[i]);
                box.TextAlign = HorizontalAlignment.Right;
                box.TextChanged += (_, _) => UpdateTotal();
                _subjectBoxes.Add(new KeyValuePair<string, TextBox>(subjects[i], box));
                DialogControls.AddRow(grid, i / 2, subjects[i], box, (i % 2) * 2);
            }

            var subjectPanel = new Panel
            {
                Name = "subjectPanel",
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(18, 0, 18, 0)
            };
            subjectPanel.Controls.Add(grid);

            _unpaidText.TextAlign = HorizontalAlignment.Right;
            _unpaidText.TextChanged += (_, _) => UpdateTotal();

            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 78,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(18, 14, 18, 12)
            };
            var cancel = DialogControls.CreateDialogButton("取消", 90, "cancelButton");
            cancel.DialogResult = DialogResult.Cancel;
            var ok = DialogControls.CreateDialogButton("确定", 90, "okButton");
            ok.Click += (_, _) => Confirm();
            footer.Controls.Add(cancel);
            footer.Controls.Add(ok);

            header.TabIndex = 0;
            subjectPanel.TabIndex = 1;
            footer.TabIndex = 2;

            // Docking runs from the last added control back, so the fill panel goes in first.
            Controls.Add(subjectPanel);
            Controls.Add(sectionLabel);
            Controls.Add(header);
            Controls.Add(_totalLabel);
            Controls.Add(footer);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void ApplyInitialData(ExpenseEntryData data)
        {
            _unitNameText.Text = data.UnitName ?? "";
            // An unpaid amount of 0 shows as a blank box.
            _unpaidText.Text = FormatBoxAmount(data.UnpaidAmount);
            var subjects = data.Subjects ?? new List<ExpenseSubjectAmount>();
            foreach (var pair in _subjectBoxes)
            {
                // The last entry for a subject wins, as it does when the row summary is parsed.
                var entry = subjects.LastOrDefault(s => string.Equals(s.Subject?.Trim(), pair.Key, StringComparison.OrdinalIgnoreCase));
                pair.Value.Text = entry == null ? "" : FormatBoxAmount(entry.Amount);
            }
            // Called again because setting a box to the text it already holds raises no
            // TextChanged, for example when every box stays blank.
            UpdateTotal();
        }

        private void UpdateTotal()
        {
            decimal total = 0;
            foreach (var pair in _subjectBoxes)
            {
                // The first unreadable box replaces the whole label with a red message and ends
                // the pass, so a partly summed total is never shown.
                if (!BusinessValueParser.TryParseAmount(pair.Value.Text, out var amount))
                {
                    _totalLabel.Text = $"“{pair.Key}”的金额无法识别";
                    _totalLabel.ForeColor = Color.FromArgb(185, 28, 28);
                    return;
                }
                // Negative amounts are left out of the running total here; Confirm refuses them
                // outright.
                if (amount > 0)
                    total += amount;
            }

            // The paid amount is worked out as the row writer does: unpaid clamped to 0..total.
            var paidText = BusinessValueParser.TryParseAmount(_unpaidText.Text, out var unpaid)
                ? FormatTotal(Math.Max(0, total - Math.Min(Math.Max(0, unpaid), total)))
                : "—";
            // Example: subjects 100 and 50.5 give 150.50; unpaid 200 is clamped to 150.5, so paid
            // is 0.00; unpaid 30 gives 120.50.
            _totalLabel.Text = $"合计：{FormatTotal(total)} 元　　实际付款：{paidText} 元";
            _totalLabel.ForeColor = Color.FromArgb(30, 41, 59);
        }

        private void Confirm()
        {
            // The unpaid box is checked before any subject, so its message comes first.
            if (!TryReadAmount(_unpaidText, "未付款金额", out var unpaid))
                return;

            var subjects = new List<ExpenseSubjectAmount>();
            foreach (var pair in _subjectBoxes)
            {
                if (!TryReadAmount(pair.Value, pair.Key, out var amount))
                    return;
                // Zero amounts are dropped, which matches how ApplyInitialData shows a missing
                // subject as a blank box.
                if (amount != 0)
                    subjects.Add(new ExpenseSubjectAmount { Subject = pair.Key, Amount = amount });
            }

            // Built only after every box has passed, so a refused amount leaves EntryData
            // untouched.
            EntryData = new ExpenseEntryData
            {
                UnitName = _unitNameText.Text.Trim(),
                UnpaidAmount = unpaid,
                Subjects = subjects
            };
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Blank reads as 0. Text that is not a number, or a negative amount, is refused with a
        /// message and the box gets the focus.
        /// </summary>
        private bool TryReadAmount(TextBox box, string caption, out decimal amount)
        {
            if (!BusinessValueParser.TryParseAmount(box.Text, out amount))
            {
                MessageBox.Show($"“{caption}”的金额“{box.Text.Trim()}”不是有效的数字。", "快速录入",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                FocusBox(box);
                return false;
            }
            if (amount < 0)
            {
                MessageBox.Show($"“{caption}”的金额不能为负数。", "快速录入",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                FocusBox(box);
                return false;
            }
            return true;
        }

        private static void FocusBox(TextBox box)
        {
            // A subject box sits in the grid inside the auto-scrolling subject panel, so that
            // panel is scrolled to bring the box into view before it takes the focus.
            if (box.Parent?.Parent is ScrollableControl scroller)
                scroller.ScrollControlIntoView(box);
            box.Focus();
            // Selecting the text lets the user type over the refused value at once.
            box.SelectAll();
        }

        private static string FormatBoxAmount(decimal amount)
        {
            // Zero shows as a blank box; other amounts keep every decimal they have (12.50 → "12.5").
            return amount == 0 ? "" : amount.ToString("0.##########", CultureInfo.InvariantCulture);
        }

        private static string FormatTotal(decimal amount)
        {
            // Example: 1234.5 → "1,234.50"; the invariant culture keeps the comma and point
            // whatever the user's locale.
            return amount.ToString("#,0.00", CultureInfo.InvariantCulture);
        }

        // Anchored left and right only, a box keeps its own height and sits centred in its row,
        // level with its label.
        private static TextBox NewTextBox(string name) => new()
        {
            Name = name,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("微软雅黑", 9.5F),
            Margin = new Padding(0, 0, 12, 0)
        };

    }

    /// <summary>
    /// 报账录入数据
    /// </summary>
    public class ExpenseEntryData
    {
        public string UnitName { get; set; } = "";
        public decimal UnpaidAmount { get; set; }
        /// <summary>
        /// After Confirm this holds only the non-zero subjects, in display order.
        /// </summary>
        public List<ExpenseSubjectAmount> Subjects { get; set; } = new();
    }

    /// <summary>
    /// 一个报账科目及其金额
    /// </summary>
    public class ExpenseSubjectAmount
    {
        public string Subject { get; set; } = "";
        public decimal Amount { get; set; }
    }
}
