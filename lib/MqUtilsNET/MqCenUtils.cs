using System;

namespace MqUtilsNET
{
    /// <summary>
    /// Null-safe conversions of database and request values.
    /// </summary>
    public static class MqCenUtils
    {
        /// <summary>
        /// Null and DBNull both give an empty string, so callers never see null.
        /// </summary>
        public static string IfNull(this object value)
        {
            return value == null || value is DBNull ? "" : Convert.ToString(value);
        }

        public static int IfNullL(this object value)
        {
            if (value == null || value is DBNull)
            {
                return 0;
            }
            if (value is string text)
            {
                // A numeric string is parsed as a double and truncated toward zero: "3.9" gives 3
                // and "-2.5" gives -2; text that is not a number gives 0.
                return double.TryParse(text, out double number) ? (int)number : 0;
            }
            // Convert.ToInt32 rounds a double to the nearest even number (2.5 gives 2, 3.5 gives
            // 4), unlike the string path, which truncates.
            return Convert.ToInt32(value);
        }

        public static bool IfNullBoolean(this object value)
        {
            if (value is bool flag)
            {
                return flag;
            }
            string text = IfNull(value).Trim();
            // Any text that is a nonzero number counts as true: "-1" is true, but "0.5" truncates
            // to 0 and is false.
            return text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("yes", StringComparison.OrdinalIgnoreCase) || IfNullL(text) != 0;
        }

        public static DateTime MergeDateAndTime(DateTime date, DateTime time)
        {
            return date.Date + time.TimeOfDay;
        }

        /// <summary>
        /// The next free value of the field (its maximum plus one), among the rows that match the where clause if one is given.
        /// </summary>
        public static int GetNewID(ADODB.Connection connection, string table, string field, string where = "")
        {
            string sql = "SELECT MAX([" + field + "]) FROM [" + table + "]" + (string.IsNullOrEmpty(where) ? "" : " WHERE " + where);
            ADODB.Recordset rs = connection.Execute(sql, out object recordsAffected);
            // MAX over no rows is NULL, which reads as 0, so the first ID is 1.
            int newID = IfNullL(rs.Fields[0].Value) + 1;
            rs.Close();
            return newID;
        }

        /// <summary>
        /// Whether the text holds only letters and digits; if not, the first other character.
        /// </summary>
        public static bool IsAlphaNum(this string text, out char charFound)
        {
            charFound = ' ';
            foreach (char c in text)
            {
                if (!char.IsLetterOrDigit(c))
                {
                    charFound = c;
                    return false;
                }
            }
            return true;
        }
    }
}
