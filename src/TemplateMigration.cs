using System.Text;
using PrintApp.Services;

namespace PrintApp;

/// <summary>
/// `--convert-templates`: turns the default .dtz templates under Templates/ into .template.json
/// files beside them, read through DtzFileReader and written through TemplateFileStore.
/// </summary>
static class TemplateMigration
{
    private static readonly string[] DefaultTemplateNames = { "支票", "进账单", "业务委托书" };

    /// <summary>
    /// The folder holding Templates/, tried in the order Form1 searches for workspace files: the
    /// first candidate whose Templates folder holds a default .dtz, else the first with a
    /// Templates folder, else the program's base directory.
    /// </summary>
    public static string WorkspaceRoot()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var candidates = new[]
        {
            baseDir,
            Path.Combine(baseDir, "Publish"),
            Path.Combine(baseDir, "..", "..", ".."),
            Path.Combine(baseDir, "..", "..", "..", ".."),
            Path.Combine(baseDir, "..", "..", "..", "..", "Publish"),
            @"E:\打印",
            @"E:\打印\Publish",
        };

        string? firstWithTemplates = null;
        foreach (var candidate in candidates)
        {
            string full;
            try
            {
                full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
            }
            catch
            {
                continue;
            }

            var templatesDir = Path.Combine(full, "Templates");
            if (!Directory.Exists(templatesDir))
                continue;

            if (DefaultTemplateNames.Any(name => File.Exists(Path.Combine(templatesDir, name + ".dtz"))))
                return full;

            firstWithTemplates ??= full;
        }

        return firstWithTemplates ?? Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir));
    }

    public static string ConvertDefaultTemplates(string root)
    {
        var templatesDir = Path.Combine(root, "Templates");
        var log = new StringBuilder();
        log.Append("模板转换: ").Append(templatesDir);

        if (!Directory.Exists(templatesDir))
        {
            log.AppendLine().Append("  未找到模板目录，未转换任何模板");
            return log.ToString();
        }

        int converted = 0;
        foreach (var name in DefaultTemplateNames)
        {
            var dtzPath = Path.Combine(templatesDir, name + ".dtz");
            var jsonPath = Path.Combine(templatesDir, name + ".template.json");
            log.AppendLine();

            if (!File.Exists(dtzPath))
            {
                log.Append("  未找到 ").Append(name).Append(".dtz");
                continue;
            }

            // Without the analyzer ReadDtzFile would show an error box and return an empty
            // template, which must not replace a working .template.json.
            if (string.IsNullOrEmpty(DtzFileReader.AnalyzerPath))
            {
                log.Append("  未转换 ").Append(name).Append(".dtz: 找不到 DtzFieldAnalyzer.exe");
                continue;
            }

            try
            {
                var template = DtzFileReader.ReadDtzFile(dtzPath);
                if (template.Items.Count == 0)
                {
                    log.Append("  未转换 ").Append(name).Append(".dtz: 没有读出任何项目");
                    continue;
                }

                TemplateFileStore.Save(template, jsonPath);
                converted++;
                log.Append("  已转换 ").Append(name).Append(".dtz → ").Append(Path.GetFileName(jsonPath))
                    .Append($" ({template.Items.Count} 项")
                    .Append(template.BackgroundImage != null ? "，含背景图)" : ")");
            }
            catch (Exception ex)
            {
                log.Append("  转换 ").Append(name).Append(".dtz 失败: ").Append(ex.Message);
            }
        }

        log.AppendLine().Append($"  共转换 {converted} 个模板");
        return log.ToString();
    }
}
