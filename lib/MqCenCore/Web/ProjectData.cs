using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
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
            get
            {
                var stores = new VNDataStoreCollection();
                foreach (VNDataStore.DataStoreType type in Enum.GetValues(typeof(VNDataStore.DataStoreType)))
                {
                    if (DataStore(type) != null) stores.Add(type, DataStore(type));
                }
                return stores;
            }
        }

        public ProjectQueries Queries => new ProjectQueries(this);

        /// <summary>Runs the SQL in the data store of the project's main table.</summary>
        public DataSet ExecuteQuery(string sql) => DataStore(TableDSType).ExecuteQuery(sql);

        /// <summary>Connects the project's own data stores.</summary>
        public void Open()
        {
            var rc = cenDSConnectionReturnEnum.cenDSConnectionOK;
            foreach (var ds in _dataStores.Values) ds.MQDataStore.GetConnection(ref rc);
        }

        public void Close()
        {
            foreach (var ds in _dataStores.Values) ds.MQDataStore.Close();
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

        public bool Exists(int queryID) => Row(queryID).GetL("nID") > 0;

        internal VNDataRow Row(int queryID) => _project.DataStore(VNDataStore.DataStoreType.ProjectDb).GetRow("SELECT * FROM [tblQueries] WHERE [nID] = " + queryID);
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
            FieldName = 1,
            FieldID = 2,
            FieldCaption = 3
        }
    }

    public partial class ProjectRecords
    {
        public DtsRecord GetRecord(int id) => new DtsRecord(_project, id);

        public bool Delete(int[] ids)
        {
            if (ids == null || ids.Length == 0) return true;
            _project.DataStore(_project.TableDSType).ExecuteNonQuery("DELETE FROM [" + _project.Table + "] WHERE [" + DBTable.DEFAULT_FLD_ID + "] IN (" + string.Join(",", ids) + ")");
            return true;
        }

        /// <summary>The records that the query selects, with the query's (or the layout's) fields named as the template says.</summary>
        public DataTable Get(SLQueryInfo queryInfo, MqQueryEngine.FieldAliasTemplateEnum alias)
        {
            var query = _project.Queries.Row(queryInfo.QueryID);
            string fields = queryInfo.LayoutID > 0
                ? _project.DataStore(VNDataStore.DataStoreType.ProjectDb).GetRow("SELECT * FROM [tblLayouts] WHERE [nID] = " + queryInfo.LayoutID).Get("tFields")
                : query.Get("tFields");
            var columns = fields.Split(',').Select(id => _project.Fields.GetField(id.IfNullL())).Where(f => f != null)
                .Select(f => "[" + f.Name + "] AS [" + (alias == MqQueryEngine.FieldAliasTemplateEnum.FieldName ? f.Name : alias == MqQueryEngine.FieldAliasTemplateEnum.FieldID ? f.ID.ToString() : f.Caption) + "]");
            string where = query.Get("tWhere");
            return _project.ExecuteQuery("SELECT " + string.Join(", ", columns) + " FROM [" + _project.Table + "]" + (where == "" ? "" : " WHERE " + where) + " ORDER BY [" + DBTable.DEFAULT_FLD_ID + "]").Tables[0];
        }

        /// <summary>The first record whose value of one of the fields (tried in order) is the key; null if none.</summary>
        public DtsRecord FindFirstWithAnyKey(string key, int[] fieldIDs)
        {
            foreach (var field in fieldIDs.Select(id => _project.Fields.GetField(id)).Where(f => f != null))
            {
                var sql = new SQLStatementBuilder();
                sql.Select(DBTable.DEFAULT_FLD_ID, field.Table, 1);
                sql.AddEqualCondition(field.Name, key);
                var id = _project.DataStore(field.TableDSType).ExecuteScalar(sql);
                if (id != null) return new DtsRecord(_project, id.IfNullL());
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

        public FieldValueCollection FieldValuesToSave() => new FieldValueCollection(Project);

        public bool Update(FieldValueCollection values) => Project.Records.Update(new[] { ID }, values);

        /// <summary>The record's values of the fields.</summary>
        public FieldValueCollection GetFieldValues(int[] fieldIDs)
        {
            var values = new FieldValueCollection(Project);
            foreach (var field in fieldIDs.Select(id => Project.Fields.GetField(id)).Where(f => f != null))
            {
                var sql = new SQLStatementBuilder();
                sql.Select(field.Name, field.Table);
                sql.AddEqualCondition(DBTable.DEFAULT_FLD_ID, ID);
                var value = Project.DataStore(field.TableDSType).ExecuteScalar(sql);
                values.Add(new DeclaredDtsField(field.ID, field.Name), value is DBNull ? null : value);
            }
            return values;
        }
    }

    public partial class FieldValueCollection
    {
        /// <summary>Adds values by field ID.</summary>
        public void Add(Dictionary<string, string> values)
        {
            foreach (var value in values ?? new Dictionary<string, string>()) Add(value.Key, value.Value);
        }

        /// <summary>The values as an SQL condition on their fields' columns.</summary>
        public string ToStringIDs() => string.Join(" AND ", Values.Select(v => "[" + v.Key.Name + "] = '" + v.Value.IfNull().Replace("'", "''") + "'"));

        /// <summary>The values by field ID, GID or caption.</summary>
        public Dictionary<string, object> ToJSON(DtsFieldDef.JSONPropertyMapping mapping)
        {
            var json = new Dictionary<string, object>();
            foreach (var value in Values)
            {
                var field = Project.Fields.GetField(value.Key.ID);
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

        public List<Dictionary<string, object>> ToJSON(int maxRecords) => _table.Rows.Cast<DataRow>().Take(maxRecords)
            .Select(r => _table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c] is DBNull ? null : r[c])).ToList();
    }

    public static class VNString
    {
        public static string JSON_Serialize(object value) => JsonConvert.SerializeObject(value);
    }
}
