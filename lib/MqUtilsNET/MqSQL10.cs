using System;
using MqDBTools404;

namespace MqSQL10
{
    /// <summary>
    /// Formats values for the where clauses of a data store's provider.
    /// </summary>
    public class CMqSQLWhereHelperClass
    {
        public const short FIELD_TYPE_DATE_TIME = 2;
        public const short FIELD_TYPE_TIME = 3;

        /// <summary>
        /// The value as a literal: the date of a date/time field, or the time of a time field (on the provider's base date).
        /// A value that is not a date gives "".
        /// </summary>
        public string FormatValue(string value, short fieldType, cenDSProviderType providerType, bool forLikeClause)
        {
            if (!DateTime.TryParse(value, out DateTime date))
            {
                return "";
            }
            string text = fieldType == FIELD_TYPE_TIME ? "1900-01-01 " + date.ToString("HH:mm:ss") : date.ToString("yyyy-MM-dd");
            return providerType == cenDSProviderType.cenDSProviderAccess ? "#" + text + "#" : "'" + text + "'";
        }
    }
}
