using System;
using System.Web;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>The user that another identity provider (Google, Microsoft) signed in: a Census user name or e-mail address.</summary>
    public class ExternalLogonInfo
    {
        public string UserName { get; set; }
    }

    /// <summary>
    /// A sign-in through another identity provider: a known Census user (by user name or e-mail) gets a new logon ID
    /// (tblExternalLogons, with the browser's address) that the Census logon page takes in place of a password.
    /// </summary>
    public class ExternalLogon
    {
        private readonly HttpRequestBase _request;

        public ExternalLogon(HttpRequestBase request)
        {
            _request = request;
        }

        /// <summary>The Census logon page of this server, ending in the logon ID's parameter.</summary>
        public static string GetDefaultLogonURL(HttpRequestBase request)
        {
            return request.Url.GetLeftPart(UriPartial.Authority) + "/connect/logon.asp?LogonID=";
        }

        public bool SignIn(ExternalLogonInfo info, out string logonID)
        {
            logonID = "";
            string name = (info?.UserName).IfNull().Replace("'", "''");
            var lif = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            var ses = new MqCensusSessionCore();
            if (name == "" || !ses.OpenTrustedSession(lif.User, lif.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
            {
                return false;
            }
            try
            {
                string user = ses.DataStore(VNDataStore.DataStoreType.Users).ExecuteScalar("SELECT [UserName] FROM [tblUser] WHERE [UserName] = '" + name + "' OR [Email_1] = '" + name + "'").IfNull();
                if (user == "")
                {
                    return false;
                }
                logonID = Guid.NewGuid().ToString("N");
                var sql = new SQLStatementBuilder();
                sql.Start_Insert("tblExternalLogons");
                sql.AddInsertField("tLogonID", logonID);
                sql.AddInsertField("tUserName", user);
                sql.AddInsertField("tClientAddress", _request.UserHostAddress.IfNull());
                sql.FinishInsert();
                ses.DataStore(VNDataStore.DataStoreType.Definition).ExecuteNonQuery(sql);
                return true;
            }
            finally
            {
                ses.CloseSession();
            }
        }
    }
}

namespace MqCenCore.WebRequestEntity
{
    /// <summary>Chrome OS devices (their serial numbers) and an organization unit.</summary>
    public class RequestSetDevicesOU
    {
        public string[] Devices { get; set; }
        public string OU { get; set; }
    }
}
