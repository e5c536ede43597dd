using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.Json;
using PrintApp.Models;

namespace PrintApp.Services
{
    /// <summary>
    /// The .template.json format: the same JSON that DtzFileReader writes and reads (PageSettings
    /// and Items), plus the background image as a base64 PNG in "BackgroundImage".
    /// </summary>
    public static class TemplateFileStore
    {
        private const string BackgroundImageProperty = "BackgroundImage";

        public static GraphicsList Load(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("找不到模板文件", path);

            string json = File.ReadAllText(path, Encoding.UTF8);
            var template = DtzFileReader.ParseJsonTemplate(json);

            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty(BackgroundImageProperty, out var background) &&
                background.ValueKind == JsonValueKind.String)
            {
                template.BackgroundImage = DecodeImage(background.GetString());
            }

            return template;
        }

        /// <summary>
        /// Fields are written without column names: a column name stays a column name and a DTZ
        /// column token (OriginalField) stays a token, so UpdateFieldsFromExcel maps a reloaded
        /// template to the same columns as before.
        /// </summary>
        public static void Save(GraphicsList template, string path)
        {
            string? background = EncodeImage(template.BackgroundImage);
            DtzFileReader.WriteJsonFile(template, path, null, writer =>
            {
                if (background != null)
                    writer.WriteString(BackgroundImageProperty, background);
            });
        }

        private static string? EncodeImage(Image? image)
        {
            if (image == null)
                return null;

            using var ms = new MemoryStream();
            image.Save(ms, ImageFormat.Png);
            return Convert.ToBase64String(ms.ToArray());
        }

        private static Image? DecodeImage(string? base64)
        {
            if (string.IsNullOrWhiteSpace(base64))
                return null;

            try
            {
                using var ms = new MemoryStream(Convert.FromBase64String(base64));
                using var image = Image.FromStream(ms);
                // A copy, so the image does not depend on the stream that is closed here.
                return new Bitmap(image);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
            {
                // An unreadable image leaves the template without a background instead of failing
                // the whole load.
                return null;
            }
        }
    }
}
