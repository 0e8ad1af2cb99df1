/*
 * Assembles a SQL statement from clause strings set one by one, adding each clause's keyword when
 * it is missing, so callers may pass either 'nID = 1' or 'WHERE nID = 1'. GetSQL joins the clauses
 * with newlines in a fixed order. Clone, GetCountSQL and GetFetchRangeSQL build new statements
 * from a copy and leave the original as it was, while MakeTopN rewrites this statement's select
 * clause in place.
 */
using MqUtilsNET;

namespace CyneZo
{

    /// <summary>
    /// Class for basic SQL statement creation.
    /// </summary>
    public class SQLStatement
    {
        public enum StatementType
        {
            Select = 1,
            Update = 2,
            Insert = 3,
            Delete = 4
        }
        /// <summary>
        /// Fixed at construction; only Select statements get a leading clause in GetSQL.
        /// </summary>
        private SQLStatement.StatementType SQLStatementType { get; }
        
        private string _select;
        public string Select
        {
            get => _select;
            set
            {
                _select = value;
                // Null is stored as null; anything else without a leading SELECT gets one, e.g.
                // 'nID, tName' becomes 'SELECT nID, tName'. Text that already has the keyword
                // passes unchanged, which Clone relies on.
                if (_select != null && !_select.Trim().StartsWith("SELECT", System.StringComparison.OrdinalIgnoreCase))
                {
                    _select = "SELECT " + _select;
                }
            }
        }

        private string _from;
        public string From
        {
            get => _from;
            set
            {
                _from = value;
                if (_from != null && !_from.Trim().StartsWith("FROM", System.StringComparison.OrdinalIgnoreCase))
                {
                    _from = " FROM " + _from;
                }
            }
        }

        private string _where;
        public string Where
        {
            get => _where;
            set
            {
                // Blank or null clears the clause to an empty string, so it adds nothing to
                // GetSQL; GroupBy and Union follow the same rule.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _where = value;
                    if (!_where.Trim().StartsWith("WHERE", System.StringComparison.OrdinalIgnoreCase))
                    {
                        _where = " WHERE " + _where;
                    }
                }
                else
                {
                    _where = "";
                }
            }
        }

        private string _orderBy;
        public string OrderBy
        {
            get => _orderBy;
            set
            {
                _orderBy = value;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    if (!_orderBy.Trim().StartsWith("ORDER BY", System.StringComparison.OrdinalIgnoreCase))
                    {
                        _orderBy = " ORDER BY " + _orderBy;
                    }
                }
                else
                {
                    _orderBy = "";
                }
            }
        }

        private string _groupBy;
        public string GroupBy
        {
            get => _groupBy;
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _groupBy = value;
                    if (!_groupBy.Trim().StartsWith("GROUP BY", System.StringComparison.OrdinalIgnoreCase))
                    {
                        _groupBy = " GROUP BY " + _groupBy;
                    }
                }
                else
                {
                    _groupBy = "";
                }
            }
        }

        private string _union;
        public string Union
        {
            get => _union;
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _union = value;
                    if (!_union.Trim().StartsWith("UNION", System.StringComparison.OrdinalIgnoreCase))
                    {
                        _union = " UNION " + _union;
                    }
                }
                else
                {
                    _union = "";
                }
            }
        }

        private string _paging;
        public string Paging {
            get => _paging;
            set
            {
                // Paging text is used exactly as given, with no keyword added; blank becomes
                // empty.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _paging = value;
                }
                else
                {
                    _paging = "";
                }
            }
        }

        public SQLStatement(StatementType statementType)
        {
            SQLStatementType = statementType;
        }

        public string GetSQL()
        {
            var theSQL = string.Empty;
            try
            {
                // Update, Insert and Delete start from an empty string, so only the clauses below
                // appear.
                switch (SQLStatementType)
                {
                    case StatementType.Select:
                        theSQL = Select;
                        break;
                }
                // Each clause sits on its own line in this order, and Paging follows ORDER BY
                // after a space.
                theSQL += "\n" + From;
                theSQL += "\n" + Where;
                theSQL += "\n" + Union;
                theSQL += "\n" + GroupBy;
                theSQL += "\n" + OrderBy;
                theSQL += " " + Paging;
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return theSQL;
        }

        public SQLStatement GetCountSQL()
        {
            SQLStatement countStatement = Clone();
            // Becomes 'SELECT COUNT(*) ' over the same FROM, WHERE, UNION and GROUP BY; ordering
            // is cleared because a single count needs none.
            countStatement.Select = "COUNT(*) ";
            countStatement.OrderBy = "";
            return countStatement;
        }

        public SQLStatement Clone()
        {
            // Each clause is reassigned through its setter; stored clauses already start with
            // their keyword, so they are not prefixed again. Paging is not copied.
            SQLStatement clonedStatement = new SQLStatement(SQLStatementType);
            clonedStatement.Select = Select;
            clonedStatement.From = From;
            clonedStatement.Where = Where;
            clonedStatement.OrderBy = OrderBy;
            clonedStatement.GroupBy = GroupBy;
            clonedStatement.Union = Union;
            return clonedStatement;
        }

        public SQLStatement GetFetchRangeSQL(int fromRow, int toRow, string sortColumn)
        {
            SQLStatement fetchStatement = Clone();

            // The range is inclusive and fromRow is the number of rows skipped: fromRow 0, toRow 9
            // and sortColumn nID give 'nID OFFSET 0 ROWS FETCH NEXT 10 ROWS ONLY'.
            string fetchRange = $"{sortColumn} OFFSET {fromRow} ROWS FETCH NEXT {toRow - fromRow + 1} ROWS ONLY";

            // With no ordering yet, the range becomes the whole ORDER BY; otherwise it is appended
            // after the existing sort keys with a comma.
            if (string.IsNullOrEmpty(fetchStatement.OrderBy))
            {
                fetchStatement.OrderBy = fetchRange;
            }
            else
            {
                fetchStatement.OrderBy += ", " + fetchRange;
            }

            return fetchStatement;
        }

        public void MakeTopN(int n)
        {
            // Select must already be set. The SELECT keyword is cut off the trimmed clause and
            // re-added with TOP, e.g. 'SELECT nID' with n 5 becomes 'SELECT  TOP 5 nID'.
            Select = "SELECT " + " TOP " + n + _select.Trim().Substring("SELECT".Length);
        }

        public override string ToString()
        {
            return GetSQL();
        }
    }
}
