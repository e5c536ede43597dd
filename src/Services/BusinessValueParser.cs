using System.Globalization;

namespace PrintApp.Services;

public static class BusinessValueParser {
    public static bool TryParseAmount(string? text, out decimal amount) {
        string trimmed = (text ?? "").Replace("¥", "").Replace("￥", "").Replace(",", "").Trim();
        // Blank or null text counts as a valid zero amount, not a failure.
        if (trimmed.Length == 0) { amount = 0; return true; }
        // The invariant culture goes first: where the period groups digits, the current culture
        // would read "1200.50" as 120050.
        return decimal.TryParse(
            trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out amount
        ) || decimal.TryParse(
            trimmed, NumberStyles.Number, CultureInfo.CurrentCulture, out amount
        );
    }
}
