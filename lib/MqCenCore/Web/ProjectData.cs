/*
 * Extends the project, its records and its field values with query, lookup and JSON helpers.
 * ProjectRecords.Get reads a saved query row through ProjectQueries.Row and takes its field list
 * from a layout or from that query. It turns each field ID into an aliased column and runs the
 * SELECT through VNProject.ExecuteQuery on the main table's store. VNDataTable and VNString then
 * turn such results into lists of dictionaries and JSON text. DtsRecord reads values with one
 * scalar query per field and writes them back through Project.Records.Update. Open and Close
 * connect and release only the project's own stores.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CyneZo;
using MqDBTools404;
using MqUtilsNET;
using Newtonsoft.Json;

namespace MqCenCore
{
    public partial class VNProject
    {
        /// <summary>Every data store of the project, its own before the session's.</summary>
        public VNDataStoreCollection VNDataStores
        {
            // Builds a new collection on every read; DataStore is called twice for each type, and
            // types for which it returns null are left out.
            get
            {
                var stores = new VNDataStoreCollection();
                // Enum.GetValues yields the values in ascending order of their underlying numbers,
                // so the collection is filled in that order.
                foreach (VNDataStore.DataStoreType type in Enum.GetValues(typeof(VNDataStore.DataStoreType)))
                {
                    if (DataStore(type) != null)
                    {
                        stores.Add(type, DataStore(type));
                    }
                }
                return stores;
            }
        }

        public ProjectQueries Queries
        {
            // Each read wraps this project in a fresh ProjectQueries, which holds nothing but the
            // project reference.
            get => new ProjectQueries(this);
        }

        /// <summary>Runs the SQL in the data store of the project's main table.</summary>
        public DataSet ExecuteQuery(string sql)
        {
            // Only the store of TableDSType is used, so the SQL must name tables held there.
            return DataStore(TableDSType).ExecuteQuery(sql);
        }

        /// <summary>Connects the project's own data stores.</summary>
        public void Open()
        {
            // The same rc is passed to every store and is never read after the loop.
            cenDSConnectionReturnEnum rc = cenDSConnectionReturnEnum.cenDSConnectionOK;
            // Walks only _dataStores, not the session's stores that VNDataStores may also list.
            foreach (VNDataStore ds in _dataStores.Values)
            {
                ds.MQDataStore.GetConnection(ref rc);
            }
        }

        public void Close()
        {
            foreach (VNDataStore ds in _dataStores.Values)
            {
                ds.MQDataStore.Close();
            }
        }
    }

    /// <summary>
    /// The saved queries of a project (tblQueries in its project data store: a where clause and the field IDs to list).
    /// </summary>
    public class ProjectQueries
    {
        private readonly VNProject _project;

        internal ProjectQueries(VNProject project)
        {
            _project = project;
        }

        public bool Exists(int queryID)
        {
            // Existence is judged by a positive nID in the fetched row, so a query stored with an
            // nID of 0 or less counts as missing.
            return Row(queryID).GetL("nID") > 0;
        }

        internal VNDataRow Row(int queryID)
        {
            // queryID is an int, so only digits are appended to the SQL; the row always comes from
            // the ProjectDb store.
            return _project.DataStore(VNDataStore.DataStoreType.ProjectDb).GetRow("SELECT * FROM [tblQueries] WHERE [nID] = " + queryID);
        }
    }

    public class SLQueryInfo
    {
        public int QueryID { get; set; }
        /// <summary>A layout (tblLayouts) whose fields are listed instead of the query's.</summary>
        public int LayoutID { get; set; }
    }

    public static class MqQueryEngine
    {
        /// <summary>How the columns of a query's result are named.</summary>
        public enum FieldAliasTemplateEnum
        {
            /// <summary>
            /// Get uses the column name for FieldName and the numeric ID for FieldID; any other
            /// value gets the caption.
            /// </summary>
            FieldName = 1,
            FieldID = 2,
            FieldCaption = 3
        }
    }

    public partial class ProjectRecords
    {
        public DtsRecord GetRecord(int id)
        {
            // The ID is not checked against the table; the record is only a project and ID pair.
            return new DtsRecord(_project, id);
        }

        public bool Delete(int[] ids)
        {
            // A null or empty list runs no SQL and still reports success.
            if (ids == null || ids.Length == 0)
            {
                return true;
            }
            // All IDs go into one IN list, e.g. {3, 7} gives "IN (3,7)"; true is returned whatever
            // the number of rows deleted.
            _project.DataStore(_project.TableDSType).ExecuteNonQuery("DELETE FROM [" + _project.Table + "] WHERE [" + DBTable.DEFAULT_FLD_ID + "] IN (" + string.Join(",", ids) + ")");
            return true;
        }

        /// <summary>The records that the query selects, with the query's (or the layout's) fields named as the template says.</summary>
        public DataTable Get(SLQueryInfo queryInfo, MqQueryEngine.FieldAliasTemplateEnum alias)
        {
            // The query row is read even when a layout supplies the fields, because the where
            // clause always comes from the query.
            VNDataRow query = _project.Queries.Row(queryInfo.QueryID);
            string fields = queryInfo.LayoutID > 0
                ? _project.DataStore(VNDataStore.DataStoreType.ProjectDb).GetRow("SELECT * FROM [tblLayouts] WHERE [nID] = " + queryInfo.LayoutID).Get("tFields")
                : query.Get("tFields");
            string where = query.Get("tWhere");
            var columns = new List<string>();
            // tFields holds field IDs separated by commas; an ID the project doesn't know is
            // skipped, so "5,12" without field 12 yields one column.
            foreach (string id in fields.Split(','))
            {
                Field f = _project.Fields.GetField(id.IfNullL());
                if (f != null)
                {
                    // For a field named tTitle with caption Title, FieldCaption gives "[tTitle] AS
                    // [Title]" and FieldID gives "[tTitle] AS [" followed by its ID and "]".
                    columns.Add("[" + f.Name + "] AS [" + (alias == MqQueryEngine.FieldAliasTemplateEnum.FieldName ? f.Name : alias == MqQueryEngine.FieldAliasTemplateEnum.FieldID ? f.ID.ToString() : f.Caption) + "]");
                }
            }
            // An empty where adds no WHERE clause; rows are sorted by the default ID field and
            // only the first result table is returned.
            return _project.ExecuteQuery("SELECT " + string.Join(", ", columns) + " FROM [" + _project.Table + "]" + (where == "" ? "" : " WHERE " + where) + " ORDER BY [" + DBTable.DEFAULT_FLD_ID + "]").Tables[0];
        }

        /// <summary>The first record whose value of one of the fields (tried in order) is the key; null if none.</summary>
        public DtsRecord FindFirstWithAnyKey(string key, int[] fieldIDs)
        {
            // Fields are tried in the given order and the first one with a match wins; unknown
            // field IDs are skipped.
            foreach (int fieldID in fieldIDs)
            {
                Field field = _project.Fields.GetField(fieldID);
                if (field != null)
                {
                    var sql = new SQLStatementBuilder();
                    sql.Select(DBTable.DEFAULT_FLD_ID, field.Table, 1);
                    sql.AddEqualCondition(field.Name, key);
                    // Each field is searched in its own table and store; a null result moves on to
                    // the next field.
                    object id = _project.DataStore(field.TableDSType).ExecuteScalar(sql);
                    if (id != null)
                    {
                        return new DtsRecord(_project, id.IfNullL());
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// One record of a project.
    /// </summary>
    public class DtsRecord
    {
        public DtsRecord(VNProject project, int id)
        {
            Project = project;
            ID = id;
        }

        public VNProject Project { get; }
        public int ID { get; }

        public FieldValueCollection FieldValuesToSave()
        {
            return new FieldValueCollection(Project);
        }

        public bool Update(FieldValueCollection values)
        {
            return Project.Records.Update(new[] { ID }, values);
        }

        /// <summary>The record's values of the fields.</summary>
        public FieldValueCollection GetFieldValues(int[] fieldIDs)
        {
            // Runs one scalar query per known field, each against that field's own table and
            // store; unknown IDs are skipped, so the collection can hold fewer values than
            // fieldIDs.
            var values = new FieldValueCollection(Project);
            foreach (int fieldID in fieldIDs)
            {
                Field field = Project.Fields.GetField(fieldID);
                if (field != null)
                {
                    var sql = new SQLStatementBuilder();
                    sql.Select(field.Name, field.Table);
                    sql.AddEqualCondition(DBTable.DEFAULT_FLD_ID, ID);
                    object value = Project.DataStore(field.TableDSType).ExecuteScalar(sql);
                    // A database null is stored as a plain null.
                    values.Add(new DeclaredDtsField(field.ID, field.Name), value is DBNull ? null : value);
                }
            }
            return values;
        }
    }

    public partial class FieldValueCollection
    {
        /// <summary>Adds values by field ID.</summary>
        public void Add(Dictionary<string, string> values)
        {
            // A null dictionary is treated as empty; keys are field IDs as text.
            foreach (KeyValuePair<string, string> value in values ?? new Dictionary<string, string>())
            {
                Add(value.Key, value.Value);
            }
        }

        /// <summary>The values as an SQL condition on their fields' columns.</summary>
        public string ToStringIDs()
        {
            var conditions = new List<string>();
            foreach (KeyValuePair<DeclaredDtsField, object> v in Values)
            {
                // Each value becomes "[Name] = 'value'" with single quotes doubled, so a tCity of
                // O'Hare gives "[tCity] = 'O''Hare'"; an empty collection yields "".
                conditions.Add("[" + v.Key.Name + "] = '" + v.Value.IfNull().Replace("'", "''") + "'");
            }
            return string.Join(" AND ", conditions);
        }

        /// <summary>The values by field ID, GID or caption.</summary>
        public Dictionary<string, object> ToJSON(DtsFieldDef.JSONPropertyMapping mapping)
        {
            var json = new Dictionary<string, object>();
            foreach (KeyValuePair<DeclaredDtsField, object> value in Values)
            {
                Field field = Project.Fields.GetField(value.Key.ID);
                // The indexer overwrites, so two fields with the same caption (or GID) leave only
                // the later value.
                json[mapping == DtsFieldDef.JSONPropertyMapping.ID ? value.Key.ID.ToString() : mapping == DtsFieldDef.JSONPropertyMapping.GID ? field.GID : field.Caption] = value.Value;
            }
            return json;
        }
    }

    /// <summary>
    /// A data table as JSON: a list of rows, each by column name.
    /// </summary>
    public class VNDataTable
    {
        private readonly DataTable _table;

        public VNDataTable(DataTable table)
        {
            _table = table;
        }

        public List<Dictionary<string, object>> ToJSON(int maxRecords)
        {
            var rows = new List<Dictionary<string, object>>();
            // maxRecords caps the row count: int.MaxValue takes all rows, and 0 or less gives an
            // empty list.
            for (int i = 0; i < maxRecords && i < _table.Rows.Count; i++)
            {
                DataRow r = _table.Rows[i];
                var row = new Dictionary<string, object>();
                foreach (DataColumn c in _table.Columns)
                {
                    // Database nulls become plain nulls, so they serialize as JSON null.
                    row.Add(c.ColumnName, r[c] is DBNull ? null : r[c]);
                }
                rows.Add(row);
            }
            return rows;
        }
    }

    public static class VNString
    {
        public static string JSON_Serialize(object value)
        {
            // Uses Newtonsoft's default settings.
            return JsonConvert.SerializeObject(value);
        }
    }
}
