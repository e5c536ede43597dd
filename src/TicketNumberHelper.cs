namespace PrintApp;

/// <summary>
/// 票号递增：票号末尾的数字段加一，保持原有位数（前导零），前缀不变。
/// </summary>
public static class TicketNumberHelper
{
    /// <summary>
    /// "ZP00123" → "ZP00124", "ZP0099" → "ZP0100", "A9" → "A10" (the digit run only grows when
    /// every digit was 9). A blank ticket, or one that does not end in a digit, gives "" so that
    /// callers' FirstNonEmpty falls through to the next candidate.
    /// </summary>
    public static string Next(string ticketNumber)
    {
        var text = (ticketNumber ?? "").Trim();
        var splitIndex = text.Length;
        while (splitIndex > 0 && text[splitIndex - 1] >= '0' && text[splitIndex - 1] <= '9')
        {
            splitIndex--;
        }

        if (splitIndex == text.Length)
        {
            return "";
        }

        // Add one from the last digit leftwards, carrying over nines, so any length works.
        var digits = text.Substring(splitIndex).ToCharArray();
        var index = digits.Length - 1;
        while (index >= 0 && digits[index] == '9')
        {
            digits[index] = '0';
            index--;
        }

        var incremented = new string(digits);
        if (index < 0)
        {
            incremented = "1" + incremented;
        }
        else
        {
            digits[index]++;
            incremented = new string(digits);
        }

        return text.Substring(0, splitIndex) + incremented;
    }
}
