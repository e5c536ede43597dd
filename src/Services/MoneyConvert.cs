/*
 * Turns field text into Chinese financial print forms: uppercase money amounts, digit-by-digit
 * uppercase numerals, check-date parts and a yen-prefixed accounting string. ConvertByFormat maps
 * a format name or numeric code to one converter, and returns the input unchanged when the format
 * is unknown or a converter throws. GetUpperMoney builds its text through ConvertIntegerPart,
 * which splits the integer into 亿, 万 and unit groups and passes each group to Convert4Digits. The
 * only shared state is the read-only digit table, indexed by digit value.
 */
using System;
using System.Globalization;
using System.Text;

namespace PrintApp.Services
{
    public static class MoneyConvert
    {
        /// <summary>
        /// 按格式名称转换数据
        /// </summary>
        public static string ConvertByFormat(string data, string format)
        {
            // A missing format or 无 passes the data through untouched, even when the data is
            // empty.
            if (string.IsNullOrEmpty(format) || format == "无") return data;

            // 动态范围不需要data，直接处理
            switch (format)
            {
                // The current-date formats ignore data and read the local clock, so they are
                // checked before the empty-data test.
                case "当前年": return DateTime.Now.Year.ToString();
                case "当前月": return DateTime.Now.Month.ToString();
                case "当前日": return DateTime.Now.Day.ToString();
            }

            if (string.IsNullOrEmpty(data)) return data;

            try
            {
                // Any exception from a converter is swallowed by the catch below, so a bad value
                // prints unconverted instead of failing.
                return format switch
                {
                    "大写金额" or "24" or "1" or "支票大写金额" => GetUpperMoney(data),
                    "支票日期" or "23" => GetUpperDate(data),
                    "会计专用" or "货币数字" or "4" => GetAccountingFormat(data),
                    "大写数字" or "17" => GetUpperNumber(data),
                    _ => data
                };
            }
            catch { return data; }
        }

        private static readonly string[] ChineseDigits = { "零", "壹", "贰", "叁", "肆", "伍", "陆", "柒", "捌", "玖" };
        private static readonly string[] ChineseUnits = { "", "拾", "佰", "仟", "万", "拾", "佰", "仟", "亿" };

        public static string GetUpperMoney(string numstr)
        {
            if (string.IsNullOrWhiteSpace(numstr))
                return "";

            // Strips currency symbols and thousands separators, so "¥1,005.06" parses as 1005.06;
            // text that still fails to parse is returned in its stripped form.
            numstr = numstr.Trim().Replace("¥", "").Replace(",", "").Replace("￥", "");

            if (!decimal.TryParse(numstr, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal num))
                return numstr;

            // Money rounds half up to the fen, before the zero check: an amount that rounds to
            // nothing is zero.
            num = Math.Round(num, 2, MidpointRounding.AwayFromZero);
            if (num == 0)
                return "零元整";

            bool isNegative = num < 0;
            num = Math.Abs(num);

            // 整数部分
            long integerPart = (long)num;
            // After rounding to two places, the fraction times 100 is a whole number of fen. For
            // 1005.06 this gives 1005 and 6, so jiao is 0 and fen is 6.
            int decimalPart = (int)Math.Round((num - integerPart) * 100);
            int jiao = decimalPart / 10;
            int fen = decimalPart % 10;

            StringBuilder sb = new();

            if (isNegative)
                sb.Append('负');

            if (integerPart > 0)
            {
                sb.Append(ConvertIntegerPart(integerPart));
                sb.Append('元');
            }

            if (jiao > 0)
            {
                sb.Append(ChineseDigits[jiao]);
                sb.Append('角');
            }
            else if (integerPart > 0 && fen > 0)
            {
                sb.Append('零');
            }

            if (fen > 0)
            {
                sb.Append(ChineseDigits[fen]);
                sb.Append('分');
            }
            else
            {
                // 整 ends the text whenever fen is zero, including amounts with jiao such as 壹元伍角整.
                sb.Append('整');
            }

            return sb.ToString();
        }

        private static string ConvertIntegerPart(long num)
        {
            if (num == 0)
                return "零";

            // Splits into groups of four digits: 100000500 gives yi 1, wan 0 and ge 500.
            long yi = num / 100000000;
            long wan = (num % 100000000) / 10000;
            long ge = num % 10000;

            StringBuilder sb = new();

            if (yi > 0)
            {
                sb.Append(Convert4Digits(yi));
                sb.Append('亿');
                // Convert4Digits never writes leading zeros, so the gap is marked here: 100000500
                // yields 壹亿零伍佰.
                if (wan == 0 && ge > 0) sb.Append('零');
                else if (wan > 0 && wan < 1000) sb.Append('零');
            }

            if (wan > 0)
            {
                sb.Append(Convert4Digits(wan));
                sb.Append('万');
                // For the same reason, 10050 becomes 壹万零伍拾.
                if (ge > 0 && ge < 1000) sb.Append('零');
            }

            if (ge > 0)
            {
                sb.Append(Convert4Digits(ge));
            }

            return sb.ToString();
        }

        private static string Convert4Digits(long num)
        {
            int d1 = (int)(num / 1000);
            int d2 = (int)((num % 1000) / 100);
            int d3 = (int)((num % 100) / 10);
            int d4 = (int)(num % 10);

            StringBuilder sb = new();

            if (d1 > 0)
            {
                sb.Append(ChineseDigits[d1]);
                sb.Append('仟');
            }
            if (d2 > 0)
            {
                sb.Append(ChineseDigits[d2]);
                sb.Append('佰');
            }
            else if (d1 > 0)
            {
                // Inner zeros collapse to a single 零: 1010 gives 壹仟零壹拾, and 1005 gives 壹仟零伍
                // because the last-character check below stops a second 零.
                if (d3 > 0 || d4 > 0) sb.Append('零');
            }

            if (d3 > 0)
            {
                sb.Append(ChineseDigits[d3]);
                sb.Append('拾');
            }
            else if (d1 > 0 || d2 > 0)
            {
                // Only a nonzero ones digit needs this zero, so 1205 gives 壹仟贰佰零伍 and 1200 gives
                // 壹仟贰佰.
                if (d4 > 0 && sb[sb.Length - 1] != '零') sb.Append('零');
            }

            if (d4 > 0)
            {
                sb.Append(ChineseDigits[d4]);
            }

            return sb.ToString();
        }

        public static string GetUpperDate(string dateText)
        {
            if (string.IsNullOrWhiteSpace(dateText))
                return "";

            StringBuilder sb = new();
            string text = dateText.Trim();

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Only digits are kept, so "12-3" becomes 壹贰叁; non-ASCII decimal digits also pass
                // char.IsDigit and map by their numeric value.
                if (char.IsDigit(c))
                {
                    sb.Append(ChineseDigits[(int)char.GetNumericValue(c)]);
                }
            }

            return sb.ToString();
        }

        public static string GetUpperNumber(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";

            StringBuilder result = new();

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsDigit(c))
                {
                    result.Append(ChineseDigits[(int)char.GetNumericValue(c)]);
                }
                else
                {
                    // Unlike GetUpperDate, non-digit characters stay in place, so "A1.5" becomes
                    // A壹.伍.
                    result.Append(c);
                }
            }

            return result.ToString();
        }

        public static (string year, string month, string day) GetCheckDateParts(DateTime date)
        {
            return (
                GetUpperNumber(date.Year.ToString()),
                GetCheckMonth(date.Month),
                GetCheckDay(date.Day)
            );
        }

        private static string GetCheckMonth(int month)
        {
            if (month <= 0 || month > 12)
                return "";

            // Months below 10 and the month 10 itself get a leading 零, so 3 gives 零叁 and 10 gives
            // 零壹拾; 11 and 12 give 壹拾壹 and 壹拾贰.
            if (month < 10)
                return "零" + ChineseDigits[month];
            if (month == 10)
                return "零壹拾";
            else
                return "壹拾" + ChineseDigits[month % 10];
        }

        private static string GetCheckDay(int day)
        {
            if (day <= 0 || day > 31)
                return "";

            if (day < 10)
                return "零" + ChineseDigits[day];
            if (day == 10)
                return "零壹拾";
            if (day < 20)
                return "壹拾" + ChineseDigits[day % 10];
            if (day == 20)
                return "零贰拾";
            // Round tens take a leading 零. Day 30 must be caught before the final return, which
            // would give 叁拾零; day 25 gives 贰拾伍.
            if (day == 30)
                return "零叁拾";
            if (day < 30)
                return "贰拾" + ChineseDigits[day % 10];
            return "叁拾" + ChineseDigits[day % 10];
        }

        public static string GetAccountingFormat(string numstr)
        {
            if (string.IsNullOrWhiteSpace(numstr))
                return "";

            numstr = numstr.Trim().Replace("¥", "").Replace(",", "").Replace("￥", "");

            if (decimal.TryParse(numstr, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal num))
            {
                // Parsing uses the invariant culture, but N2 formats with the current culture's
                // separators and always two decimals; 1234.5 gives ¥1,234.50 under comma grouping.
                return "¥" + num.ToString("N2");
            }

            return numstr;
        }
    }
}
