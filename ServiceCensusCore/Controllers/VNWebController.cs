/*
 * GetData returns a view's field-list template with bracketed column names replaced by one
 * record's values. It opens a trusted session as the logon file's user, reads Proj and View from
 * the query string, opens the project and passes it on to GetDataXML. GetDataXML gets SQL from
 * GetDataSQL, runs it, and fills the template from the first row, XML-escaping each value.
 * GetDataSQL keeps each view's SQL in the process-wide GlobalState list, guarded by a lock, so
 * requests for the same view reuse it. Failures at each level are logged, and the caller gets an
 * empty string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using MqCenCore;
using MqUtilsNET;

namespace ServiceCensusCore.Controllers
{
    public class VNWebController : Controller
    {
        [AllowAnonymous]
        public string GetData()
        {
            string result = "";
            try
            {
                int ID = MqCenUtils.IfNullL(Request.QueryString.Get("ID"));
                // A missing or non-positive ID returns an empty string without opening a session.
                if (ID > 0)
                {
                    MqCensusSessionCore ses = new MqCensusSessionCore();
                    VNLogonInfoFile lif = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    if (ses.OpenTrustedSession(lif.User, lif.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                    {
                        int projectID = 0;
                        int viewID = 0;
                        // ResolveViewFromURL returns false only if reading the query string
                        // throws.
                        if (ResolveViewFromURL(ref projectID, ref viewID))
                        {
                            // Proj is cast to ProjTemplate, so it selects a project by template
                            // rather than by project ID.
                            VNProject proj = ses.OpenProject((VNProject.ProjTemplate)projectID);
                            CyneZo.VNDataStore ds = ses.DataStore(CyneZo.VNDataStore.DataStoreType.DSWeb);
                            result = GetDataXML(ID, viewID, proj, ds);
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("Failed to open session");
                    }
                    // Runs whether or not the session opened. An exception above skips it and goes
                    // straight to the catch.
                    ses.CloseSession();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }

        /// <summary>
        /// Fills projectID and viewID through ref parameters from the Proj and View query values.
        /// </summary>
        private bool ResolveViewFromURL(ref int projectID, ref int viewID)
        {
            bool bResult = false;
            try
            {
                projectID = MqCenUtils.IfNullL(Request.QueryString.Get("Proj"));
                viewID = MqCenUtils.IfNullL(Request.QueryString.Get("View"));
                bResult = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return bResult;
        }

        private string GetDataXML(int ID, int viewID, VNProject proj, CyneZo.VNDataStore dsWeb)
        {
            string result = "";
            try
            {
                WebView wView = new WebView(proj);
                wView.ID = viewID;
                string SQL = GetDataSQL(dsWeb, wView, ID);
                if (SQL != "")
                {
                    // SrvFldList holds the template text whose "[ColumnName]" markers are replaced
                    // below. An empty template yields an empty result.
                    string fieldList = wView.Attributes.GetValue(WebViewAttributeCollection.Attribute.SrvFldList);
                    if (fieldList != "")
                    {
                        DataSet ds = proj.ExecuteQuery(SQL);
                        // Only the first row is used. A result with no rows leaves result empty.
                        if (ds.Tables[0]!=null && ds.Tables[0].Rows.Count > 0)
                        {
                            result = fieldList;
                            foreach (DataColumn dc in ds.Tables[0].Columns)
                            {
                                string cName = dc.ColumnName;
                                string cVal = MqCenUtils.IfNull(ds.Tables[0].Rows[0][cName]);
                                if (cName != "")
                                {
                                    // Example: template "<n>[Name]</n>" and column Name = "A&B"
                                    // give "<n>A&amp;B</n>". Matching is case-sensitive, and
                                    // markers with no matching column stay as they are.
                                    result = result.Replace("[" + cName + "]", System.Security.SecurityElement.Escape(cVal));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }

        /// <summary>
        /// Returns the view's SQL with "%1" replaced by ID, or an empty string.
        /// </summary>
        private string GetDataSQL(CyneZo.VNDataStore dsWeb, WebView view, int ID)
        {
            string result = "";
            try
            {
                // first check if sqlString was saved to the Global State
                string psSQL = "";
                // The lookup and the insert share one lock, so two requests for the same uncached
                // view cannot both add an entry.
                lock (GlobalState.WebFieldSQLs)
                {
                    if (GlobalState.WebFieldSQLs.Exists(x => x.ViewID == view.ID))
                    {
                        psSQL = (GlobalState.WebFieldSQLs.Find(x => x.ViewID == view.ID)).SQL;
                    }

                    // An empty SQL attribute is never cached, so it is read again on every call.
                    if (psSQL == "")
                    {
                        // retrieve sqlString from attributes
                        psSQL = view.Attributes.GetValue(WebViewAttributeCollection.Attribute.SrvFldSQL);
                        if (psSQL != "")
                        {
                            WebFieldSQL webFieldSQL = new WebFieldSQL();
                            webFieldSQL.ViewID = view.ID;
                            webFieldSQL.SQL = psSQL;
                            GlobalState.WebFieldSQLs.Add(webFieldSQL);
                        }
                    }
                }

                if (psSQL != "")
                {
                    // Example: "SELECT ... WHERE ID=%1" with ID 42 becomes "SELECT ... WHERE
                    // ID=42".
                    result = psSQL.Replace("%1", ID.ToString());
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }
    }

    /// <summary>
    /// One cache entry that pairs a web view ID with its SQL text.
    /// </summary>
    public class WebFieldSQL
    {
        public int ViewID { get; set; }
        public string SQL { get; set; }
    }

    /// <summary>
    /// Holds the static cache shared by all requests in the process. GetDataSQL only adds to it, so
    /// a view's SQL, once stored, keeps being reused.
    /// </summary>
    public static class GlobalState
    {
        static List<WebFieldSQL> _sqls = new List<WebFieldSQL>();
        public static List<WebFieldSQL> WebFieldSQLs
        {
            get
            {
                // Recreates the list if it is ever null, so callers always get a list they can
                // lock on.
                if (_sqls == null)
                    _sqls = new List<WebFieldSQL>();
                return _sqls;
            }
        }
    }
}
