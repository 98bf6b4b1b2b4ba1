/*
 * Converts a bool, a number or numeric text with the invariant culture. Bools become 1 or 0.
 * ToBoolean first accepts the text "true" or "false" and otherwise treats any nonzero number as
 * true.
 */
using System;
using System.Globalization;

namespace UniLib.Common
{
    /// <summary>
    /// 数值转换：bool、数字或数字文本；bool 转为 1/0。
    /// </summary>
    public static class AConvert
    {
        public static double ToDouble(object value)
        {
            if (value is bool b)
            {
                return b ? 1 : 0;
            }
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
        public static int ToInt32(object value)
        {
            // Convert.ToInt32 rounds half to even, so 2.5 becomes 2 and 3.5 becomes 4.
            return Convert.ToInt32(ToDouble(value));
        }
        public static bool ToBoolean(object value)
        {
            if (value is string s && bool.TryParse(s, out bool b))
            {
                return b;
            }
            return ToDouble(value) != 0;
        }
    }
}
