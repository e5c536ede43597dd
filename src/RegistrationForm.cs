/*
 * Drives licensing for this computer through LicenseService. The constructor reads the machine
 * code on a background task, restores the saved key and customer name, and starts a status
 * refresh. Claiming a trial, verifying online and importing an offline file all follow the same
 * path: on a valid status they set LicenseActivated, show a summary and close with OK; otherwise
 * they update the status label and show the service's description. SetBusy wraps each async
 * handler so a second request cannot start while one is pending.
 */
using PrintApp.Services;

namespace PrintApp;

/// <summary>
/// 授权窗口。
/// 支持单位授权电脑数、显示授权状态、复制机器码和领取首次试用。
/// </summary>
public class RegistrationForm : Form
{
    private System.ComponentModel.IContainer components = null!;

    public RegistrationForm()
    {
        InitializeComponent();
        // Forces the window handle to exist before the form is shown, because Invoke from the
        // background task throws if the handle has not been created yet.
        CreateHandle();

        // Reads the machine code off the UI thread and marshals the result back with Invoke; until
        // then the label keeps its placeholder text.
        _ = Task.Run(() =>
        {
            try
            {
                string code = LicenseService.GetMachineCode();
                Invoke(() => lblMachineCode.Text = code);
            }
            catch (Exception ex)
            {
                // On failure the label holds the error text, and the copy button will copy it,
                // because it only checks for the placeholder.
                Invoke(() => lblMachineCode.Text = "读取失败: " + ex.Message);
            }
        });

        // 恢复已保存的授权码
        string? savedKey = LicenseService.LoadSavedLicense();
        if (savedKey != null)
            txtLicenseKey.Text = savedKey;

        string? savedCustomer = LicenseService.LoadSavedCustomerName();
        if (!string.IsNullOrWhiteSpace(savedCustomer))
            txtCustomerName.Text = savedCustomer;

        // Fire-and-forget; RefreshLicenseStatusAsync catches its own exceptions and reports them
        // on the label.
        _ = RefreshLicenseStatusAsync();
    }

    /// <summary>授权是否成功</summary>
    public bool LicenseActivated { get; private set; } = false;

    // ──────────────────────────────────────────────
    // 事件处理
    // ──────────────────────────────────────────────

    private async void btnClaimTrial_Click(object? sender, EventArgs e)
    {
        // The trimmed name is required; blank input returns before SetBusy, so nothing is left
        // disabled.
        string customerName = txtCustomerName.Text.Trim();
        if (string.IsNullOrEmpty(customerName))
        {
            MessageBox.Show("请输入单位名称。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtCustomerName.Focus();
            return;
        }

        SetBusy(true);
        try
        {
            var status = await LicenseService.ClaimTrialLicenseAsync(customerName, null);
            if (status.Valid)
            {
                // A blank returned key leaves whatever the user typed in the box.
                if (!string.IsNullOrWhiteSpace(status.LicenseKey))
                    txtLicenseKey.Text = status.LicenseKey;

                LicenseActivated = true;
                MessageBox.Show(BuildSuccessMessage(status), "试用授权成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // DialogResult is set before Close so the modal caller sees OK together with
                // LicenseActivated.
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                UpdateLicenseStatusLabel(status);
                MessageBox.Show(LicenseService.DescribeStatus(status), "领取试用失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("领取试用失败：" + ex.Message, "领取试用失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void btnActivate_Click(object? sender, EventArgs e)
    {
        string key = txtLicenseKey.Text.Trim();
        if (string.IsNullOrEmpty(key))
        {
            MessageBox.Show("请输入授权码。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        SetBusy(true);
        try
        {
            var status = await LicenseService.VerifyLicenseAsync(key);
            if (status.Valid)
            {
                LicenseActivated = true;
                MessageBox.Show(BuildSuccessMessage(status), "授权成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                UpdateLicenseStatusLabel(status);
                MessageBox.Show(LicenseService.DescribeStatus(status), "授权失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("授权校验失败：" + ex.Message, "授权失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void btnCopyMachineCode_Click(object? sender, EventArgs e)
    {
        // Must match the placeholder text set in InitializeComponent exactly; changing one without
        // the other lets the placeholder be copied.
        if (lblMachineCode.Text == "正在读取...")
        {
            MessageBox.Show("机器码尚未读取完成，请稍候再试。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Clipboard.SetText(lblMachineCode.Text);
        MessageBox.Show("机器码已复制到剪贴板。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async void btnExportRequest_Click(object? sender, EventArgs e)
    {
        SetBusy(true);
        try
        {
            // Sends the current key text, which may be empty.
            var request = await LicenseService.ExportMachineRequestAsync(txtLicenseKey.Text.Trim());

            // The suggested file name takes the first 12 characters of DeviceId; a shorter id
            // throws and the error is shown by the catch below.
            using var dialog = new SaveFileDialog
            {
                Title = "导出机器码",
                FileName = $"票据打印机器码-{request.DeviceId[..12]}.json",
                Filter = "授权机器码 (*.json)|*.json|所有文件 (*.*)|*.*"
            };
            // Cancelling returns early; finally still clears the busy state.
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;

            // Indented output, and null properties are left out of the file.
            string json = System.Text.Json.JsonSerializer.Serialize(request, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });
            await File.WriteAllTextAsync(dialog.FileName, json);
            MessageBox.Show("机器码文件已导出。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("导出机器码失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void btnImportOffline_Click(object? sender, EventArgs e)
    {
        // Busy is set before the file dialog opens, so the inputs stay disabled while it is open.
        SetBusy(true);
        try
        {
            using var dialog = new OpenFileDialog
            {
                Title = "导入离线授权文件",
                Filter = "离线授权文件 (*.lic;*.json)|*.lic;*.json|所有文件 (*.*)|*.*",
                Multiselect = false
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;

            string licenseText = await File.ReadAllTextAsync(dialog.FileName);
            // The service decides validity from the raw file text; a read error surfaces in the
            // catch.
            var status = await LicenseService.ImportOfflineLicenseTextAsync(licenseText);
            if (status.Valid)
            {
                LicenseActivated = true;
                MessageBox.Show(BuildSuccessMessage(status), "授权成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                UpdateLicenseStatusLabel(status);
                MessageBox.Show(LicenseService.DescribeStatus(status), "授权失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("导入离线授权失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void btnCancel_Click(object? sender, EventArgs e)
    {
        // Closing explicitly reports no activation.
        LicenseActivated = false;
        DialogResult = DialogResult.Cancel;
        Close();
    }

    /// <summary>
    /// The close button stays enabled, so the dialog can be closed while a request is pending.
    /// </summary>
    private void SetBusy(bool busy)
    {
        btnActivate.Enabled = !busy;
        btnExportRequest.Enabled = !busy;
        btnImportOffline.Enabled = !busy;
        btnCopyMachineCode.Enabled = !busy;
        btnClaimTrial.Enabled = !busy;
        txtLicenseKey.Enabled = !busy;
        txtCustomerName.Enabled = !busy;
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
    }

    /// <summary>
    /// With a saved key the status is verified online; with none, the cached status is used
    /// instead.
    /// </summary>
    private async Task RefreshLicenseStatusAsync()
    {
        try
        {
            string? savedLicense = LicenseService.LoadSavedLicense();
            var status = string.IsNullOrWhiteSpace(savedLicense)
                ? await LicenseService.GetCachedLicenseStatusAsync()
                : await LicenseService.VerifyLicenseAsync(savedLicense);

            // The form may be closed before the awaits finish, and BeginInvoke on a disposed form
            // would throw.
            if (IsDisposed)
                return;
            BeginInvoke(() => UpdateLicenseStatusLabel(status));
        }
        catch (Exception ex)
        {
            if (IsDisposed)
                return;
            BeginInvoke(() =>
            {
                // Uses the same red as an invalid status.
                lblLicenseStatus.ForeColor = Color.FromArgb(185, 28, 28);
                lblLicenseStatus.Text = "读取失败：" + ex.Message;
            });
        }
    }

    private void UpdateLicenseStatusLabel(LicenseService.LicenseStatus status)
    {
        // A null status fails this test and is shown as invalid.
        if (status?.Valid == true)
        {
            lblLicenseStatus.ForeColor = Color.FromArgb(22, 101, 52);
            lblLicenseStatus.Text = BuildStatusText(status);
        }
        else
        {
            lblLicenseStatus.ForeColor = Color.FromArgb(185, 28, 28);
            lblLicenseStatus.Text = LicenseService.DescribeStatus(status);
        }
    }

    /// <summary>
    /// Joins only the parts that are present; for example, CustomerName "X", no expiry, Seats 5 and
    /// UsedSeats null give "有效 | X | 电脑 0/5".
    /// </summary>
    private static string BuildStatusText(LicenseService.LicenseStatus status)
    {
        var parts = new List<string> { "有效" };
        if (!string.IsNullOrWhiteSpace(status.CustomerName))
            parts.Add(status.CustomerName!);
        if (!string.IsNullOrWhiteSpace(status.ExpiresAt))
            parts.Add($"到期 {status.ExpiresAt}");
        if (status.Seats.HasValue)
            parts.Add($"电脑 {status.UsedSeats ?? 0}/{status.Seats}");
        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Each line appears only when its value is present, and each ends with a newline.
    /// </summary>
    private static string BuildSuccessMessage(LicenseService.LicenseStatus status)
    {
        string customer = string.IsNullOrWhiteSpace(status.CustomerName) ? "" : $"授权单位：{status.CustomerName}\n";
        string expires = string.IsNullOrWhiteSpace(status.ExpiresAt) ? "" : $"到期日期：{status.ExpiresAt}\n";
        string seats = status.Seats.HasValue ? $"电脑数量：{status.UsedSeats ?? 0}/{status.Seats}\n" : "";
        return $"授权成功。\n{customer}{expires}{seats}";
    }

    // ──────────────────────────────────────────────
    // Designer 生成代码（WinForms Designer 格式）
    // ──────────────────────────────────────────────

    private Label lblTitle = null!;
    /// <summary>
    /// Assigned in InitializeComponent; null! only silences nullable warnings until then.
    /// </summary>
    private Label lblMachineCodeHint = null!;
    private Label lblMachineCode = null!;
    private Button btnCopyMachineCode = null!;
    private Label lblCustomerNameHint = null!;
    private TextBox txtCustomerName = null!;
    private Label lblKeyHint = null!;
    private TextBox txtLicenseKey = null!;
    private Label lblStatusHint = null!;
    private Label lblLicenseStatus = null!;
    private Button btnClaimTrial = null!;
    private Button btnActivate = null!;
    private Button btnExportRequest = null!;
    private Button btnImportOffline = null!;
    private Button btnCancel = null!;
    private Label lblCopyright = null!;

    /// <summary>
    /// Releases the designer container only when disposing explicitly, then lets the base Form
    /// dispose the controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        lblTitle = new Label();
        lblMachineCodeHint = new Label();
        lblMachineCode = new Label();
        btnCopyMachineCode = new Button();
        lblCustomerNameHint = new Label();
        txtCustomerName = new TextBox();
        lblKeyHint = new Label();
        txtLicenseKey = new TextBox();
        lblStatusHint = new Label();
        lblLicenseStatus = new Label();
        btnClaimTrial = new Button();
        btnActivate = new Button();
        btnExportRequest = new Button();
        btnImportOffline = new Button();
        btnCancel = new Button();
        lblCopyright = new Label();
        SuspendLayout();

        // Form
        Text = "软件授权";
        ClientSize = new Size(820, 370);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Microsoft YaHei", 9F);

        // lblTitle
        lblTitle.Text = "首次使用请填写单位名称领取一年试用；已有授权码可直接在线校验；不能联网时可导出机器码并导入离线授权文件。";
        lblTitle.Location = new Point(22, 16);
        lblTitle.Size = new Size(776, 54);
        lblTitle.AutoSize = false;
        lblTitle.TextAlign = ContentAlignment.MiddleLeft;

        // lblCustomerNameHint
        lblCustomerNameHint.Text = "单位名称：";
        lblCustomerNameHint.Location = new Point(22, 82);
        lblCustomerNameHint.Size = new Size(92, 28);
        lblCustomerNameHint.TextAlign = ContentAlignment.MiddleLeft;

        // txtCustomerName
        txtCustomerName.Location = new Point(120, 80);
        txtCustomerName.Size = new Size(576, 30);
        txtCustomerName.Font = new Font("Microsoft YaHei", 10F);
        txtCustomerName.MaxLength = 160;

        // lblMachineCodeHint
        lblMachineCodeHint.Text = "当前电脑：";
        lblMachineCodeHint.Location = new Point(22, 128);
        lblMachineCodeHint.Size = new Size(92, 28);
        lblMachineCodeHint.TextAlign = ContentAlignment.MiddleLeft;

        // lblMachineCode
        lblMachineCode.Location = new Point(120, 126);
        lblMachineCode.Size = new Size(576, 30);
        lblMachineCode.Font = new Font("Consolas", 8.8F, FontStyle.Bold);
        lblMachineCode.ForeColor = Color.DarkBlue;
        lblMachineCode.TextAlign = ContentAlignment.MiddleLeft;
        lblMachineCode.Text = "正在读取...";

        // btnCopyMachineCode
        btnCopyMachineCode.Text = "复制";
        btnCopyMachineCode.Location = new Point(714, 125);
        btnCopyMachineCode.Size = new Size(84, 28);
        btnCopyMachineCode.Click += btnCopyMachineCode_Click;

        // lblKeyHint
        lblKeyHint.Text = "授权码：";
        lblKeyHint.Location = new Point(22, 178);
        lblKeyHint.Size = new Size(92, 28);
        lblKeyHint.TextAlign = ContentAlignment.MiddleLeft;

        // txtLicenseKey
        txtLicenseKey.Location = new Point(120, 176);
        txtLicenseKey.Size = new Size(576, 30);
        txtLicenseKey.Font = new Font("Consolas", 11F);
        txtLicenseKey.MaxLength = 64;

        // lblStatusHint
        lblStatusHint.Text = "授权状态：";
        lblStatusHint.Location = new Point(22, 222);
        lblStatusHint.Size = new Size(92, 28);
        lblStatusHint.TextAlign = ContentAlignment.MiddleLeft;

        // lblLicenseStatus
        lblLicenseStatus.Location = new Point(120, 222);
        lblLicenseStatus.Size = new Size(678, 28);
        lblLicenseStatus.Font = new Font("Microsoft YaHei", 9F);
        lblLicenseStatus.ForeColor = Color.FromArgb(51, 65, 85);
        lblLicenseStatus.TextAlign = ContentAlignment.MiddleLeft;
        lblLicenseStatus.Text = "正在读取...";

        // btnClaimTrial
        btnClaimTrial.Text = "领取试用";
        btnClaimTrial.Location = new Point(120, 278);
        btnClaimTrial.Size = new Size(124, 38);
        btnClaimTrial.Font = new Font("Microsoft YaHei", 9.5F);
        btnClaimTrial.BackColor = Color.FromArgb(22, 138, 74);
        btnClaimTrial.ForeColor = Color.White;
        btnClaimTrial.FlatStyle = FlatStyle.Flat;
        btnClaimTrial.Click += btnClaimTrial_Click;

        // btnActivate
        btnActivate.Text = "在线校验";
        btnActivate.Location = new Point(258, 278);
        btnActivate.Size = new Size(124, 38);
        btnActivate.Font = new Font("Microsoft YaHei", 9.5F);
        btnActivate.BackColor = Color.FromArgb(0, 120, 215);
        btnActivate.ForeColor = Color.White;
        btnActivate.FlatStyle = FlatStyle.Flat;
        btnActivate.Click += btnActivate_Click;

        // btnExportRequest
        btnExportRequest.Text = "导出机器码";
        btnExportRequest.Location = new Point(396, 278);
        btnExportRequest.Size = new Size(134, 38);
        btnExportRequest.Font = new Font("Microsoft YaHei", 9.5F);
        btnExportRequest.Click += btnExportRequest_Click;

        // btnImportOffline
        btnImportOffline.Text = "导入离线授权";
        btnImportOffline.Location = new Point(544, 278);
        btnImportOffline.Size = new Size(154, 38);
        btnImportOffline.Font = new Font("Microsoft YaHei", 9.5F);
        btnImportOffline.Click += btnImportOffline_Click;

        // btnCancel
        btnCancel.Text = "关闭";
        btnCancel.Location = new Point(714, 278);
        btnCancel.Size = new Size(88, 38);
        btnCancel.Font = new Font("Microsoft YaHei", 9.5F);
        btnCancel.Click += btnCancel_Click;

        // lblCopyright
        lblCopyright.Text = "© 2026 示例工作室 版权所有";
        lblCopyright.Location = new Point(22, 336);
        lblCopyright.Size = new Size(776, 24);
        lblCopyright.ForeColor = Color.FromArgb(100, 116, 139);
        lblCopyright.TextAlign = ContentAlignment.MiddleCenter;

        Controls.AddRange(new Control[]
        {
            lblTitle,
            lblCustomerNameHint, txtCustomerName,
            lblMachineCodeHint, lblMachineCode, btnCopyMachineCode,
            lblKeyHint, txtLicenseKey,
            lblStatusHint, lblLicenseStatus,
            btnClaimTrial, btnActivate, btnExportRequest, btnImportOffline, btnCancel,
            lblCopyright
        });

        ResumeLayout(false);
        PerformLayout();
    }
}
