/*
 * Prints a month's funding plan by laying each page out in a fixed 1169×827 landscape design
 * space, rasterizing it and turning it a quarter turn onto a portrait-fed 190×265 mm sheet.
 * BuildPages groups the month's amounts into at most two pages: one for personnel and public
 * funds, one for the family subsidy. CreateDocument wraps those pages in a PrintDocument whose
 * page-setup handlers force a zero-margin portrait paper size. Its PrintPage handler walks the
 * list through an index that it shares with BeginPrint. DrawPortraitFeedPage renders DrawPage into
 * a landscape bitmap, rotates it and stretches it over the portrait page bounds.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using PrintApp.Models;

namespace PrintApp.Services;

public static class FundingPlanPrintService
{
    private const float DesignWidth = 1169f;
    private const float DesignHeight = 827f;
    public const float PaperWidthMm = 190f;
    public const float PaperHeightMm = 265f;
    private const float FallbackRasterDpi = 180f;
    private const float MaxRasterDpi = 600f;
    private const float MaxRasterPixels = 16_000_000f;

    /// <summary>
    /// The design width spans the paper's 265 mm long side and the height spans its 190 mm side. So
    /// 10 mm is about 44.1 units across, 43.5 units down, and 5 mm is about 21.8 units down.
    /// </summary>
    private const float TenMillimetersX = 10f * DesignWidth / PaperHeightMm;
    private const float TenMillimetersY = 10f * DesignHeight / PaperWidthMm;
    private const float FiveMillimetersY = 5f * DesignHeight / PaperWidthMm;

    public static IReadOnlyList<FundingPlanPrintPage> BuildPages(FundingPlanWorkbook workbook, int month, string unitCode, string unitName)
    {
        // Lines are kept by their cent-rounded value, so 0.004 counts as zero and is dropped. A
        // group with no remaining lines yields no page, so the result has zero, one or two pages.
        var amounts = workbook.GetMonth(month);
        var personnel = new[]
        {
            new FundingPlanLine("人员经费", amounts.PersonnelFunds),
            new FundingPlanLine("公用经费", amounts.PublicFunds)
        }.Where(line => MoneyConvert.RoundToCents(line.Amount) != 0m).ToArray();
        var family = new[]
        {
            new FundingPlanLine("对个人和家庭的补助", amounts.FamilySubsidy)
        }.Where(line => MoneyConvert.RoundToCents(line.Amount) != 0m).ToArray();

        var pages = new List<FundingPlanPrintPage>(2);
        if (personnel.Length > 0)
        {
            pages.Add(CreatePage(unitName, month, unitCode, personnel));
        }
        if (family.Length > 0)
        {
            pages.Add(CreatePage(unitName, month, unitCode, family));
        }
        return pages;
    }

    public static PrintDocument CreateDocument(FundingPlanWorkbook workbook, int month, string unitCode, string unitName, string defaultPrinterName = "")
    {
        var pages = BuildPages(workbook, month, unitCode, unitName);
        // With no pages, the PrintPage handler would read pages[0] out of range, so the call fails
        // early with a message instead.
        if (pages.Count == 0)
        {
            throw new InvalidOperationException($"{month} 月三项金额均为零，没有可打印内容。");
        }

        var document = new PrintDocument { DocumentName = $"{unitName}-{month}月用款计划表" };
        PrinterSettingsService.TryApply(document, defaultPrinterName);
        document.OriginAtMargins = false;
        ConfigurePortraitFeed(document.DefaultPageSettings);
        // The default settings and every queried page get the same portrait paper, so the driver's
        // per-page query cannot switch the size or orientation back.
        document.QueryPageSettings += (_, args) => ConfigurePortraitFeed(args.PageSettings);
        var pageIndex = 0;
        // The handler and BeginPrint share pageIndex. Resetting it at BeginPrint lets the same
        // document print again, or preview and then print, starting from the first page.
        document.PrintPage += (_, args) =>
        {
            if (args.Graphics is null)
            {
                return;
            }

            var bounds = args.PageBounds;
            // If the driver reports landscape bounds, width and height are swapped so the image
            // always goes into a portrait rectangle.
            var portraitBounds = bounds.Width <= bounds.Height
                ? new RectangleF(bounds.Left, bounds.Top, bounds.Width, bounds.Height)
                : new RectangleF(bounds.Left, bounds.Top, bounds.Height, bounds.Width);
            DrawPortraitFeedPage(args.Graphics, portraitBounds, pages[pageIndex]);
            pageIndex++;
            args.HasMorePages = pageIndex < pages.Count;
        };
        document.BeginPrint += (_, _) => pageIndex = 0;
        return document;
    }

    public static void DrawPortraitFeedPage(
        Graphics graphics,
        RectangleF portraitBounds,
        FundingPlanPrintPage page)
    {
        var rasterDpi = ResolveRasterDpi(graphics);
        // The bitmap is landscape: its width comes from 265 mm and its height from 190 mm. At 180
        // dpi that is 1878×1347 pixels. After the 90° rotation it becomes portrait and matches
        // portraitBounds.
        var rasterWidth = Math.Max(1, (int)Math.Ceiling(PaperHeightMm / 25.4f * rasterDpi));
        var rasterHeight = Math.Max(1, (int)Math.Ceiling(PaperWidthMm / 25.4f * rasterDpi));
        using var raster = new Bitmap(rasterWidth, rasterHeight, PixelFormat.Format24bppRgb);
        raster.SetResolution(rasterDpi, rasterDpi);
        using (var rasterGraphics = Graphics.FromImage(raster))
        {
            DrawPage(rasterGraphics, new RectangleF(0, 0, rasterWidth, rasterHeight), page);
        }
        raster.RotateFlip(RotateFlipType.Rotate90FlipNone);

        // Saving and restoring the state keeps the clear and the interpolation settings from
        // leaking into the caller's Graphics.
        var saved = graphics.Save();
        try
        {
            graphics.Clear(Color.White);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.DrawImage(raster, portraitBounds);
        }
        finally
        {
            graphics.Restore(saved);
        }
    }

    /// <summary>
    /// A non-finite device dpi, or one below 72, falls back to 180. Otherwise the dpi is clamped to
    /// 180–600 and then capped so the bitmap stays under 16 million pixels. The paper is about
    /// 78.04 square inches, giving a cap near 452.8 dpi. So 600 dpi becomes about 452.8, 300 stays
    /// 300, and 96 becomes 180.
    /// </summary>
    private static float ResolveRasterDpi(Graphics graphics)
    {
        var renderDpi = Math.Max(graphics.DpiX, graphics.DpiY);
        if (!float.IsFinite(renderDpi) || renderDpi < 72f)
        {
            return FallbackRasterDpi;
        }

        var requestedDpi = Math.Min(Math.Max(renderDpi, FallbackRasterDpi), MaxRasterDpi);
        const float paperAreaSquareInches = PaperWidthMm * PaperHeightMm / 645.16f;
        var pixelCapDpi = (float)Math.Sqrt(MaxRasterPixels / paperAreaSquareInches);
        return Math.Max(Math.Min(requestedDpi, pixelCapDpi), FallbackRasterDpi);
    }

    public static void DrawPage(Graphics graphics, RectangleF bounds, FundingPlanPrintPage page)
    {
        var saved = graphics.Save();
        try
        {
            graphics.SmoothingMode = SmoothingMode.None;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            // Reset the full physical sheet, including an unprintable area, before redrawing the new page.
            graphics.Clear(Color.White);

            // Each axis scales on its own. For a 1878×1347 raster, sx ≈ 1.607 and sy ≈ 1.629. Font
            // sizes follow sy only.
            var sx = bounds.Width / DesignWidth;
            var sy = bounds.Height / DesignHeight;

            float X(float value) => bounds.Left + value * sx;
            float Y(float value) => bounds.Top + value * sy;

            RectangleF Box(float left, float top, float width, float height) => new(
                X(left), Y(top), width * sx, height * sy);

            using var titleFont = AppFontPolicy.Create(28f * sy, GraphicsUnit.Pixel);
            using var tableFont = AppFontPolicy.Create(17f * sy, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(Color.Black);

            DrawCenteredText(graphics, page.Month.ToString(CultureInfo.InvariantCulture), titleFont, brush, Box(478f, 107f, 58f, 45f));
            // The unit code is drawn 10 mm to the right of the unit name's start.
            graphics.DrawString(page.UnitCode, tableFont, brush, X(212f + TenMillimetersX), Y(178f));
            graphics.DrawString(page.UnitName, tableFont, brush, X(212f), Y(208f));

            float[] xs = [74f, 508f, 653f];
            // Rows are 45 units apart from 293, raised by 5 mm, with room for nine. Lines past the
            // ninth are not drawn, but Total still includes them.
            for (var i = 0; i < page.Lines.Count && i < 9; i++)
            {
                var y = 293f + i * 45f - FiveMillimetersY;
                // Each cell sits 6 units inside its column edges. The name column spans 508−74−12
                // = 422 units and is shifted left by 10 mm.
                DrawCenteredText(graphics, page.Lines[i].ProjectName, tableFont, brush, Box(xs[0] + 6f - TenMillimetersX, y, xs[1] - xs[0] - 12f, 45f));
                DrawAmount(graphics, page.Lines[i].Amount, tableFont, brush, Box(xs[1] + 6f, y, xs[2] - xs[1] - 12f, 45f));
            }

            // The total sits at the tenth row slot, 293 + 405 = 698, raised by 10 mm to about
            // 654.5.
            var totalY = 293f + 9 * 45f - TenMillimetersY;
            DrawAmount(graphics, page.Total, tableFont, brush, Box(xs[1] + 6f, totalY, xs[2] - xs[1] - 12f, 45f));
        }
        finally
        {
            graphics.Restore(saved);
        }
    }

    private static FundingPlanPrintPage CreatePage(string unitName, int month, string unitCode, IReadOnlyList<FundingPlanLine> lines)
    {
        // Amounts are rounded before summing, so the total always equals the sum of the printed
        // figures.
        var rounded = lines.Select(line => new FundingPlanLine(line.ProjectName, MoneyConvert.RoundToCents(line.Amount))).ToArray();
        return new FundingPlanPrintPage
        {
            UnitName = unitName.Trim(),
            UnitCode = unitCode.Trim(),
            Month = month,
            Lines = rounded,
            Total = rounded.Sum(line => line.Amount)
        };
    }

    /// <summary>
    /// 190 mm is 748 hundredths of an inch and 265 mm is 1043. Zero margins together with
    /// OriginAtMargins false let drawing cover the whole sheet.
    /// </summary>
    private static void ConfigurePortraitFeed(PageSettings settings)
    {
        // Windows PageSettings dimensions use hundredths of an inch.
        var width = (int)Math.Round(PaperWidthMm / 25.4 * 100.0);
        var height = (int)Math.Round(PaperHeightMm / 25.4 * 100.0);
        settings.Margins = new Margins(0, 0, 0, 0);
        settings.Landscape = false;
        settings.PaperSize = FindMatchingPortraitPaper(settings.PrinterSettings, width, height)
            ?? new PaperSize($"用款计划表 {PaperWidthMm:0}x{PaperHeightMm:0}mm", width, height);
    }

    /// <summary>
    /// The width and height gaps are added together, and anything within 12 hundredths (about 3 mm)
    /// qualifies. The closest candidate wins. Null leads the caller to a custom size.
    /// </summary>
    private static PaperSize? FindMatchingPortraitPaper(PrinterSettings printerSettings, int width, int height)
    {
        // Reuse the printer driver's exact media record when present. Keep portrait orientation
        // and let the document rotate the already-designed landscape page into the portrait feed.
        return printerSettings.PaperSizes.Cast<PaperSize>()
            .Select(size => new
            {
                Size = size,
                Difference = Math.Abs(size.Width - width) + Math.Abs(size.Height - height)
            })
            .Where(candidate => candidate.Difference <= 12)
            .OrderBy(candidate => candidate.Difference)
            .Select(candidate => candidate.Size)
            .FirstOrDefault();
    }

    /// <summary>
    /// Ellipsis trimming cuts names that are too long for their cell.
    /// </summary>
    private static void DrawCenteredText(Graphics graphics, string text, Font font, Brush brush, RectangleF bounds)
    {
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter
        };
        graphics.DrawString(text, font, brush, bounds, format);
    }

    private static void DrawAmount(Graphics graphics, decimal amount, Font font, Brush brush, RectangleF bounds)
    {
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Far,
            LineAlignment = StringAlignment.Center
        };
        // Amounts get digit grouping and two decimals, so 1234567.5 prints as 1,234,567.50 under
        // en-US. The separators follow the current culture.
        graphics.DrawString(amount.ToString("#,##0.00", CultureInfo.CurrentCulture), font, brush, bounds, format);
    }
}
