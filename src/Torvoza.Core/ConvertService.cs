/*
 * Turns loosely typed database values into bool, int or string. Each conversion starts from the
 * invariant-culture string form, where null and DBNull both become an empty string.
 */
using System;
using System.Globalization;

namespace Torvoza.Core
{
    /// <summary>
    /// 数据库值的转换; DBNull 与 null 分别得 false、0、""
    /// </summary>
    public static class ConvertService
    {
        public static bool ConvertToBool(object value)
        {
            string text = ConvertToString(value).Trim();
            if (text.Length == 0) return false;
            if (bool.TryParse(text, out bool flag)) return flag;
            // Any number counts as true unless it is zero: "1" and "2.5" give true, while "0" and
            // "abc" give false.
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number) && number != 0;
        }

        public static int ConvertToInt(object value)
        {
            string text = ConvertToString(value).Trim();
            // The cast truncates toward zero, so "3.9" gives 3 and "-3.9" gives -3. A value
            // outside the int range makes the cast throw. Text that is neither a number nor "true"
            // gives 0.
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number)) return (int)number;
            return bool.TryParse(text, out bool flag) && flag ? 1 : 0;
        }

        public static string ConvertToString(object value)
        {
            if (value == null || value is DBNull) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
