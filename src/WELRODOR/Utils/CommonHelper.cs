/*
 * Converts loosely typed database and form values into dates, booleans, integers, GUIDs and
 * colours, and formats durations and JavaScript string content. The date, boolean and integer
 * converters turn null and DBNull into null or the caller's default, return a value already of the
 * target type as it is, and only then parse its trimmed text with the invariant culture;
 * GetDurationString builds on GetInt.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Text;

namespace WELRODOR.Utils
{
    /// <summary>
    /// Lenient conversions of database and form values.
    /// </summary>
    public static class CommonHelper
    {
        /// <summary>
        /// The day-first patterns are tried before the invariant-culture fallback, so text in
        /// day.month.year order is never read month-first.
        /// </summary>
        private static readonly string[] DateFormats = { "dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy" };

        /// <summary>
        /// A DateTime as it is; a string in dd.MM.yyyy HH:mm or dd.MM.yyyy first, then in the
        /// invariant culture; null for null, DBNull or text that is no date.
        /// </summary>
        public static DateTime? GetDate(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            if (value is DateTime)
            {
                return (DateTime)value;
            }
            string text = value.ToString().Trim();
            DateTime result;
            if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)
                || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// "true" or "false" in any case come from bool.TryParse; other text is read as an integer,
        /// so "0" gives false and "1" or "-1" give true, while text such as "yes" gives
        /// defaultValue.
        /// </summary>
        public static bool GetBool(object value, bool defaultValue)
        {
            if (value == null || value is DBNull)
            {
                return defaultValue;
            }
            if (value is bool)
            {
                return (bool)value;
            }
            string text = value.ToString().Trim();
            bool result;
            if (bool.TryParse(text, out result))
            {
                return result;
            }
            int number;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return number != 0;
            }
            return defaultValue;
        }

        /// <summary>Numbers, numeric strings and enums; the default for anything else.</summary>
        public static int GetInt(object value, int defaultValue)
        {
            if (value == null || value is DBNull)
            {
                return defaultValue;
            }
            // Convert.ToInt32 rounds fractions to the nearest even integer (2.5 gives 2, 3.5 gives
            // 4) and throws OverflowException outside the int range; an enum gives its underlying
            // number.
            if (value is Enum || value is int || value is long || value is short || value is byte || value is decimal || value is double || value is float)
            {
                return Convert.ToInt32(value);
            }
            int result;
            // Only whole numbers parse here, so "2.5" or "1,000" give defaultValue.
            if (int.TryParse(value.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// Null, and text that is no GUID, including DBNull, whose text is empty, give
        /// defaultValue.
        /// </summary>
        public static Guid GetGuid(object value, Guid defaultValue)
        {
            if (value is Guid)
            {
                return (Guid)value;
            }
            Guid result;
            if (value != null && Guid.TryParse(value.ToString(), out result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>"#RRGGBB" or a colour name.</summary>
        public static Color GetColor(object value)
        {
            string text = Convert.ToString(value).Trim();
            if (text.StartsWith("#") && text.Length == 7)
            {
                // The six hex digits give the RGB value and the OR sets alpha to 255, so "#FF8000"
                // becomes opaque red 255, green 128, blue 0.
                return Color.FromArgb(int.Parse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture) | unchecked((int)0xFF000000));
            }
            return Color.FromName(text);
        }

        /// <summary>
        /// Minutes as hours and minutes, e.g. 90 gives "1:30"; with showZero false, 0 minutes
        /// give an empty string.
        /// </summary>
        public static string GetDurationString(object minutes, bool showZero)
        {
            int total = GetInt(minutes, 0);
            if (total == 0 && !showZero)
            {
                return string.Empty;
            }
            // Sign and magnitude are split so -90 gives "-1:30"; the minutes are padded, so 5
            // gives "0:05".
            return string.Format("{0}{1}:{2:00}", total < 0 ? "-" : "", Math.Abs(total) / 60, Math.Abs(total) % 60);
        }

        /// <summary>Escapes a text for use inside a single- or double-quoted JavaScript string.</summary>
        public static string EscapeJavascriptString(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in text ?? string.Empty)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    // Writing '<' as \x3C stops a "</script>" in the text from ending an enclosing
                    // script block, while the string's value stays the same.
                    case '<': sb.Append("\\x3C"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
