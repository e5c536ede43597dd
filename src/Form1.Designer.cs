using Microsoft.Win32;
using PrintApp.Models;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Windows.Forms;

namespace PrintApp
{
    public partial class Form1 : Form
    {
        private static readonly string[] DefaultExpenseSubjects = new[]
        {
            "办公费", "印刷费", "水费", "电费", "邮电费", "物业管理费", "差旅费", "维修（护）费",
            "租赁费", "培训费", "劳务费", "工会经费", "其他商品和服务支出", "办公设备购置",
            "班主任费", "绩效工资", "退休教师公用经费", "退休一次性补贴"
        };

        private static readonly string[] OptionalExpenseSubjects = new[]
        {
            "手续费", "取暖费", "因公出国（境）费用", "会议费", "公务接待费", "被装购置费",
            "专用燃料费", "委托业务费", "福利费", "公务用车运行维护费", "其他交通费用",
            "税金及附加费用", "专用材料费"
        };

        private sealed class TemplateCacheEntry
        {
            public DateTime LastWriteUtc { get; set; }

            public long Length { get; set; }

            public GraphicsList Template { get; set; }
        }
        private void ApplyOffsetXY(float mmX, float mmY)
        {
            if (_template == null || _template.Items == null)
                return;

            if (mmX == 0 && mmY == 0)
            {
                MessageBox.Show("偏移量为零，无需调整", "提示");
                return;
            }

            if (string.IsNullOrEmpty(_templatePath))
            {
                MessageBox.Show("未加载模板文件", "提示");
                return;
            }

            try
            {
                // 单位是 mm -> 转 px（模板自身单位）
                float dx = mmX / 25.4f * TemplateDpiX;
                float dy = mmY / 25.4f * TemplateDpiY;

                foreach (var item in _template.Items)
                {
                    item.Left += dx;
                    item.Top += dy;
                }

                SaveCurrentTemplateFile();

                _previewPanel.Invalidate();

                _statusLabel.Text = $"已偏移 X={mmX:+0.#;-0.#;0}mm Y={mmY:+0.#;-0.#;0}mm 并保存到模板";
            }
            catch (Exception ex)
            {
                MessageBox.Show("偏移保存失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnSaveTemplate(object? sender, EventArgs e)
        {
            if (_template == null || string.IsNullOrEmpty(_templatePath)) return;
            try
            {
                SaveCurrentTemplateFile();

                UpdateTemplateInfo();
                UpdateStatus();
                _previewPanel.Invalidate();
                MessageBox.Show("模板字段已保存", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(800, 450);
            Text = "阿明的打印软件";
        }
    }
}
