/*
 * Loads a DTZ print template by running an external analyzer executable as a child process and
 * parsing the JSON it prints between two marker lines into a GraphicsList. It then attaches the
 * largest PNG or JPEG image found in the file's raw bytes as the background, and aligns date
 * fields that sit on the same row. Writes go back through the same analyzer: items are saved to a
 * temporary JSON file and applied with a command-line switch, and the data file path and sheet
 * index are changed by other switches. UpdateFieldsFromExcel maps DTZ field IDs (column letters or
 * 1-based numbers) onto Excel header names, and ResolveDtzFieldValue maps names back to IDs when
 * saving. The static constructor registers code-page encodings and resolves AnalyzerPath once, and
 * every analyzer call depends on both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using PrintApp.Models;

namespace PrintApp.Services
{
    public static partial class DtzFileReader
    {
        // Excel 格式 ID → 新版格式名映射（用于将旧格式 ID 统一为中文名称）
        private static readonly Dictionary<string, string> FormatEnumMap = new()
        {
            ["0"] = "无",
            ["1"] = "大写金额",
            ["3"] = "会计专用",
            ["4"] = "货币数字",
            ["8"] = "当前年",
            ["9"] = "当前月",
            ["10"] = "当前日",
            ["17"] = "大写数字",
            ["23"] = "支票日期",
            ["24"] = "支票大写金额",
        };

        /// <summary>
        /// Holds the full path of the first candidate that exists, or an empty string when none is
        /// found; in that case RunAnalyzerProcess throws on every call.
        /// </summary>
        internal static readonly string AnalyzerPath;
        static DtzFileReader()
        {
            // Registering the code-pages provider is what makes Encoding.GetEncoding(936)
            // available on .NET Core and later, and the analyzer output is decoded with it. The
            // static constructor runs before any analyzer call, so the order is guaranteed.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Candidates are checked in order: beside the running application, then a relative
            // build-output path, then a fixed absolute path. The first one that exists wins.
            var candidates = new[]
            {
                Path.Combine(baseDir, "DtzFieldAnalyzer.exe"),
                Path.Combine(baseDir, "..", "..", "..", "..", "DtzFieldAnalyzer", "bin", "Debug", "net48", "DtzFieldAnalyzer.exe"),
                @"e:\打印\DtzFieldAnalyzer\bin\Debug\net48\DtzFieldAnalyzer.exe"
            };
            AnalyzerPath = "";
            foreach (var p in candidates)
            {
                if (File.Exists(p)) { AnalyzerPath = Path.GetFullPath(p); break; }
            }
        }

        /// <summary>
        /// Only a missing file throws. Any failure while running the analyzer or parsing its output
        /// is shown in a message box and replaced by an empty 210 x 297 template, so callers always
        /// receive a GraphicsList.
        /// </summary>
        public static GraphicsList ReadDtzFile(string filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("找不到文件", filePath);

            GraphicsList template;
            try
            {
                string json = RunAnalyzer(filePath);
                template = ParseJsonString(json);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"解析错误: {ex.Message}", "DTZ 解析");
                template = new GraphicsList { PWidth = 210, PHeight = 297 };
            }

            // The background comes from the raw file bytes, independent of the analyzer, so even
            // the fallback template gets one. Date normalization also runs in both cases.
            template.BackgroundImage = ExtractBackgroundImage(filePath);

            // 归一化日期字段：同一行的日期字段统一字号 + 统一高度 + 统一顶部
            NormalizeDateFields(template);

            return template;
        }

        /// <summary>
        /// 归一化日期字段：同一行的日期字段统一字号、统一高度、统一顶部（C# 版 normalize_date_fields）
        /// </summary>
        private static void NormalizeDateFields(GraphicsList template)
        {
            // Selects items whose Format is the name FormatEnumMap assigns to ID 17, or the raw ID
            // 17 itself.
            var dateItems = template.Items
                .Where(i => i.Format == "大写数字" || i.Format == "17")
                .ToList();
            if (dateItems.Count == 0) return;

            // 按行分组（Top 差值 ≤ 4pt）
            var rows = new List<List<GraphicItem>>();
            foreach (var item in dateItems)
            {
                // Grouping is greedy: an item joins the first row whose first member's Top is
                // within 4 of its own, so results depend on list order. For example, Tops 100, 103
                // and 106 give rows {100, 103} and {106}, because 106 is only compared with 100.
                var matched = rows.FirstOrDefault(gr => Math.Abs(gr[0].Top - item.Top) <= 4f);
                if (matched != null)
                    matched.Add(item);
                else
                    rows.Add(new List<GraphicItem> { item });
            }

            foreach (var rowItems in rows)
            {
                // Rows with a single date item are left unchanged.
                if (rowItems.Count < 2) continue;
                // Font size and height only ever grow to the row maximum. An item with a null Font
                // counts as size 0 and keeps its null Font.
                float targetFontSize = rowItems.Max(i => i.Font?.Size ?? 0);
                float targetHeight = rowItems.Max(i => i.Height);
                // The target top is the row average. For example, Tops 100 and 103 give 101.5.
                float targetTop = rowItems.Average(i => i.Top);

                foreach (var item in rowItems)
                {
                    if (item.Font != null && item.Font.Size < targetFontSize)
                    {
                        // 直接替换整个 Font（设计器可能会缓存旧 Font）
                        item.Font = new Font(item.Font.Name, targetFontSize, item.Font.Style, item.Font.Unit);
                    }
                    if (item.Height < targetHeight)
                        item.Height = targetHeight;
                    // Only items within 2 of the average snap to it. Because rows are grouped with
                    // a tolerance of 4, some members may keep their own Top: Tops 100, 100 and 104
                    // average 101.33, so the 104 item stays where it is.
                    if (Math.Abs(item.Top - targetTop) <= 2)
                        item.Top = targetTop;
                }
            }
        }

        /// <summary>
        /// 运行 DtzFieldAnalyzer.exe 子进程并返回 (ExitCode, StdOut, StdErr)
        /// </summary>
        private static (int ExitCode, string StdOut, string StdErr) RunAnalyzerProcess(
            string arguments, int timeoutMs)
        {
            // Throws when no analyzer path was resolved, when the process cannot be started, or
            // when it does not exit within timeoutMs. A timed-out process is killed before the
            // exception is thrown.
            if (string.IsNullOrEmpty(AnalyzerPath))
                throw new Exception("找不到 DtzFieldAnalyzer.exe");

            var psi = new ProcessStartInfo
            {
                FileName = AnalyzerPath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                // 统一使用 GBK/936 解码 stdout 和 stderr，确保中文正确传输
                StandardOutputEncoding = System.Text.Encoding.GetEncoding(936),
                StandardErrorEncoding = System.Text.Encoding.GetEncoding(936)
            };

            // The using declaration disposes the process object on every exit path, including the
            // timeout throw.
            using var process = Process.Start(psi);
            if (process == null) throw new Exception("无法启动 DtzFieldAnalyzer");

            // 并发读取 stdout 和 stderr（均为异步：避免管道缓冲区满时死锁，进程挂起时超时等待也能生效）
            var stderrTask = process.StandardError.ReadToEndAsync();
            var stdoutTask = process.StandardOutput.ReadToEndAsync();

            // Errors from Kill are swallowed, for example when the process exits between the
            // timeout and the kill, so the timeout exception is what the caller sees.
            if (!process.WaitForExit(timeoutMs))
            {
                try { process.Kill(); } catch { }
                throw new Exception("DtzFieldAnalyzer 超时未响应");
            }

            // The process has already exited here, so these calls only wait for the redirected
            // pipes to be drained.
            string stdout = stdoutTask.GetAwaiter().GetResult();
            string stderr = stderrTask.GetAwaiter().GetResult();
            return (process.ExitCode, stdout, stderr);
        }

        private static string RunAnalyzer(string dtzPath)
        {
            // Only the quoted DTZ path is passed, with a 10-second timeout. A nonzero exit code
            // throws with the stderr text.
            var (exitCode, stdout, stderr) = RunAnalyzerProcess($"\"{dtzPath}\"", 10000);

            if (exitCode != 0)
                throw new Exception($"DtzFieldAnalyzer 失败: {stderr}");

            const string jsonStartMarker = "---JSON_START---";
            const string jsonEndMarker = "---JSON_END---";

            int start = stdout.IndexOf(jsonStartMarker);
            int end = stdout.IndexOf(jsonEndMarker);
            // The payload is the trimmed text between the first start marker and the first end
            // marker; anything printed around them is ignored. If either marker is missing, or the
            // end marker comes first, the method throws.
            if (start >= 0 && end > start)
                return stdout.Substring(start + jsonStartMarker.Length, end - start - jsonStartMarker.Length).Trim();

            throw new Exception("DtzFieldAnalyzer 输出中未找到 JSON 数据");
        }

        /// <summary>
        /// Every key is optional: a missing key keeps the default of GraphicsList or GraphicItem. A
        /// key that is present but of the wrong JSON kind throws from GetDouble, GetInt32 or
        /// GetBoolean, and ReadDtzFile then falls back to the empty template.
        /// </summary>
        private static GraphicsList ParseJsonString(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var template = new GraphicsList();

            // PageSettings
            if (root.TryGetProperty("PageSettings", out var ps))
            {
                if (ps.TryGetProperty("PWidth", out var v)) template.PWidth = (float)v.GetDouble();
                if (ps.TryGetProperty("PHeight", out v)) template.PHeight = (float)v.GetDouble();
                if (ps.TryGetProperty("PaperWidthMm", out v)) template.PaperWidthMm = (float)v.GetDouble();
                if (ps.TryGetProperty("PaperHeightMm", out v)) template.PaperHeightMm = (float)v.GetDouble();
                if (ps.TryGetProperty("SourcedpiX", out v)) template.SourcedpiX = (float)v.GetDouble();
                if (ps.TryGetProperty("SourcedpiY", out v)) template.SourcedpiY = (float)v.GetDouble();
                if (ps.TryGetProperty("Datafilename", out v)) template.Datafilename = v.GetString() ?? "";
                if (ps.TryGetProperty("Datafileindex", out v)) template.Datafileindex = v.GetInt32();
                if (ps.TryGetProperty("Fangxiang", out v)) template.Fangxiang = v.GetInt32();
                if (ps.TryGetProperty("Count", out v)) template.Count = v.GetInt32();
                if (ps.TryGetProperty("PrinterName", out v)) template.Printername = v.GetString() ?? "";
            }

            // Items
            if (root.TryGetProperty("Items", out var items))
            {
                foreach (var itemEl in items.EnumerateArray())
                {
                    var item = new GraphicItem();

                    if (itemEl.TryGetProperty("Index", out var v)) item.SourceIndex = v.GetInt32();
                    if (itemEl.TryGetProperty("Left", out v)) item.Left = (float)v.GetDouble();
                    if (itemEl.TryGetProperty("Top", out v)) item.Top = (float)v.GetDouble();
                    if (itemEl.TryGetProperty("Width", out v)) item.Width = (float)v.GetDouble();
                    if (itemEl.TryGetProperty("Height", out v)) item.Height = (float)v.GetDouble();
                    // Field accepts strings or numbers; non-string values are converted with
                    // ToString. A value of "0" becomes empty, so 0 means no field is bound.
                    if (itemEl.TryGetProperty("Field", out v))
                        item.Field = (v.ValueKind != JsonValueKind.String ? v.ToString() : v.GetString() ?? "") is var f && f != "0" ? f : "";
                    // Text, Prefix, Suffix, Formatstring and Descrip use the same string-or-number
                    // conversion as Field, but keep "0" as it is.
                    if (itemEl.TryGetProperty("Text", out v)) item.Text = (v.ValueKind != JsonValueKind.String ? v.ToString() : v.GetString() ?? "");
                    if (itemEl.TryGetProperty("Prefix", out v)) item.Prefix = (v.ValueKind != JsonValueKind.String ? v.ToString() : v.GetString() ?? "");
                    if (itemEl.TryGetProperty("Suffix", out v)) item.Suffix = (v.ValueKind != JsonValueKind.String ? v.ToString() : v.GetString() ?? "");
                    if (itemEl.TryGetProperty("Formatstring", out v)) item.Formatstring = (v.ValueKind != JsonValueKind.String ? v.ToString() : v.GetString() ?? "");
                    if (itemEl.TryGetProperty("CharPitch", out v)) item.CharPitch = (float)v.GetDouble();
                    if (itemEl.TryGetProperty("Angle", out v)) item.Angle = v.GetInt32();
                    if (itemEl.TryGetProperty("Alignment", out v)) item.Alignment = v.GetInt32();
                    if (itemEl.TryGetProperty("VerticalAlignment", out v)) item.VerticalAlignment = v.GetInt32();
                    if (itemEl.TryGetProperty("Multiline", out v)) item.Multiline = v.GetBoolean();
                    if (itemEl.TryGetProperty("VerticalText", out v)) item.VerticalText = v.GetBoolean();
                    if (itemEl.TryGetProperty("Distribute", out v)) item.Distribute = v.GetBoolean();
                    // The integer is cast directly to GraphicType.
                    if (itemEl.TryGetProperty("Type", out v)) item.Type = (GraphicType)v.GetInt32();
                    if (itemEl.TryGetProperty("Format", out v))
                    {
                        string rawFormat = v.ValueKind != JsonValueKind.String ? v.ToString() : v.GetString() ?? "";
                        // Known IDs become names through FormatEnumMap; unknown IDs and values
                        // that are already names pass through unchanged. For example, "17" becomes
                        // its mapped name, while "5" stays "5".
                        item.Format = FormatEnumMap.TryGetValue(rawFormat, out var mapped) ? mapped : rawFormat;
                    }
                    if (itemEl.TryGetProperty("IsDetail", out v)) item.IsDetail = v.GetBoolean();
                    if (itemEl.TryGetProperty("Islock", out v)) item.Islock = v.GetBoolean();
                    if (itemEl.TryGetProperty("Descrip", out v)) item.Descrip = (v.ValueKind != JsonValueKind.String ? v.ToString() : v.GetString() ?? "");

                    // Font
                    string fontName = "宋体";
                    // A Font is always created, falling back to 宋体, size 10, regular for any
                    // missing key, so every parsed item has a non-null Font.
                    float fontSize = 10;
                    FontStyle fontStyle = FontStyle.Regular;
                    if (itemEl.TryGetProperty("FontName", out var fn)) fontName = fn.GetString() ?? "宋体";
                    if (itemEl.TryGetProperty("FontSize", out var fs)) fontSize = (float)fs.GetDouble();
                    // The integer is cast to the System.Drawing.FontStyle flags, so 1 means bold,
                    // 2 italic and 3 bold italic.
                    if (itemEl.TryGetProperty("FontStyle", out var fst)) fontStyle = (FontStyle)fst.GetInt32();

                    item.Font = new Font(fontName, fontSize, fontStyle);

                    // Color
                    if (itemEl.TryGetProperty("ColorArgb", out var cv))
                        item.Color = Color.FromArgb(cv.GetInt32());
                    else
                        item.Color = Color.Black;

                    // A negative SourceIndex is replaced by the item's zero-based position in
                    // Items.
                    if (item.SourceIndex < 0) item.SourceIndex = template.Items.Count;

                    template.Items.Add(item);
                }
            }

            // A DPI of zero or below falls back to 96, and a paper size of zero or below falls
            // back to 210 x 297 millimetres.
            if (template.SourcedpiX <= 0) template.SourcedpiX = 96;
            if (template.SourcedpiY <= 0) template.SourcedpiY = 96;
            if (template.PaperWidthMm <= 0) template.PaperWidthMm = 210;
            if (template.PaperHeightMm <= 0) template.PaperHeightMm = 297;
            // Count is always overwritten with the number of parsed items, whatever PageSettings
            // contained.
            template.Count = template.Items.Count;

            return template;
        }

        /// <summary>
        /// Scans the raw bytes for embedded PNG and JPEG data by their signatures, decodes each
        /// candidate and keeps the one with the most pixels. Candidates that fail to decode are
        /// skipped silently. Returns null when nothing decodes or the file cannot be read.
        /// </summary>
        private static Image? ExtractBackgroundImage(string filePath)
        {
            try
            {
                byte[] data = File.ReadAllBytes(filePath);
                var candidates = new System.Collections.Generic.List<Tuple<int, int, string>>();

                // PNG 签名: 89 50 4E 47，IEND 终止标记: 49 45 4E 44
                for (int i = 0; i < data.Length - 8; i++)
                {
                    if (data[i] == 0x89 && data[i + 1] == 0x50 && data[i + 2] == 0x4E && data[i + 3] == 0x47)
                    {
                        // For each PNG signature, the first IEND after the 8-byte signature closes
                        // the candidate. Eight bytes past IEND's start are kept to cover the chunk
                        // type and its 4-byte CRC, clamped to the file length. A signature with no
                        // IEND after it adds no candidate.
                        for (int j = i + 8; j <= data.Length - 8; j++)
                        {
                            if (data[j] == 0x49 && data[j + 1] == 0x45 && data[j + 2] == 0x4E && data[j + 3] == 0x44)
                            {
                                int end = Math.Min(j + 8, data.Length);
                                candidates.Add(Tuple.Create(i, end - i, "PNG"));
                                break;
                            }
                        }
                    }
                }

                // JPEG 起始标记: FF D8 FF，终止标记: FF D9
                for (int i = 0; i < data.Length - 3; i++)
                {
                    if (data[i] == 0xFF && data[i + 1] == 0xD8 && data[i + 2] == 0xFF)
                    {
                        // The search for the JPEG end marker starts 10 bytes after the start
                        // marker. The first end marker found closes the candidate, and the length
                        // includes its two bytes.
                        for (int j = i + 10; j < data.Length - 1; j++)
                        {
                            if (data[j] == 0xFF && data[j + 1] == 0xD9)
                            {
                                candidates.Add(Tuple.Create(i, j + 2 - i, "JPG"));
                                break;
                            }
                        }
                    }
                }

                // 从候选区域中找最大的有效图像（像素数最多）
                Image? best = null;
                int bestPix = 0;
                foreach (var (offset, length, type) in candidates)
                {
                    try
                    {
                        using var ms = new MemoryStream(data, offset, length);
                        using var img = Image.FromStream(ms);
                        int pix = img.Width * img.Height;
                        if (pix > bestPix)
                        {
                            best?.Dispose();
                            // Copying into a new Bitmap makes the result independent of the stream
                            // and the decoded image, which are both disposed when this iteration
                            // ends. The previous best is disposed when it is replaced.
                            best = new Bitmap(img);
                            bestPix = pix;
                        }
                    }
                    catch { }
                }

                if (best != null) return best;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ExtractBackgroundImage: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Rewrites each item's Field from a DTZ column ID to the Excel header at that position.
        /// Letters map through ColumnLetterToIndex, and otherwise a positive integer n maps to
        /// index n-1, so "C" and "3" both pick colList[2]. An ID that is out of range leaves Field
        /// as the raw ID. Because OriginalField is restored on every call after the first, repeated
        /// calls with different column lists always start from the DTZ ID, not from a header mapped
        /// earlier.
        /// </summary>
        public static void UpdateFieldsFromExcel(GraphicsList template, IEnumerable<string> columnNames)
        {
            var colList = new List<string>(columnNames);

            foreach (var item in template.Items)
            {
                // 每次打开时：保存原始字段（首次），从 OriginalField 恢复（后续）
                // 确保 item.Field 始终是原始 DTZ 字段 ID，匹配当前 Excel
                if (item.OriginalField == null)
                    item.OriginalField = item.Field;
                else
                    item.Field = item.OriginalField;

                // An empty or 无 field is skipped, although its value has already been recorded in
                // OriginalField.
                if (string.IsNullOrEmpty(item.Field) || item.Field == "无")
                    continue;

                int index = ColumnLetterToIndex(item.Field);
                if (index < 0 && int.TryParse(item.Field, out int columnNumber) && columnNumber >= 1)
                    index = columnNumber - 1;

                if (index >= 0 && index < colList.Count)
                    item.Field = colList[index];
            }

            // A template with no items gets one generated item per column, 80 wide and 15 high,
            // placed 90 apart starting at (20, 30). A new row starts 20 lower once left exceeds
            // PWidth - 80. With PWidth 210, left goes 20, then 110, then 200, which is more than
            // 130, so two items fit per row.
            if (template.Items.Count == 0 && colList.Count > 0)
            {
                float top = 30;
                float left = 20;
                float width = 80;
                foreach (var col in colList)
                {
                    template.Items.Add(new GraphicItem
                    {
                        Field = col,
                        Left = left,
                        Top = top,
                        Width = width,
                        Height = 15,
                        Font = new Font("宋体", 10)
                    });
                    left += width + 10;
                    if (left > template.PWidth - width)
                    {
                        left = 20;
                        top += 20;
                    }
                }
            }
        }

        /// <summary>
        /// Saves without column names, so ResolveDtzFieldValue cannot turn header names back into
        /// column numbers.
        /// </summary>
        public static void SaveToJson(GraphicsList template, string jsonPath)
        {
            SaveToJson(template, jsonPath, null);
        }

        /// <summary>
        /// Maps an item back to a DTZ field ID for saving. It tries, in order: OriginalField if it
        /// is already a token, then Field if it is a token, then the 1-based position of Field in
        /// columnNames, then the position of OriginalField. Otherwise it returns Field, or
        /// OriginalField when Field is empty. For example, Field "Unit Price" with columns [Name,
        /// Unit Price] and no OriginalField gives "2". A header made only of ASCII letters, such as
        /// "Amount", counts as a token and is returned as it is.
        /// </summary>
        private static string ResolveDtzFieldValue(GraphicItem item, IReadOnlyList<string>? columnNames)
        {
            string originalField = NormalizeFieldToken(item.OriginalField);
            if (IsDtzFieldToken(originalField))
                return originalField;

            string field = NormalizeFieldToken(item.Field);
            if (IsDtzFieldToken(field))
                return field;

            int fieldColumnIndex = FindColumnIndex(columnNames, field);
            if (fieldColumnIndex >= 0)
                return (fieldColumnIndex + 1).ToString();

            int originalColumnIndex = FindColumnIndex(columnNames, originalField);
            if (originalColumnIndex >= 0)
                return (originalColumnIndex + 1).ToString();

            return field.Length > 0 ? field : originalField;
        }

        private static string NormalizeFieldToken(string? value)
        {
            string normalized = (value ?? "").Trim();
            // 无 means "none" and is treated the same as an empty value.
            return normalized == "无" ? "" : normalized;
        }

        /// <summary>
        /// A token is any string that int.TryParse accepts, including 0 and negative numbers, or a
        /// string made only of ASCII letters. Blank or whitespace-only values are never tokens.
        /// </summary>
        private static bool IsDtzFieldToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            if (int.TryParse(value, out _))
                return true;

            return value.All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'));
        }

        /// <summary>
        /// Returns the first case-insensitive ordinal match, or -1 when the list is null, the name
        /// is blank, or nothing matches.
        /// </summary>
        private static int FindColumnIndex(IReadOnlyList<string>? columnNames, string fieldName)
        {
            if (columnNames == null || string.IsNullOrWhiteSpace(fieldName))
                return -1;

            for (int i = 0; i < columnNames.Count; i++)
            {
                if (string.Equals(columnNames[i], fieldName, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return -1;
        }

        public static void SaveItemsToDtz(GraphicsList template, string dtzPath)
        {
            SaveItemsToDtz(template, dtzPath, null);
        }

        /// <summary>
        /// Writes the items to a uniquely named temporary JSON file and has the analyzer apply it
        /// to the DTZ, with a 30-second timeout. Success requires exit code 0 and trimmed stdout
        /// starting with "OK". On failure, the exception carries stderr and stdout joined by a
        /// newline, or just the exit code when both are blank. The temporary file is deleted in
        /// finally, and deletion errors are ignored.
        /// </summary>
        public static void SaveItemsToDtz(GraphicsList template, string dtzPath, IReadOnlyList<string>? columnNames)
        {
            // The GUID "N" format gives 32 hex digits without hyphens, so each call gets its own
            // file name.
            string tmpJson = Path.Combine(Path.GetTempPath(), $"dtz_items_{System.Guid.NewGuid():N}.json");
            try
            {
                SaveToJson(template, tmpJson, columnNames);

                var (exitCode, stdout, stderr) = RunAnalyzerProcess(
                    $"\"{dtzPath}\" --apply-items-json \"{tmpJson}\"", 30000);

                if (exitCode != 0 || !stdout.Trim().StartsWith("OK"))
                {
                    // 收集诊断信息（stderr 可能为空，此时 stdout 包含详细错误信息）
                    string diag = "";
                    if (!string.IsNullOrWhiteSpace(stderr)) diag += stderr.Trim();
                    if (!string.IsNullOrWhiteSpace(stdout)) diag += (diag.Length > 0 ? "\n" : "") + stdout.Trim();
                    if (string.IsNullOrWhiteSpace(diag)) diag = $"ExitCode={exitCode}";
                    throw new Exception(diag);
                }
            }
            finally
            {
                try { if (File.Exists(tmpJson)) File.Delete(tmpJson); } catch { }
            }
        }

        /// <summary>
        /// Converts a bijective base-26 column label to a zero-based index, ignoring case; any
        /// non-letter character returns -1. For example, "AB" gives 1*26 + 2 = 28, minus 1, which
        /// is 27, and "a" gives 0.
        /// </summary>
        private static int ColumnLetterToIndex(string columnLetter)
        {
            if (string.IsNullOrEmpty(columnLetter)) return -1;
            columnLetter = columnLetter.ToUpper();
            foreach (char c in columnLetter)
                if (c < 'A' || c > 'Z') return -1;

            int result = 0;
            foreach (char c in columnLetter)
                result = result * 26 + (c - 'A' + 1);

            return result - 1;
        }

        public static void UpdateDtzDatafilename(string dtzPath, string newExcelPath)
        {
            // Here the switch comes before the DTZ path, unlike the other analyzer calls. Success
            // uses the same exit-code and "OK" check, but the failure message includes only
            // stderr.
            var (exitCode, stdout, stderr) = RunAnalyzerProcess(
                $"--set-datafile \"{dtzPath}\" \"{newExcelPath}\"", 10000);
            if (exitCode != 0 || !stdout.Trim().StartsWith("OK"))
                throw new Exception("修改数据文件路径失败: " + stderr);
        }

        public static void UpdateDtzDatafileindex(string dtzPath, int sheetIndex1Based)
        {
            // The integer is passed through unchanged, with the same exit-code and "OK" check as
            // the data-file update.
            var (exitCode, stdout, stderr) = RunAnalyzerProcess(
                $"\"{dtzPath}\" --set-datafileindex {sheetIndex1Based}", 10000);
            if (exitCode != 0 || !stdout.Trim().StartsWith("OK"))
                throw new Exception("修改工作表索引失败: " + stderr);
        }
    }
}
