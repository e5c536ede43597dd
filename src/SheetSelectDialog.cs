/*
 * Shows the given sheet names in a single-select list with the first preselected. A double-click
 * or OK copies the selected name into SelectedSheet, and Cancel closes without setting it.
 * VoucherCoverEntryData holds the text and dates entered for a voucher box cover.
 */
using System.Collections.Generic;

namespace PrintApp;

/// <summary>
/// 工作表选择对话框
/// </summary>
public class SheetSelectDialog : Form
{
    /// <summary>
    /// Stays null if the list is empty or the user cancels, since OK still closes with no
    /// selection.
    /// </summary>
    private string _selectedSheet;
    private ListBox _listBox;
    private Button _okButton;
    private Button _cancelButton;
    private Label _titleLabel;

    public string SelectedSheet => _selectedSheet;

    public SheetSelectDialog(List<string> sheetNames)
    {
        InitializeComponent(sheetNames);
    }

    private void InitializeComponent(List<string> sheetNames)
    {
        this.Text = "选择工作表";
        this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
        this.AutoScaleMode = AutoScaleMode.Dpi;
        this.Size = new System.Drawing.Size(450, 400);
        this.StartPosition = FormStartPosition.CenterParent;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Font = new System.Drawing.Font("微软雅黑", 10F);

        _titleLabel = new Label
        {
            Text = "请选择要使用的工作表：",
            Location = new System.Drawing.Point(12, 12),
            AutoSize = true
        };
        this.Controls.Add(_titleLabel);

        _listBox = new ListBox
        {
            Location = new System.Drawing.Point(16, 45),
            Size = new System.Drawing.Size(400, 250),
            SelectionMode = SelectionMode.One,
            Font = new System.Drawing.Font("微软雅黑", 11F)
        };

        foreach (var name in sheetNames)
        {
            _listBox.Items.Add(name);
        }

        if (_listBox.Items.Count > 0)
        {
            _listBox.SelectedIndex = 0;
        }

        _listBox.DoubleClick += (s, e) =>
        {
            if (_listBox.SelectedItem != null)
            {
                _selectedSheet = _listBox.SelectedItem.ToString();
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        };

        this.Controls.Add(_listBox);

        _okButton = new Button
        {
            Text = "确定",
            Location = new System.Drawing.Point(220, 310),
            Size = new System.Drawing.Size(90, 35),
            DialogResult = DialogResult.OK
        };
        _okButton.Click += (s, e) =>
        {
            if (_listBox.SelectedItem != null)
            {
                _selectedSheet = _listBox.SelectedItem.ToString();
            }
        };
        this.Controls.Add(_okButton);
        this.AcceptButton = _okButton;

        _cancelButton = new Button
        {
            Text = "取消",
            Location = new System.Drawing.Point(325, 310),
            Size = new System.Drawing.Size(90, 35),
            DialogResult = DialogResult.Cancel
        };
        this.Controls.Add(_cancelButton);
        this.CancelButton = _cancelButton;
    }
}

/// <summary>
/// 凭证盒封面录入数据
/// </summary>
public class VoucherCoverEntryData
{
    public string UnitName { get; set; } = "";
    public DateTime StartDate { get; set; } = DateTime.Today;
    public DateTime EndDate { get; set; } = DateTime.Today;
    public string BookIndex { get; set; } = "";       // 第 N 册
    public string BookCount { get; set; } = "";      // 共 N 册
    public string VoucherRange { get; set; } = "";   // 第 1 号至第 N 号
    public string VoucherCount { get; set; } = "";   // 本月共 N 张
    public string AttachmentCount { get; set; } = ""; // 附原始单据 N 张
    public string KeeperName { get; set; } = "";
    public string ReviewerName { get; set; } = "";
    public string BinderName { get; set; } = "";
}
