using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Web;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The Census session kept in the ASP.NET session.
    /// </summary>
    public static class CenSessionFactory
    {
        private const string SESSION_KEY = "CenSessionCore";

        public static MqCensusSessionCore Current(HttpSessionStateBase session)
        {
            // A null session, or a missing or non-Census value, gives null.
            return session?[SESSION_KEY] as MqCensusSessionCore;
        }

        /// <summary>
        /// The session's Census session; when there is none, or it is another user's, a trusted session is opened
        /// for the user context (the service logon user when none is given). Null if that user is unknown.
        /// </summary>
        public static MqCensusSessionCore Get(HttpSessionStateBase session, string userContext = "")
        {
            MqCensusSessionCore ses = Current(session);
            // An empty userContext accepts whatever user the stored session has.
            if (ses != null && (userContext == "" || ses.UserName == userContext))
            {
                return ses;
            }
            // The old session is closed and removed before opening, so a failed open leaves
            // nothing stored.
            Close(session);
            var lif = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            ses = new MqCensusSessionCore();
            if (!ses.OpenTrustedSession(userContext == "" ? lif.User : userContext, lif.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
            {
                return null;
            }
            session[SESSION_KEY] = ses;
            return ses;
        }

        public static void Close(HttpSessionStateBase session)
        {
            Current(session)?.CloseSession();
            // Removes the key even when no session was stored.
            session.Remove(SESSION_KEY);
        }
    }

    /// <summary>
    /// The settings (tblSettings), read once when the web app starts.
    /// </summary>
    public static class GlobalVariables
    {
        /// <summary>
        /// Shared by the whole app; Load adds and overwrites but never clears, so for a duplicate
        /// tName the last row wins.
        /// </summary>
        public static Dictionary<string, string> Variables { get; } = new Dictionary<string, string>();

        public static void Load(MqCensusSessionCore ses)
        {
            foreach (DataRow row in ses.DataStore(VNDataStore.DataStoreType.Definition).ExecuteQuery("SELECT * FROM [tblSettings]").Tables[0].Rows)
            {
                Variables[VNDataRow.Get(row, "tName")] = VNDataRow.Get(row, "tValue");
            }
        }

        public static string Get(string name)
        {
            // A name that was not loaded gives "", not null.
            return Variables.TryGetValue(name, out string value) ? value : "";
        }

        public static int GetL(string name)
        {
            return Get(name).IfNullL();
        }
    }

    public enum LocalizedLanguage
    {
        English = 1
    }

    public static class Localization
    {
        private static readonly Dictionary<LocalizedLanguage, string> Cultures = new Dictionary<LocalizedLanguage, string> { { LocalizedLanguage.English, "en-US" } };

        public static string GetCultureCode(LocalizedLanguage language)
        {
            // Throws KeyNotFoundException for a language missing from Cultures; only English is
            // listed.
            return Cultures[language];
        }

        /// <summary>The language code without its edition suffix ("en-US_EDU" gives "en-US").</summary>
        public static string RemoveEdition(string language)
        {
            // A value without '_' is returned whole.
            return language.Split('_')[0];
        }
    }

    public static class URI
    {
        public static string Combine(params string[] parts)
        {
            var trimmed = new string[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                trimmed[i] = i == 0 ? parts[i].TrimEnd('/') : parts[i].Trim('/');
            }
            return string.Join("/", trimmed);
        }
    }

    /// <summary>
    /// The Census logon address's query values: Project (name), View (ID or name), Issue.
    /// </summary>
    public static class LogonURL
    {
        /// <summary>The query string, with the values given set.</summary>
        public static string GetQS(string qs, string project = null, string view = null, string token = null, string issue = null)
        {
            // With nothing to set, the query string is returned untouched, not parsed and
            // re-encoded.
            if (project == null && view == null && token == null && issue == null)
            {
                return qs;
            }
            NameValueCollection values = HttpUtility.ParseQueryString(qs);
            if (project != null)
            {
                values["Project"] = project;
            }
            if (view != null)
            {
                values["View"] = view;
            }
            if (token != null)
            {
                values["Token"] = token;
            }
            if (issue != null)
            {
                values["Issue"] = issue;
            }
            // Keys already present are replaced, not duplicated, and the whole string is
            // re-encoded.
            return values.ToString();
        }

        public static string GetProject(HttpRequestBase request)
        {
            return request.QueryString["Project"].IfNull();
        }

        public static int GetIssue(HttpRequestBase request)
        {
            return request.QueryString["Issue"].IfNullL();
        }

        /// <summary>The view (tblWebViews in the web data store) that the View value names by ID or name; 0 if none.</summary>
        public static int GetView(MqCensusSessionCore ses, HttpRequestBase request, ref string viewName)
        {
            // Quotes are doubled; the same value is matched against both the name and the ID.
            string view = request.QueryString["View"].IfNull().Replace("'", "''");
            VNDataRow row = ses.DataStore(VNDataStore.DataStoreType.DSWeb).GetRow("SELECT * FROM [tblWebViews] WHERE [tName] = '" + view + "' OR [nID] = " + view.IfNullL());
            viewName = row.Get("tName");
            return row.GetL("nID");
        }
    }

    /// <summary>
    /// A user's session of a view, found by the user's token (tblViewSessions in the web data store).
    /// </summary>
    public class ViewSession
    {
        public int ID { get; set; }
        public string Token { get; set; }
        public string User { get; set; }
        public string Project { get; set; }
        public int View { get; set; }
    }

    public class ViewSessionMgr
    {
        private readonly VNDataStore _ds;

        public ViewSessionMgr(MqCensusSessionCore ses)
        {
            _ds = ses.DataStore(VNDataStore.DataStoreType.DSWeb);
        }

        /// <summary>The token's view sessions; null if it has none.</summary>
        public List<ViewSession> Find(string token)
        {
            var sql = new SQLStatementBuilder();
            sql.SelectAll("tblViewSessions");
            sql.AddEqualCondition("tToken", token);
            var rows = new List<ViewSession>();
            foreach (DataRow r in _ds.ExecuteQuery(sql).Tables[0].Rows)
            {
                rows.Add(new ViewSession
                {
                    ID = VNDataRow.GetL(r, "nID"), Token = VNDataRow.Get(r, "tToken"), User = VNDataRow.Get(r, "tUser"),
                    Project = VNDataRow.Get(r, "tProject"), View = VNDataRow.GetL(r, "nViewID")
                });
            }
            // Returns null rather than an empty list, so callers must check for null.
            return rows.Count > 0 ? rows : null;
        }

        /// <summary>A new session of the same user, project and view.</summary>
        public ViewSession Create(ViewSession from)
        {
            // The ID is not copied; a new one is allocated below.
            var session = new ViewSession { Token = from.Token, User = from.User, Project = from.Project, View = from.View };
            MqDBTools404.cenDSConnectionReturnEnum rc = MqDBTools404.cenDSConnectionReturnEnum.cenDSConnectionOK;
            session.ID = MqCenUtils.GetNewID(_ds.MQDataStore.GetConnection(ref rc), "tblViewSessions", "nID");
            var sql = new SQLStatementBuilder();
            sql.Start_Insert("tblViewSessions");
            sql.AddInsertField("nID", session.ID);
            sql.AddInsertField("tToken", session.Token);
            sql.AddInsertField("tUser", session.User);
            sql.AddInsertField("tProject", session.Project);
            sql.AddInsertField("nViewID", session.View);
            sql.FinishInsert();
            _ds.ExecuteNonQuery(sql);
            return session;
        }
    }

    /// <summary>
    /// The address of a view session: the view's page on this server, with the session and the query.
    /// </summary>
    public class ViewSessionDispatcher
    {
        private readonly MqCensusSessionCore _ses;
        private readonly HttpRequest _request;

        public ViewSessionDispatcher(MqCensusSessionCore ses, HttpRequest request)
        {
            _ses = ses;
            _request = request;
        }

        public string URL(ViewSession session, string qs)
        {
            string page = _ses.DataStore(VNDataStore.DataStoreType.DSWeb).GetRow("SELECT * FROM [tblWebViews] WHERE [nID] = " + session.View).Get("tURL");
            return _request.Url.GetLeftPart(UriPartial.Authority) + page + "?VS=" + session.ID + (qs == "" ? "" : "&" + qs);
        }
    }
}
