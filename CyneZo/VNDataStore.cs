/*
 * Wraps one CMqDataStore and runs SQL on the connection it hands out. ExecuteQuery copies an ADODB
 * recordset into a DataSet with one table, ExecuteScalar and Execute_GetIDs read only the first
 * column, and ExecuteNonQuery returns the affected row count. Every overload that takes a
 * SQLStatementBuilder renders it with GetSQL first. VNDataRow reads columns and folds a missing
 * row or column into an empty value, VNDataStoreCollection maps store kinds to stores, and
 * VNSystemRelationshipObject tests whether a row exists through the builder and ExecuteQuery. Only
 * ExecuteQuery catches exceptions; the other methods let them reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MqDBTools404;
using MqUtilsNET;

namespace CyneZo
{
    /// <summary>
    /// Runs SQL in one data store and hands the results back as DataSets.
    /// </summary>
    public class VNDataStore
    {
        /// <summary>
        /// Apart from None, each value is a distinct power of two from 1 to 64.
        /// </summary>
        public enum DataStoreType
        {
            None = 0,
            ProjectDb = 1,
            MQSys = 2,
            Users = 4,
            Action = 8,
            UserFieldSystem = 16,
            DSWeb = 32,
            Definition = 64
        }

        public VNDataStore(CMqDataStore mqDataStore)
        {
            MQDataStore = mqDataStore;
        }

        public CMqDataStore MQDataStore { get; }

        public string DatabaseName
        {
            get => MQDataStore.DatabaseName;
        }

        public string DatabaseFullName
        {
            get => MQDataStore.DatabaseName;
        }

        public cenDSProviderType ProviderType
        {
            get => MQDataStore.ProviderType;
        }

        private ADODB.Recordset Execute(string sql)
        {
            // The return code is passed by reference, but its value after the call is not checked
            // here.
            cenDSConnectionReturnEnum returnCode = cenDSConnectionReturnEnum.cenDSConnectionOK;
            // The affected-row count is discarded; only the recordset is returned.
            return MQDataStore.GetConnection(ref returnCode).Execute(sql, out object recordsAffected);
        }

        /// <summary>
        /// The rows that the SQL selects; null if it fails.
        /// </summary>
        public DataSet ExecuteQuery(string sql, bool logErrors = true)
        {
            // Declared outside the try block so that finally can close a recordset that failed
            // partway through being read.
            ADODB.Recordset rs = null;
            try
            {
                rs = Execute(sql);
                var table = new DataTable();
                for (int i = 0; i < rs.Fields.Count; i++)
                {
                    // Columns are added in recordset order, which lets row[i] at the copy step
                    // match field i.
                    table.Columns.Add(rs.Fields[i].Name, rs.Fields[i].Type);
                }
                // Reads forward until EOF, so a query with no rows gives a table with columns but
                // no rows.
                for (; !rs.EOF; rs.MoveNext())
                {
                    DataRow row = table.NewRow();
                    for (int i = 0; i < rs.Fields.Count; i++)
                    {
                        row[i] = rs.Fields[i].Value;
                    }
                    table.Rows.Add(row);
                }
                var dataSet = new DataSet();
                dataSet.Tables.Add(table);
                return dataSet;
            }
            catch (Exception ex)
            {
                // Passing false lets a caller probe a query without writing to the event log. Null
                // is returned either way.
                if (logErrors)
                {
                    MqEventLog.LogError("VNDataStore.ExecuteQuery, SQL: " + sql + "\n" + ex.Message);
                }
                // Callers must check for null, as GetRow and ExistsInDB do.
                return null;
            }
            finally
            {
                if (rs != null)
                {
                    // Runs on both success and failure, so the recordset is closed on every path
                    // where it was opened.
                    rs.Close();
                }
            }
        }

        public DataSet ExecuteQuery(SQLStatementBuilder sql)
        {
            return ExecuteQuery(sql.GetSQL());
        }

        /// <summary>
        /// The first value that the SQL selects, or null.
        /// </summary>
        public object ExecuteScalar(string sql)
        {
            ADODB.Recordset rs = Execute(sql);
            // Returns null when there are no columns or no rows. Otherwise it returns the first
            // field of the first row.
            return rs.Fields.Count == 0 || rs.EOF ? null : rs.Fields[0].Value;
        }

        public object ExecuteScalar(SQLStatementBuilder sql)
        {
            return ExecuteScalar(sql.GetSQL());
        }

        public int ExecuteNonQuery(string sql)
        {
            cenDSConnectionReturnEnum returnCode = cenDSConnectionReturnEnum.cenDSConnectionOK;
            MQDataStore.GetConnection(ref returnCode).Execute(sql, out object recordsAffected);
            // Converts the out value from Execute into the affected-row count.
            return Convert.ToInt32(recordsAffected);
        }

        public int ExecuteNonQuery(SQLStatementBuilder sql)
        {
            return ExecuteNonQuery(sql.GetSQL());
        }

        /// <summary>
        /// The first column of every row that the SQL selects.
        /// </summary>
        public int[] Execute_GetIDs(string sql)
        {
            var ids = new List<int>();
            for (ADODB.Recordset rs = Execute(sql); !rs.EOF; rs.MoveNext())
            {
                // Each row contributes its first column, converted through IfNullL.
                ids.Add(rs.Fields[0].Value.IfNullL());
            }
            return ids.ToArray();
        }

        public VNDataRow GetRow(string sql)
        {
            DataSet ds = ExecuteQuery(sql);
            // A failed or empty query gives a VNDataRow over null, whose reads then return empty
            // values.
            return new VNDataRow(ds != null && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null);
        }

        public DBTable GetTable(string tableName)
        {
            return new DBTable(this, tableName);
        }
    }

    public class VNDataStoreCollection
    {
        /// <summary>
        /// Keyed by the int value of DataStoreType. Adding the same type again replaces the stored
        /// entry.
        /// </summary>
        private readonly Dictionary<int, VNDataStore> _dataStores = new Dictionary<int, VNDataStore>();

        public void Add(VNDataStore.DataStoreType type, VNDataStore dataStore)
        {
            _dataStores[(int)type] = dataStore;
        }

        public VNDataStore Get(int type)
        {
            // An unknown type gives null rather than throwing.
            return _dataStores.TryGetValue(type, out VNDataStore ds) ? ds : null;
        }
    }

    /// <summary>
    /// Null-safe reads of a data row's columns; a missing row or column gives the type's empty value.
    /// </summary>
    public class VNDataRow
    {
        /// <summary>
        /// May be null, because GetRow passes null when the query found no row.
        /// </summary>
        private readonly DataRow _row;

        public VNDataRow(DataRow row)
        {
            _row = row;
        }

        public string Get(string column)
        {
            return Get(_row, column);
        }

        public int GetL(string column)
        {
            return GetL(_row, column);
        }

        private static object Value(DataRow row, string column)
        {
            // Both a missing row and an unknown column give null, which the IfNull helpers then
            // turn into an empty value.
            return row != null && row.Table.Columns.Contains(column) ? row[column] : null;
        }

        public static string Get(DataRow row, string column)
        {
            return Value(row, column).IfNull();
        }

        public static int GetL(DataRow row, string column)
        {
            return Value(row, column).IfNullL();
        }

        public static bool GetB(DataRow row, string column)
        {
            return Value(row, column).IfNullBoolean();
        }

        public static DateTime GetD(DataRow row, string column)
        {
            object value = Value(row, column);
            // Both null and DBNull become DateTime.MinValue. VNAction.DateLiteral turns MinValue
            // back into NULL when saving.
            return value == null || value is DBNull ? DateTime.MinValue : Convert.ToDateTime(value);
        }
    }

    public static class VNSystemRelationshipObject
    {
        /// <summary>
        /// Whether the table holds a row with both values.
        /// </summary>
        public static bool ExistsInDB(string table, string intField, int intValue, string textField, string textValue, VNDataStore ds)
        {
            var sql = new SQLStatementBuilder();
            // Renders for example SELECT * FROM [t] WHERE [id] = 5 AND [name] = 'x'.
            sql.SelectAll(table);
            sql.AddEqualCondition(intField, intValue);
            sql.AddEqualCondition(textField, textValue);
            DataSet result = ds.ExecuteQuery(sql);
            // A failed query (null) counts as not found.
            return result != null && result.Tables[0].Rows.Count > 0;
        }
    }
}
