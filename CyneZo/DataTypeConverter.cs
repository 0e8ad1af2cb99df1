/*
 * Maps a field DataType to the SQL column type name used for it; any type not listed returns an
 * empty string.
 */
using System;

namespace CyneZo
{
    class DataTypeConverter
    {
        public static String ConvertToSQLName(DataType dataType, Int32 size)
        {
            string sqlName = "";
            switch (dataType)
            {
                case DataType.SingleChoice:
                    sqlName = "INT";
                    break;
                case DataType.Number:
                    // Size selects the numeric type: 7 gives DECIMAL(14,4), and any other size
                    // gives INT.
                    if (size == 7)
                    {
                        sqlName = "DECIMAL(14,4)";
                    }
                    else
                    {
                        sqlName = "INT";
                    }
                    break;
                case DataType.Decimal:
                    sqlName = "DECIMAL(14,4)";
                    break;
                case DataType.Date:
                case DataType.Time:
                case DataType.DateTime:
                    sqlName = "DATETIME";
                    break;
                // MultiChoice maps to a text column, while SingleChoice above maps to INT.
                case DataType.Memo:
                case DataType.MultiChoice:
                case DataType.HTML:
                    sqlName = "NVARCHAR(MAX)";
                    break;
                case DataType.Text:
                case DataType.Password:
                    // No length is appended here and size is not used for text, unlike the Memo
                    // group, which gets NVARCHAR(MAX).
                    sqlName = "NVARCHAR";
                    break;
                case DataType.Currency:
                    sqlName = "MONEY";
                    break;
                case DataType.Boolean:
                    sqlName = "BIT";
                    break;
                default:
                    break;
            }

            return sqlName;
        }
    }
}
