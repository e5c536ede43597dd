/*
 * Builds fonts in one family and regular style, keeping only size and unit, and lists installed
 * font families with Chinese names for selection.
 */
using System.Drawing;

namespace PrintApp.Services;

/// <summary>Single font policy for the Chinese Windows business software.</summary>
public static class AppFontPolicy {
    public const string FamilyName = "Microsoft YaHei";
    /// <summary>
    /// Sizes below 0.5, including zero and negatives, are raised to 0.5 so the font always gets a
    /// positive size.
    /// </summary>
    public static Font Create(float size, GraphicsUnit unit = GraphicsUnit.Point) =>
        new(FamilyName, Math.Max(size, 0.5f), FontStyle.Regular, unit);
    public static Font Normalize(Font? source, float fallbackSize = 10f) =>
        source is null ? Create(fallbackSize) : Create(source.Size, source.Unit);

    public static string[] GetChineseFontNames() {
        // Sorting ignores case, which also drops names that differ only by case.
        var names = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
        foreach (FontFamily family in FontFamily.Families) {
            using (family) {
                string localized = family.GetName(2052); // zh-CN
                // A family whose Chinese name holds a CJK ideograph is listed by that name;
                // otherwise only the listed families are kept, by their English name.
                if (localized.Any(c => c is >= '\u3400' and <= '\u9FFF')) {
                    names.Add(localized);
                } else if (family.Name is
                    "Microsoft YaHei" or "Microsoft YaHei UI" or "Microsoft JhengHei" or
                    "SimSun" or "SimHei" or "NSimSun" or "KaiTi" or "FangSong" or
                    "Microsoft JhengHei UI") {
                    names.Add(family.Name);
                }
            }
        }

        return names.ToArray();
    }
}
