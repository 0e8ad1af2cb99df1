using System.IO;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    public partial class VNProject
    {
        /// <summary>Whether tblProjectFeatures gives the project this feature.</summary>
        public bool SupportsFeature(ProjectFeature feature)
        {
            var sql = new SQLStatementBuilder();
            sql.Select("nFeature", "tblProjectFeatures");
            sql.AddEqualCondition("nProjectID", ID);
            sql.AddEqualCondition("nFeature", (int)feature);
            return Session.DataStore(VNDataStore.DataStoreType.Definition).ExecuteScalar(sql) != null;
        }

        /// <summary>The project's folder of temporary data files (such as attachments).</summary>
        public string DataFilesTempLocation
        {
            get => Path.Combine(Path.GetTempPath(), "census-datafiles", ID.ToString());
        }
    }

    public partial class ProjectRecords
    {
        /// <summary>A new record (a row of the project's main table) with these values; its ID.</summary>
        public int Add(FieldValueCollection values)
        {
            VNDataStore store = _project.DataStore(_project.TableDSType);
            int id = store.ExecuteScalar("SELECT MAX([" + DBTable.DEFAULT_FLD_ID + "]) FROM [" + _project.Table + "]").IfNullL() + 1;
            store.ExecuteNonQuery("INSERT INTO [" + _project.Table + "] ([" + DBTable.DEFAULT_FLD_ID + "]) VALUES (" + id + ")");
            Update(new[] { id }, values);
            return id;
        }
    }
}
