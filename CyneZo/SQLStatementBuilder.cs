/*
 * Collects the parts of one SQL statement in fields and turns them into text in GetSQL. A call to
 * Select, SelectAll or a Start_ method sets the statement kind and the table. Condition, set and
 * sort calls append to or replace the stored parts, and GetSQL joins the conditions with AND for
 * SELECT, UPDATE and DELETE. An INSERT is different: FinishInsert must run after the last
 * AddInsertField, because GetSQL returns the text FinishInsert stored, and that text is empty
 * until then. Update sets and insert fields share one pair of lists, and string values pass
 * through Literal, which doubles single quotes and turns null into NULL.
 */
using System;
using System.Collections.Generic;

namespace CyneZo
{
    /// <summary>
    /// Builds one SELECT, INSERT, UPDATE or DELETE statement in SQL Server syntax.
    /// Conditions stay when the statement kind or table is set afterwards.
    /// </summary>
    public class SQLStatementBuilder
    {
        /// <summary>
        /// Select is the default, so a fresh builder that only gets a table renders a SELECT.
        /// </summary>
        private SQLStatement.StatementType _type = SQLStatement.StatementType.Select;
        private string _table = "";
        /// <summary>
        /// Holds the finished column list: "*" or one bracketed field name.
        /// </summary>
        private string _fields = "*";
        /// <summary>
        /// Zero or less means no TOP clause, because GetSQL adds TOP only when this is above zero.
        /// </summary>
        private int _top;
        private string _orderBy = "";
        /// <summary>
        /// Each entry is a finished SQL fragment, and GetSQL joins them with AND. Nothing clears
        /// this list, so conditions remain when the kind or table changes.
        /// </summary>
        private readonly List<string> _conditions = new List<string>();
        /// <summary>
        /// This list and _setValues are parallel: entry i of each forms one column/value pair.
        /// AddSet is their only writer, so their counts stay equal.
        /// </summary>
        private readonly List<string> _setFields = new List<string>();
        private readonly List<string> _setValues = new List<string>();
        /// <summary>
        /// Holds the whole INSERT text from FinishInsert and stays empty until that call.
        /// </summary>
        private string _insertSQL = "";

        public void Select(string field, string table, int top = 0)
        {
            _type = SQLStatement.StatementType.Select;
            // For example, Select("Name", "t", 5) renders as SELECT TOP 5 [Name] FROM [t] once
            // GetSQL runs.
            _fields = "[" + field + "]";
            _table = table;
            _top = top;
        }

        public void SelectAll(string table)
        {
            // Select("") leaves the fields as "[]", so they are reset to "*" afterwards. The top
            // count falls back to its default of 0.
            Select("", table);
            _fields = "*";
        }

        public void Start_Update(string table)
        {
            _type = SQLStatement.StatementType.Update;
            _table = table;
        }

        public void Start_Insert(string table)
        {
            _type = SQLStatement.StatementType.Insert;
            _table = table;
        }

        public void Start_Delete(string table)
        {
            _type = SQLStatement.StatementType.Delete;
            _table = table;
        }

        public void AddEqualCondition(string field, int value)
        {
            // The int is written unquoted, for example [nID] = 5.
            _conditions.Add("[" + field + "] = " + value);
        }

        public void AddEqualCondition(string field, string value)
        {
            // Literal quotes the value, so "O'Neil" becomes [f] = 'O''Neil', and a null value is
            // written as = NULL.
            _conditions.Add("[" + field + "] = " + Literal(value));
        }

        public void AndToAllWhere(string where)
        {
            // Blank or whitespace-only input is ignored. The parentheses keep an OR inside the
            // expression from binding to the neighbouring AND terms: "a=1 OR b=2" becomes (a=1 OR
            // b=2).
            if (!string.IsNullOrWhiteSpace(where))
            {
                _conditions.Add("(" + where + ")");
            }
        }

        public void Sort(string field, OrderDirection direction)
        {
            // Each call replaces the previous sort, so only one field is sorted. Any direction
            // other than Descending gives ASC, and only the SELECT form uses this text.
            _orderBy = " ORDER BY [" + field + "]" + (direction == OrderDirection.Descending ? " DESC" : " ASC");
        }

        public void AddUpdateSet(string field, int value)
        {
            AddSet(field, value.ToString());
        }

        public void AddUpdateSet(string field, string value)
        {
            AddSet(field, Literal(value));
        }

        public void AddInsertField(string field, int value)
        {
            AddSet(field, value.ToString());
        }

        public void AddInsertField(string field, string value)
        {
            AddSet(field, Literal(value));
        }

        public void AddInsertField(string field, bool value)
        {
            // A bool is stored as 1 or 0.
            AddSet(field, value ? "1" : "0");
        }

        public void FinishInsert()
        {
            // For fields a and b with values 1 and 'x', this builds INSERT INTO [t] ([a], [b])
            // VALUES (1, 'x'). Conditions and sort order are not part of an INSERT.
            _insertSQL = "INSERT INTO [" + _table + "] ([" + string.Join("], [", _setFields) + "]) VALUES (" + string.Join(", ", _setValues) + ")";
        }

        public string GetSQL()
        {
            // The WHERE part is built before the kind is checked. The INSERT case does not use it.
            string where = _conditions.Count > 0 ? " WHERE " + string.Join(" AND ", _conditions) : "";
            switch (_type)
            {
                case SQLStatement.StatementType.Insert:
                    // Returns the text saved by FinishInsert, so fields added after that call are
                    // not in it.
                    return _insertSQL;
                case SQLStatement.StatementType.Update:
                    var sets = new List<string>();
                    // Pairs each field with the value at the same index.
                    for (int i = 0; i < _setFields.Count; i++)
                    {
                        sets.Add("[" + _setFields[i] + "] = " + _setValues[i]);
                    }
                    return "UPDATE [" + _table + "] SET " + string.Join(", ", sets) + where;
                case SQLStatement.StatementType.Delete:
                    return "DELETE FROM [" + _table + "]" + where;
                default:
                    // The default branch covers Select and any other kind, and it is the only one
                    // that uses _top and _orderBy.
                    return "SELECT " + (_top > 0 ? "TOP " + _top + " " : "") + _fields + " FROM [" + _table + "]" + where + _orderBy;
            }
        }

        public override string ToString()
        {
            return GetSQL();
        }

        private void AddSet(string field, string literal)
        {
            _setFields.Add(field);
            _setValues.Add(literal);
        }

        private static string Literal(string value)
        {
            // Doubling each single quote is how SQL Server escapes a quote inside a string
            // literal.
            return value == null ? "NULL" : "'" + value.Replace("'", "''") + "'";
        }
    }
}
