/*
 * Serializes a GraphicsList template to an indented UTF-8 JSON file: a PageSettings object, then
 * an Items array with one object per item in list order. SaveToJson and TemplateFileStore both go
 * through WriteJsonFile. Its callback lets a caller append extra root properties after Items.
 * Floats pass through WriteFloat and font names through FontFamilyName. The whole document is
 * built in memory and written to disk in a single call. ParseJsonTemplate is the reading side and
 * hands the text to ParseJsonString.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using PrintApp.Models;

namespace PrintApp.Services
{
    public static partial class DtzFileReader
    {
        /// <summary>
        /// 把模板写成 ParseJsonString 读取的 JSON（PageSettings + Items），UTF-8，中文不转义。
        /// 每个字段经 ResolveDtzFieldValue 写出：给了列名时，列名写回成 DTZ 的列号。
        /// </summary>
        public static void SaveToJson(GraphicsList template, string jsonPath, IReadOnlyList<string>? columnNames)
        {
            WriteJsonFile(template, jsonPath, columnNames, null);
        }

        /// <summary>
        /// 同 SaveToJson；writeExtra 可在根对象末尾追加属性（TemplateFileStore 用它保存背景图）。
        /// 先写入内存再落盘，序列化失败时不会留下写了一半的文件。
        /// </summary>
        internal static void WriteJsonFile(GraphicsList template, string jsonPath,
            IReadOnlyList<string>? columnNames, Action<Utf8JsonWriter>? writeExtra)
        {
            if (template == null) throw new ArgumentNullException(nameof(template));

            // The document is built in this buffer first. The writer must be disposed at the end
            // of the inner using before ToArray is called, so that its pending bytes are flushed
            // into the buffer.
            using var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions
            {
                Indented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }))
            {
                writer.WriteStartObject();

                writer.WriteStartObject("PageSettings");
                WriteFloat(writer, "PWidth", template.PWidth);
                WriteFloat(writer, "PHeight", template.PHeight);
                WriteFloat(writer, "PaperWidthMm", template.PaperWidthMm);
                WriteFloat(writer, "PaperHeightMm", template.PaperHeightMm);
                WriteFloat(writer, "SourcedpiX", template.SourcedpiX);
                WriteFloat(writer, "SourcedpiY", template.SourcedpiY);
                writer.WriteString("Datafilename", template.Datafilename ?? "");
                writer.WriteNumber("Datafileindex", template.Datafileindex);
                writer.WriteNumber("Fangxiang", template.Fangxiang);
                // Count is taken from the item list at save time rather than from a stored value,
                // so it always matches the length of the Items array written below.
                writer.WriteNumber("Count", template.Items.Count);
                writer.WriteString("PrinterName", template.Printername ?? "");
                writer.WriteEndObject();

                writer.WriteStartArray("Items");
                foreach (var item in template.Items)
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("Index", item.SourceIndex);
                    WriteFloat(writer, "Left", item.Left);
                    WriteFloat(writer, "Top", item.Top);
                    WriteFloat(writer, "Width", item.Width);
                    WriteFloat(writer, "Height", item.Height);
                    writer.WriteString("Field", ResolveDtzFieldValue(item, columnNames));
                    writer.WriteString("Text", item.Text ?? "");
                    writer.WriteString("Prefix", item.Prefix ?? "");
                    writer.WriteString("Suffix", item.Suffix ?? "");
                    writer.WriteString("Formatstring", item.Formatstring ?? "");
                    WriteFloat(writer, "CharPitch", item.CharPitch);
                    writer.WriteNumber("Angle", item.Angle);
                    writer.WriteNumber("Alignment", item.Alignment);
                    writer.WriteNumber("VerticalAlignment", item.VerticalAlignment);
                    writer.WriteBoolean("Multiline", item.Multiline);
                    writer.WriteBoolean("VerticalText", item.VerticalText);
                    writer.WriteBoolean("Distribute", item.Distribute);
                    // Enum and style values are written as their integer values, so reading them
                    // back depends on the enum numbering staying the same.
                    writer.WriteNumber("Type", (int)item.Type);
                    writer.WriteString("Format", item.Format ?? "");
                    writer.WriteBoolean("IsDetail", item.IsDetail);
                    writer.WriteBoolean("Islock", item.Islock);
                    writer.WriteString("Descrip", item.Descrip ?? "");

                    // An item without a font is written as 宋体 at 10. The Font constructor's
                    // default unit is points, so FontSize comes out as 10.
                    var font = item.Font ?? new Font("宋体", 10);
                    writer.WriteString("FontName", FontFamilyName(font));
                    WriteFloat(writer, "FontSize", font.SizeInPoints);
                    // FontStyle flags combine as bits: Bold is 1 and Italic is 2, so bold italic
                    // is written as 3.
                    writer.WriteNumber("FontStyle", (int)font.Style);
                    // ToArgb packs alpha, red, green and blue into one signed int; opaque black
                    // becomes -16777216.
                    writer.WriteNumber("ColorArgb", item.Color.ToArgb());
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();

                // Extra properties go after Items and before the root closes. The callback must
                // write complete name/value pairs, because Utf8JsonWriter rejects a write that
                // would leave the structure invalid.
                writeExtra?.Invoke(writer);

                writer.WriteEndObject();
            }

            // GetFullPath turns a relative path into an absolute one so its parent folder can be
            // found. When the directory part is empty, no folder is created.
            var directory = Path.GetDirectoryName(Path.GetFullPath(jsonPath));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllBytes(jsonPath, buffer.ToArray());
        }

        /// <summary>读取 JSON 模板文本（与 SaveToJson 写出的格式相同）。</summary>
        internal static GraphicsList ParseJsonTemplate(string json)
        {
            // TemplateFileStore.Load reads through this method, so both entry points share one
            // parser.
            return ParseJsonString(json);
        }

        /// <summary>
        /// 浮点数按可往返的最短形式写出（float 的 "R"），读回后与原值相同，文件里也不会出现 0.100000001 这样的尾巴。
        /// </summary>
        private static void WriteFloat(Utf8JsonWriter writer, string name, float value)
        {
            // JSON has no token for NaN or infinity, so such values are written as 0 instead of
            // producing invalid JSON. For example, 12.5f is written as 12.5.
            if (float.IsNaN(value) || float.IsInfinity(value))
                value = 0;
            writer.WritePropertyName(name);
            writer.WriteRawValue(value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// 写出模板里要求的字体名；字体不在本机时 Mono 的 Font.Name 会变成替代字体，OriginalFontName 保留原名。
        /// </summary>
        private static string FontFamilyName(Font font)
        {
            return string.IsNullOrEmpty(font.OriginalFontName) ? font.Name : font.OriginalFontName;
        }
    }
}
