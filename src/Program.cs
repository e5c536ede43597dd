/*
 * Starts the desktop app: installs error dialogs and appends each startup step to startup.log
 * beside the executable. It then either runs a template conversion and exits, or opens the main
 * window only after license activation. A license check that throws counts as not activated.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using PrintApp.Models;
using PrintApp.Services;

namespace PrintApp;

static class Program
{
    [STAThread]
    static void Main()
    {
        // CatchException sends UI-thread exceptions to the ThreadException handler below rather
        // than ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
            MessageBox.Show(e.Exception.ToString(), "程序错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            MessageBox.Show(e.ExceptionObject?.ToString(), "程序错误", MessageBoxButtons.OK, MessageBoxIcon.Error);

        var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup.log");
        void log(string msg)
        {
            // Write failures are swallowed so that logging cannot stop startup.
            try { File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] {msg}\n"); }
            catch { }
        }

        log("程序启动");
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            log("编码注册完成");

            // The flag matches case-insensitively; no window opens and the conversion's returned
            // text is logged.
            if (Environment.GetCommandLineArgs().Any(arg =>
                    string.Equals(arg, "--convert-templates", StringComparison.OrdinalIgnoreCase)))
            {
                var root = TemplateMigration.WorkspaceRoot();
                log("开始转换模板: " + root);
                log(TemplateMigration.ConvertDefaultTemplates(root));
                return;
            }

            ApplicationConfiguration.Initialize();
            log("ApplicationConfiguration 完成");

            var activated = false;
            try
            {
                activated = LicenseService.IsActivated();
                log($"授权状态: {activated}");
            }
            catch (Exception ex) { log($"IsActivated 异常: {ex}"); }

            if (!activated)
            {
                log("未授权，打开授权窗口");
                using var registrationForm = new RegistrationForm();
                var result = registrationForm.ShowDialog();
                log($"授权窗口关闭: {result}, activated={registrationForm.LicenseActivated}");
                // Both OK and the form's flag are required, so OK without activation still exits.
                if (result != DialogResult.OK || !registrationForm.LicenseActivated)
                {
                    log("授权未完成，退出程序");
                    return;
                }
            }

            log("启动主窗口");
            Application.Run(new Form1());
            log("主窗口关闭");
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, but the dialog shows only its message.
            log($"Main 异常: {ex}");
            MessageBox.Show("启动失败：\n" + ex.Message + "\n\n详情已写入 startup.log", "程序错误",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
