/*
 * Wraps one named table in a VNDataStore with schema and lookup helpers: checking whether the
 * table or a column exists, adding or dropping columns, testing whether rows match, and reading
 * single values, IDs, maxima and column counts. Queries come either from SQLStatementBuilder
 * instances or from SQL text built here. In that text, table and column names are bracket-quoted
 * through EscapeIdentifier and string literals are quoted through EscapeLiteral. Most public
 * methods catch exceptions, log them through MqEventLog and return a fallback (false, null, 0 or
 * ID_NotFound) instead of throwing, so callers must check what comes back. Builders passed in by
 * callers are changed in place, because their select or delete part is set to this table.
 */
using System;
using System.Data;
using System.Diagnostics;
using MqUtilsNET;

namespace CyneZo
{
    ///<summary>
    /// Class for rapid development with VNDataStore.
    ///</summary>
    public class DBTable
    {
        /// <summary>
        /// Data store that runs every query for this table; set once by the constructor.
        /// </summary>
        private VNDataStore _ds;
        /// <summary>
        /// Table name, passed unquoted to builders and log text, bracket-quoted in ALTER TABLE, and
        /// used as a string literal in information_schema lookups.
        /// </summary>
        private string _tableName;

        /// <summary>
        /// Column that RecordExists(SQLStatementBuilder, out int) selects as the record ID.
        /// </summary>
        public const string DEFAULT_FLD_ID = "nID";
        /// <summary>
        /// Sentinel ID reported when no row matches or the lookup fails.
        /// </summary>
        public const int ID_NotFound = -5555;

        public DBTable(VNDataStore ds, string tableName)
        {
            _ds = ds;
            _tableName = tableName;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' SQL literal, e.g. O'Brien
        /// becomes O''Brien; null stays null.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Doubles closing brackets so the name can sit inside [...], e.g. a]b becomes a]]b; null
        /// stays null.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name?.Replace("]", "]]");
        }

        /// <summary>
        /// Determine whether the passed field name exists in the data table.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public bool FieldExists(string fieldName)
        {
            var found = false;
            SQLStatementBuilder sql = new SQLStatementBuilder();
            // Asks for the field with a row limit of 1 and then checks the returned table's column
            // list. The answer therefore comes from the shape of the result, not from row data, so
            // an empty table still reports the column when it comes back.
            sql.Select(fieldName, _tableName, 1);
            DataSet ds = _ds.ExecuteQuery(sql.ToString(), false);
            if (ds != null)
            {
                if (ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Columns.Contains(fieldName))
                    {
                        found = true;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Determine if the data table exists.
        /// </summary>
        /// <returns></returns>
        public bool Exists()
        {
            var exists = false;
            try
            {
                // The CASE wrapper yields a single integer, 1 or 0, so the scalar can be cast to
                // int directly; only the table name is matched, escaped as a literal.
                var tableCheckSQL = "SELECT case when exists((select * from information_schema.tables where table_name = '" + EscapeLiteral(_tableName) + "')) then 1 else 0 end";
                exists = (int)_ds.ExecuteScalar(tableCheckSQL) == 1;
            }
            catch (Exception ex)
            {
                // Any failure, including the cast, is logged and reported as the table not
                // existing.
                MqEventLog.LogError(ex);
            }
            return exists;
        }

        /// <summary>
        /// Builds one column clause for ALTER TABLE ADD. For example, a Text field named Notes with
        /// size 50 gives ' [Notes] ' plus the SQL type name from DataTypeConverter plus ' (50)';
        /// only Text and Password get the size suffix here.
        /// </summary>
        private string GetSQLFieldDefinition(string fieldName, DataType dataType, int dataSize)
        {
            var dataTypeDefinition = DataTypeConverter.ConvertToSQLName(dataType, dataSize);
            if (dataType == DataType.Text || dataType == DataType.Password)
            {
                dataTypeDefinition += " (" + dataSize + ")";
            }

            string defaultDefinition = "";
            // Boolean columns are NOT NULL with default 0; the default gives rows already in the
            // table a value, so the column can be added without leaving nulls.
            if (dataType == DataType.Boolean)
            {
                defaultDefinition += " DEFAULT '0' ";
                defaultDefinition += " NOT NULL";
            }
            
            string fieldDefinitionSQL = " [" + EscapeIdentifier(fieldName) + "] " + dataTypeDefinition + defaultDefinition;
            return fieldDefinitionSQL;
        }

        /// <summary>
        /// Add the passed field to the data table if it is not there yet.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="dataType"></param>
        /// <param name="dataSize"></param>
        public bool AddField(string fieldName, DataType dataType, int dataSize)
        {
            var fieldAdded = false;
            try
            {
                // A null or empty name skips all work and returns false.
                if (!string.IsNullOrEmpty(fieldName))
                {
                    // Adding only when FieldExists says no makes the call repeatable; an existing
                    // column is reported as success without checking its type or size.
                    if (!FieldExists(fieldName))
                    {
                        var addSQL = "ALTER TABLE [" + EscapeIdentifier(_tableName) + "] ADD " + GetSQLFieldDefinition(fieldName, dataType, dataSize);
                        // ExecuteScalar runs the DDL; its result is ignored.
                        _ds.ExecuteScalar(addSQL);

                        MqEventLog.LogInformation("DBTable.AddField, Field: [" + fieldName + "] added with: " + addSQL, MqEventLog.EventLogLevel.ApplicationInformation);
                        fieldAdded = true;
                    }
                    else
                    {
                        // Already there.
                        fieldAdded = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and give false, the same as an empty name.
                MqEventLog.LogError("DBTable.AddField:" + ex);
            }
            return fieldAdded;
        }

        /// <summary>
        /// Remove the passed field from the data table if it is there.
        /// </summary>
        /// <param name="fieldName"></param>
        public bool DeleteField(string fieldName)
        {
            var fieldDeleted = false;
            try
            {
                // As in AddField, a null or empty name returns false and a column that is already
                // absent counts as success.
                if (!string.IsNullOrEmpty(fieldName))
                {
                    if (FieldExists(fieldName))
                    {
                        // Both table and column are bracket-quoted with any closing bracket
                        // doubled.
                        var deleteSQL = "ALTER TABLE [" + EscapeIdentifier(_tableName) + "] DROP COLUMN [" + EscapeIdentifier(fieldName) + "] ";
                        _ds.ExecuteScalar(deleteSQL);
                        MqEventLog.LogInformation("DBTable.DeleteField, Field: [" + fieldName + "] deleted with: " + deleteSQL, MqEventLog.EventLogLevel.ApplicationInformation);

                        fieldDeleted = true;
                    }
                    else
                    {
                        // Not there.
                        fieldDeleted = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return fieldDeleted;
        }

        /// <summary>
        /// Fast record existance.
        /// </summary>
        /// <param name="idToSearch"></param>
        /// <param name="fieldNameToSearchIn"></param>
        /// <returns></returns>
        public bool RecordExists(int idToSearch, string fieldNameToSearchIn)
        {
            var found = false;
            try
            {
                // Selects the search column itself, filtered by equality to the ID, then compares
                // the returned scalar with the ID. A null scalar or a different value gives false;
                // e.g. idToSearch 12 is found only when the scalar converts to 12.
                SQLStatementBuilder selectSQL = new SQLStatementBuilder();
                selectSQL.Select(fieldNameToSearchIn, _tableName);
                selectSQL.AddEqualCondition(fieldNameToSearchIn, idToSearch);
                var foundID = _ds.ExecuteScalar(selectSQL);
                if (foundID != null)
                {
                    if (Convert.ToInt32(foundID) == idToSearch) found = true;
                }
            }
            catch (Exception ex)
            {
                // The captured stack trace is logged with the table name so the call path that hit
                // the failure can be traced.
                StackTrace stack = new StackTrace();

                MqEventLog.LogError("DBTable.RecordExists, Table: " + _tableName + "\nStack:" + stack);
                MqEventLog.LogError(ex);
            }
            return found;
        }

        /// <summary>
        /// Sets the caller's builder to select nID from this table and reads the first value as the
        /// ID, so reusing the builder afterwards runs this select. An ID of 0 counts as no match
        /// and, like any failure, leaves foundRecordID at ID_NotFound (-5555).
        /// </summary>
        public bool RecordExists(SQLStatementBuilder sqlWhere, out int foundRecordID)
        {
            bool found = false;
            foundRecordID = ID_NotFound;
            try
            {
                sqlWhere.Select(DEFAULT_FLD_ID, _tableName);
                // IfNullL turns the scalar into an int; a result of 0 is taken to mean no row
                // matched.
                foundRecordID = _ds.ExecuteScalar(sqlWhere).IfNullL();
                if (foundRecordID != 0)
                {
                    found = true;
                }
                else
                {
                    foundRecordID = ID_NotFound;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return found;
        }

        /// <summary>
        /// Unlike the nID overload, this one fetches every column of the matching rows with
        /// ExecuteQuery and only counts them; the caller's builder is again changed to select from
        /// this table.
        /// </summary>
        public bool RecordExists(SQLStatementBuilder sqlWhere)
        {
            bool found = false;
            try
            {
                sqlWhere.SelectAll(_tableName);
                DataSet dst = _ds.ExecuteQuery(sqlWhere);
                // A null result set or a missing first table throws here, which is logged and
                // gives false.
                DataTable records = dst.Tables[0];
                if (records.Rows.Count > 0)
                {
                    found = true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return found;
        }

        /// <summary>
        /// Ability to check record existance of string fields.
        /// </summary>
        /// <param name="fieldNameToSearchIn"></param>
        /// <param name="valueToSearch"></param>
        /// <returns></returns>
        public bool RecordExists(string fieldNameToSearchIn, string valueToSearch, out int foundRecordID)
        {
            var found = false;
            // Starts at -1, but the inner overload resets it to ID_NotFound first, so -1 only
            // remains if building the condition throws.
            foundRecordID = -1;
            try
            {
                SQLStatementBuilder sqlStatement = new SQLStatementBuilder();
                // Builds an equality condition on the given column and delegates, so the returned
                // ID comes from the nID column, not from fieldNameToSearchIn.
                sqlStatement.AddEqualCondition(fieldNameToSearchIn, valueToSearch);
                found = RecordExists(sqlStatement, out foundRecordID);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return found;
        }

        /// <summary>
        /// Ability to check record existance of string fields.
        /// </summary>
        /// <param name="fieldNameToSearchIn"></param>
        /// <param name="valueToSearch"></param>
        /// <returns></returns>
        public bool RecordExists(string fieldNameToSearchIn, string valueToSearch)
        {
            // Same lookup as the overload above, with the found ID discarded.
            var foundRecordID = -1;
            return RecordExists(fieldNameToSearchIn, valueToSearch, out foundRecordID);
        }

        /// <summary>
        /// For getting maximum values, similar to SQL server MAX().
        /// </summary>
        /// <param name="fieldForMax"></param>
        /// <returns></returns>
        public int GetMax(string fieldForMax, string where)
        {
            var foundMax = 0;
            try
            {
                SQLStatementBuilder sql = new SQLStatementBuilder();
                // Emulates MAX by selecting the field limited to one row, adding the caller's
                // where text to all conditions and sorting descending. For example, values 3, 9
                // and 5 sort with 9 first, and that single value is returned.
                sql.Select(fieldForMax, _tableName, 1);
                sql.AndToAllWhere(where);
                sql.Sort(fieldForMax, OrderDirection.Descending);
                // The scalar becomes an int via IfNullL; a failure leaves 0.
                foundMax = _ds.ExecuteScalar(sql).IfNullL();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return foundMax;
        }
        
        /// <summary>
        /// Ability to get a record value from a data table.
        /// </summary>
        /// <param name="idToSearch"></param>
        /// <param name="fieldNameToSearchIn"></param>
        /// <param name="fieldNameToReturn"></param>
        /// <returns></returns>
        public object GetRecordValue(int idToSearch, string fieldNameToSearchIn, string fieldNameToReturn)
        {
            // Returns the first matching row's value as the data store returns it, or null when
            // the query throws; conversion is left to the caller.
            object retValue = null;
            try
            {
                SQLStatementBuilder selectSQL = new SQLStatementBuilder();
                selectSQL.Select(fieldNameToReturn, _tableName);
                selectSQL.AddEqualCondition(fieldNameToSearchIn, idToSearch);
                retValue = _ds.ExecuteScalar(selectSQL);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return retValue;
        }

        /// <summary>
        /// Ability to get a record ID from a data table.
        /// </summary>
        /// <param name="fieldNameToSearchIn"></param>
        /// <param name="searchValue"></param>
        /// <param name="fieldNameToReturn"></param>
        /// <returns></returns>
        public int GetRecordID(string fieldNameToSearchIn, string searchValue, string fieldNameToReturn)
        {
            // Starts at ID_NotFound, which stays when no value comes back or the query throws.
            var retValue = ID_NotFound;
            try
            {
                SQLStatementBuilder selectSQL = new SQLStatementBuilder();
                selectSQL.Select(fieldNameToReturn, _tableName);
                selectSQL.AddEqualCondition(fieldNameToSearchIn, searchValue);
                var foundID = _ds.ExecuteScalar(selectSQL);
                if (foundID != null)
                {
                    // The found value is converted with IfNullL, so the returned column is
                    // expected to hold integers.
                    retValue = foundID.IfNullL();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return retValue;
        }

        public int GetColumnCount()
        {
            var count = 0;
            try
            {
                // Counts the table's columns in information_schema by table name. The return
                // inside try means the local count is only returned after a logged failure.
                var fieldDefinitionSQL = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS where table_name = '" + EscapeLiteral(_tableName) + "'";
                return _ds.ExecuteScalar(fieldDefinitionSQL).IfNullL();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return count;
        }

        /// <summary>
        /// Delete the matching records from the data table.
        /// </summary>
        /// <param name="sqlWhere"></param>
        public void DeleteRecord(SQLStatementBuilder sqlWhere)
        {
            try
            {
                // Turns the caller's builder into a DELETE on this table, so every row matching
                // its conditions is removed. Errors are logged and not thrown, so the caller
                // cannot tell whether anything was deleted.
                sqlWhere.Start_Delete(_tableName);
                _ds.ExecuteNonQuery(sqlWhere);

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
