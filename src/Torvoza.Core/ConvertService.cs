/*
 * Converts loosely typed values, such as database cells, to string, number, bool or DateTime. It
 * gives the type's default instead of throwing on null, DBNull or unreadable input. Integer
 * conversions go through ConvertToDecimal, and ConvertToBool falls back on it.
 */
using System;
using System.Globalization;

namespace Torvoza.Core
{
    /// <summary>
    /// 类型转换服务：空值、DBNull 与无法转换的值返回该类型的默认值
    /// </summary>
    public static class ConvertService
    {
        private static bool IsEmpty(object value)
        {
            return value == null || value is DBNull;
        }

        public static string ConvertToString(this object value)
        {
            return IsEmpty(value) ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int ConvertToInt(this object value)
        {
            decimal result = ConvertToDecimal(value);
            // The cast truncates toward zero, so "2.9" gives 2. A value outside the int range,
            // such as 3000000000, gives 0 rather than a clamped limit.
            return result >= int.MinValue && result <= int.MaxValue ? (int)result : 0;
        }

        public static long ConvertToInt64(this object value)
        {
            decimal result = ConvertToDecimal(value);
            return result >= long.MinValue && result <= long.MaxValue ? (long)result : 0;
        }

        public static decimal ConvertToDecimal(this object value)
        {
            if (IsEmpty(value)) return 0;
            // Bools are handled first because a bool's string form "True" would not parse as a
            // number.
            if (value is bool b) return b ? 1 : 0;
            decimal result;
            // NumberStyles.Any also accepts thousands separators and exponents, so " 1,234.5 "
            // gives 1234.5 and "1e3" gives 1000.
            return decimal.TryParse(ConvertToString(value).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static bool ConvertToBool(this object value)
        {
            if (IsEmpty(value)) return false;
            if (value is bool b) return b;
            bool result;
            string text = ConvertToString(value).Trim();
            // Text other than true/false counts as true only when its numeric value is nonzero, so
            // "yes" gives false.
            return bool.TryParse(text, out result) ? result : ConvertToDecimal(text) != 0;
        }

        public static DateTime ConvertToDateTime(this object value)
        {
            if (IsEmpty(value)) return default(DateTime);
            if (value is DateTime d) return d;
            DateTime result;
            return DateTime.TryParse(ConvertToString(value), CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ? result : default(DateTime);
        }
    }
}
