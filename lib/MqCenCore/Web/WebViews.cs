using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using CyneZo;
using Entities;
using Entities.Request;
using Entities.Response;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A web view of a project, with its attributes (tblWebViewAttributes in the web data store).
    /// </summary>
    public class WebView
    {
        private readonly VNProject _project;

        public WebView(VNProject project)
        {
            _project = project;
        }

        public int ID { get; set; }
        public WebViewAttributeCollection Attributes
        {
            get => new WebViewAttributeCollection(_project.DataStore(VNDataStore.DataStoreType.DSWeb), ID);
        }
    }

    public class WebViewAttributeCollection
    {
        public enum Attribute
        {
            /// <summary>The SQL of the server fields; %1 stands for the record ID.</summary>
            SrvFldSQL,
            /// <summary>The text of the server fields, each [column] filled from the SQL's row.</summary>
            SrvFldList
        }

        private readonly VNDataStore _ds;
        private readonly int _viewID;

        public WebViewAttributeCollection(VNDataStore ds, int viewID)
        {
            _ds = ds;
            _viewID = viewID;
        }

        public string GetValue(Attribute attribute)
        {
            var sql = new SQLStatementBuilder();
            sql.Select("tValue", "tblWebViewAttributes");
            sql.AddEqualCondition("nViewID", _viewID);
            sql.AddEqualCondition("tName", attribute.ToString());
            return _ds.ExecuteScalar(sql).IfNull();
        }
    }

    public class ViewDisplayPic
    {
        public int ViewID { get; set; }
        public string Path { get; set; }
        public DisplayPic.PathType PathType { get; set; }
    }

    /// <summary>
    /// The picture of a record in a view (tblDisplayPics in the web data store; a picture of view 0 is for every view).
    /// </summary>
    public class DisplayPic
    {
        public enum PathType
        {
            PATH_TYPE_FILE = 1,
            PATH_TYPE_URL = 2
        }

        private readonly VNProject _project;
        private readonly int _recordID;
        private readonly int _viewID;
        private readonly List<ViewDisplayPic> _defaults;

        public DisplayPic(VNProject project, int recordID, int viewID, List<ViewDisplayPic> defaults)
        {
            _project = project;
            _recordID = recordID;
            _viewID = viewID;
            _defaults = defaults;
        }

        /// <summary>The record's picture: an http(s) address, or a file (a relative path is in the app's folder); else the view's default, or null.</summary>
        public ViewDisplayPic Get()
        {
            string path = _project.DataStore(VNDataStore.DataStoreType.DSWeb).GetRow("SELECT * FROM [tblDisplayPics] WHERE [nProjectID] = " + _project.ID +
                " AND [nRecordID] = " + _recordID + " AND [nViewID] IN (0, " + _viewID + ") ORDER BY [nViewID] DESC").Get("tPath");
            if (path == "")
            {
                return _defaults.Find(d => d.ViewID == _viewID);
            }
            bool url = path.StartsWith("http://") || path.StartsWith("https://");
            return new ViewDisplayPic
            {
                ViewID = _viewID,
                PathType = url ? PathType.PATH_TYPE_URL : PathType.PATH_TYPE_FILE,
                Path = url ? path : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path)
            };
        }
    }

    /// <summary>A condition on the choices from the context of the request.</summary>
    public class ContextQuery
    {
    }

    /// <summary>
    /// The choices of a field's choice table (or of the table that TBL and DS name), for the select2 combo.
    /// </summary>
    public class ChoiceListUtils
    {
        private readonly MqCensusSessionCore _session;
        private readonly int _projectID;
        private readonly int _fieldID;

        public ChoiceListUtils(MqCensusSessionCore session, int projectID, int fieldID)
        {
            _session = session;
            _projectID = projectID;
            _fieldID = fieldID;
        }

        /// <summary>{"results":[{"id":..,"text":..}]}; "" when there is no choice table.</summary>
        public string GetJsonForChoiceTable(NameValueCollection qs)
        {
            VNProject project = _session.OpenProject(_projectID);
            Field field = project.Fields.GetField(_fieldID);
            ChoiceTable table = field != null ? new ChoiceTable(field, project.VNDataStores)
                : new ChoiceTable(qs["TBL"].IfNull(), (VNDataStore.DataStoreType)qs["DS"].IfNullL(), project.VNDataStores);
            int viewID = 0;
            SQLStatement sql = GetSQLForChoiceTable(_session, project, table, qs, new List<ContextQuery>(), ref viewID);
            if (sql == null)
            {
                return "";
            }
            return VNString.JSON_Serialize(new { results = new VNDataTable(table.ChoicesDataStore.ExecuteQuery(sql.GetSQL()).Tables[0]).ToJSON(int.MaxValue) });
        }

        /// <summary>
        /// The choices as id and text: those of the table's where (its own " WHERE ...") whose name holds the search term q,
        /// in the table's own order if it has one; viewID is the table's layout. Null when there is no table.
        /// </summary>
        public static SQLStatement GetSQLForChoiceTable(MqCensusSessionCore session, VNProject project, ChoiceTable table, NameValueCollection qs,
            List<ContextQuery> contextQueries, ref int viewID)
        {
            if (string.IsNullOrEmpty(table.SourceTableName))
            {
                return null;
            }
            viewID = table.Layout;
            string where = table.Where;
            if (qs["q"].IfNull() != "")
            {
                where += (where == "" ? "" : " AND ") + "[" + table.NameField + "] LIKE '%" + qs["q"].Replace("'", "''") + "%'";
            }
            return new SQLStatement(SQLStatement.StatementType.Select)
            {
                Select = "[" + table.IDField + "] AS [id], [" + table.NameField + "] AS [text]",
                From = "[" + table.SourceTableName + "]",
                Where = where,
                OrderBy = "[" + (table.CustomOrder ? ChoiceValue.FLD_SORT_ID : table.NameField) + "]"
            };
        }
    }

    /// <summary>
    /// Finds records of a project.
    /// </summary>
    public class VNIssueFinder
    {
        private MqCensusSessionCore _session;

        public void Initialize(IMqCenApp cenApp)
        {
            _session = cenApp as MqCensusSessionCore ?? new MqCensusSessionCore(cenApp);
        }

        /// <summary>The IDs of the project's records at the location (by its name in the Location field's choice table).</summary>
        public OperationResult<FindIdResponse> FindRecordByLocation(FindIdRequest request)
        {
            VNProject project = _session.OpenProject(request.ProjectName);
            var locations = new ChoiceTable(project.Fields.GetField(Asset.DtsFields.Location.ID), project.VNDataStores);
            var sql = new SQLStatementBuilder();
            sql.Select(DBTable.DEFAULT_FLD_ID, project.Table);
            sql.AddEqualCondition(Asset.DtsFields.Location.Name, locations.GetID(request.Location));
            var result = new OperationResult<FindIdResponse> { Data = new FindIdResponse() };
            foreach (int id in project.DataStore(project.TableDSType).Execute_GetIDs(sql.GetSQL()))
            {
                result.Data.IdCollection.Add(id);
            }
            return result;
        }
    }

    /// <summary>
    /// The issue manager: records of the session's IssueMgr project.
    /// </summary>
    public class MqIssueManager
    {
        private readonly VNProject _project;

        public MqIssueManager(MqCensusSessionCore session)
        {
            _project = session.OpenProject(VNProject.ProjTemplate.IssueMgr);
        }

        /// <summary>The record's values as JSON if it meets the condition; "" if not.</summary>
        public string GetInfo(int recordID, string whereClause)
        {
            List<Dictionary<string, object>> rows = new VNDataTable(_project.ExecuteQuery("SELECT * FROM [" + _project.Table + "] WHERE [" + DBTable.DEFAULT_FLD_ID + "] = " + recordID +
                (whereClause == "" ? "" : " AND " + whereClause)).Tables[0]).ToJSON(1);
            return rows.Count == 0 ? "" : VNString.JSON_Serialize(rows[0]);
        }
    }
}
