using System;

namespace CyneZo
{
    class DataTypeConverter
    {
        public static String ConvertToSQLName(DataType dataType, Int32 size)
        {
            string vis = "";
            switch (dataType)
            {
                case DataType.SingleChoice:
                    vis = "INT";
                    break;
                case DataType.Number:
                    if (size == 7)
                    {
                        vis = "DECIMAL(14,4)";
                    }
                    else
                    {
                        vis = "INT";
                    }
                    break;
                case DataType.Decimal:
                    vis = "DECIMAL(14,4)";
                    break;
                case DataType.Date:
                case DataType.Time:
                case DataType.DateTime:
                    vis = "DATETIME";
                    break;
                case DataType.Memo:
                case DataType.MultiChoice:
                case DataType.HTML:
                    vis = "NVARCHAR(MAX)";
                    break;
                case DataType.Text:
                case DataType.Password:
                    vis = "NVARCHAR";
                    break;
                case DataType.Currency:
                    vis = "MONEY";
                    break;
                case DataType.Boolean:
                    vis = "BIT";
                    break;
                default:
                    break;
            }

            return vis;
        }
    }
}
