using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using CyneZo;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Mvc;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Auth.OAuth2.Web;
using Google.Apis.Json;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore;
using ServiceCensusCore.RequestResponseEntities;
using Setting = MqCenCore.ConfigurationItemManager.Setting;

namespace ServiceCensusCore
{
    /// <summary>The web app's Google sign-in, set up from the settings by GSuiteClient.ConfigureAuthentication; null when it is not configured.</summary>
    public static class AuthResources
    {
        /// <summary>
        /// Shared by every request and user of the app domain; once set, it is kept until
        /// ConfigureAuthentication runs again.
        /// </summary>
        public static AppFlowMetadata AppFlowMetadata { get; set; }
    }

    /// <summary>The Census flow, and the user of a browser: a new ID kept in its ASP.NET session.</summary>
    public class AppFlowMetadata : FlowMetadata
    {
        public AppFlowMetadata(IAuthorizationCodeFlow flow)
        {
            Flow = flow;
        }

        public override IAuthorizationCodeFlow Flow { get; }

        public override string GetUserId(Controller controller)
        {
            return GetUserId(controller.Session);
        }

        /// <summary>
        /// The ID belongs to the ASP.NET session, not to the Google account: a new session gets a
        /// new ID, so tokens stored under the old one are not found and sign-in is asked for again.
        /// </summary>
        public static string GetUserId(HttpSessionStateBase session)
        {
            if (session["GoogleUserID"] == null)
            {
                session["GoogleUserID"] = Guid.NewGuid().ToString("N");
            }
            return (string)session["GoogleUserID"];
        }
    }
}

namespace GSuiteAPI
{
    /// <summary>
    /// The G Suite directory of the signed-in Google user (its Chrome OS devices), and that user's Census logon.
    /// </summary>
    public class GSuiteClient
    {
        /// <summary>
        /// The Directory API's alias for the customer of the signed-in account.
        /// </summary>
        private const string Customer = "my_customer";
        /// <summary>
        /// Set only by OpenDirectoryService; the device methods need it to have returned Result =
        /// true first.
        /// </summary>
        private DirectoryService _directory;

        /// <summary>
        /// Sets up the Census flow from the settings (GoogleClientID, GoogleClientSecret, GoogleAuthURL, GoogleTokenURL); false, and none, if one is missing.
        /// </summary>
        public bool ConfigureAuthentication(MqCensusSessionCore census)
        {
            ConfigurationItemManager settings = census.Settings;
            string clientID = settings.GetSettingValue(Setting.GoogleClientID), authURL = settings.GetSettingValue(Setting.GoogleAuthURL), tokenURL = settings.GetSettingValue(Setting.GoogleTokenURL);
            // Client ID, auth URL and token URL must all be non-empty; the secret may be empty.
            // Tokens go to one folder under the temp path, shared by all users and keyed by the
            // user ID.
            AuthResources.AppFlowMetadata = clientID == "" || authURL == "" || tokenURL == "" ? null : new AppFlowMetadata(new AuthorizationCodeFlow(new AuthorizationCodeFlow.Initializer(authURL, tokenURL)
            {
                ClientSecrets = new ClientSecrets { ClientId = clientID, ClientSecret = settings.GetSettingValue(Setting.GoogleClientSecret) },
                Scopes = new[] { "openid", "email", "https://www.googleapis.com/auth/admin.directory.device.chromeos" },
                DataStore = new FileDataStore(Path.Combine(Path.GetTempPath(), "census-google-tokens"), true)
            }));
            return AuthResources.AppFlowMetadata != null;
        }

        /// <summary>
        /// Opens the directory (GoogleDirectoryURL setting) for the controller's user. Without a token, the answer sends the browser
        /// to Google's sign-in, which comes back to this request's address; without sign-in settings, to NotEnabled.htm.
        /// </summary>
        public async Task<StandardResponse> OpenDirectoryService(MqCensusSessionCore census, Controller controller)
        {
            var response = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "Google sign-in is not configured." };
            // Configures on first use only; while a flow exists, changed settings are not read
            // again.
            if (AuthResources.AppFlowMetadata == null && !ConfigureAuthentication(census))
            {
                return response;
            }
            AppFlowMetadata flow = AuthResources.AppFlowMetadata;
            Uri url = controller.Request.Url;
            // Google returns to this server's scheme, host and port plus AuthCallback; the full
            // current URL is passed so the browser comes back to this request.
            AuthorizationCodeWebApp.AuthResult auth = await new AuthorizationCodeWebApp(flow.Flow, url.GetLeftPart(UriPartial.Authority) + flow.AuthCallback, url.ToString())
                .AuthorizeAsync(flow.GetUserId(controller), CancellationToken.None);
            // No credential means no stored token for this user ID; RedirectUri is Google's
            // sign-in page.
            if (auth.Credential == null)
            {
                response.Redirect = auth.RedirectUri;
                response.Message = "Sign in with Google.";
                return response;
            }
            // The base address comes from the GoogleDirectoryURL setting and is used as it stands.
            _directory = new DirectoryService(new BaseClientService.Initializer
            {
                HttpClientInitializer = auth.Credential,
                ApplicationName = "Census",
                BaseUri = census.Settings.GetSettingValue(Setting.GoogleDirectoryURL)
            });
            response.Result = true;
            response.Redirect = "";
            response.Message = "";
            return response;
        }

        /// <summary>
        /// Fetches every page until NextPageToken is empty; a page with no devices yields a null
        /// list, counted as empty.
        /// </summary>
        private IList<ChromeOsDevice> ChromeOsDevices()
        {
            var devices = new List<ChromeOsDevice>();
            ChromeosdevicesResource.ListRequest list = _directory.Chromeosdevices.List(Customer);
            do
            {
                ChromeOsDevices page = list.Execute();
                devices.AddRange(page.Chromeosdevices ?? new List<ChromeOsDevice>());
                list.PageToken = page.NextPageToken;
            }
            while (!string.IsNullOrEmpty(list.PageToken));
            return devices;
        }

        /// <summary>
        /// Adds each Chrome OS device that the project's table lacks (by Device_ID) and updates its serial number, model, organization unit and status.
        /// </summary>
        public bool ImportDevices(VNProject project)
        {
            VNDataStore ds = project.DataStore(project.TableDSType);
            MqDBTools404.cenDSConnectionReturnEnum rc = MqDBTools404.cenDSConnectionReturnEnum.cenDSConnectionOK;
            foreach (ChromeOsDevice device in ChromeOsDevices())
            {
                // GetL gives 0 here when the device has no row yet.
                int id = ds.GetRow("SELECT [nID] FROM [" + project.Table + "] WHERE [Device_ID] = '" + device.DeviceId.Replace("'", "''") + "'").GetL("nID");
                var sql = new SQLStatementBuilder();
                if (id == 0)
                {
                    // A new row gets only its ID and Device_ID; the update below then fills the
                    // other fields for new and existing rows alike.
                    id = MqCenUtils.GetNewID(ds.MQDataStore.GetConnection(ref rc), project.Table, "nID");
                    sql.Start_Insert(project.Table);
                    sql.AddInsertField("nID", id);
                    sql.AddInsertField("Device_ID", device.DeviceId);
                    sql.FinishInsert();
                    ds.ExecuteNonQuery(sql);
                    // A fresh builder, so the update does not carry the insert with it.
                    sql = new SQLStatementBuilder();
                }
                sql.Start_Update(project.Table);
                sql.AddUpdateSet("tName", device.Model.IfNull());
                sql.AddUpdateSet("Serial_Number", device.SerialNumber.IfNull());
                sql.AddUpdateSet("Org_Unit", device.OrgUnitPath.IfNull());
                sql.AddUpdateSet("Status", device.Status.IfNull());
                sql.AndToAllWhere("[nID] = " + id);
                ds.ExecuteNonQuery(sql);
            }
            // Always true; failures surface as exceptions.
            return true;
        }

        /// <summary>Moves the devices with these serial numbers into the organization unit; false if none is found.</summary>
        public bool UpdateDevicesOU(string[] serialNumbers, string orgUnit)
        {
            var ids = new List<string>();
            foreach (ChromeOsDevice d in ChromeOsDevices())
            {
                // Exact, case-sensitive match; serial numbers not found in the directory are
                // skipped silently.
                if (serialNumbers.Contains(d.SerialNumber))
                {
                    ids.Add(d.DeviceId);
                }
            }
            if (ids.Count == 0)
            {
                return false;
            }
            // One request moves all the found devices together.
            _directory.Chromeosdevices.MoveDevicesToOu(new ChromeOsMoveDevicesToOu { DeviceIds = ids }, Customer, orgUnit).Execute();
            return true;
        }

        /// <summary>Disables the device with this serial number; false if it is not found.</summary>
        public bool DisableDevice(string serialNumber)
        {
            foreach (ChromeOsDevice device in ChromeOsDevices())
            {
                if (device.SerialNumber == serialNumber)
                {
                    // Only the first device with that serial number is disabled.
                    _directory.Chromeosdevices.Action(new ChromeOsDeviceAction { Action = "disable" }, Customer, device.DeviceId).Execute();
                    return true;
                }
            }
            return false;
        }

        /// <summary>The Google user signed in by the request's browser (the e-mail of its ID token); null if none.</summary>
        public ExternalLogonInfo GetLogonInfo(HttpRequestBase request)
        {
            AppFlowMetadata flow = AuthResources.AppFlowMetadata;
            // Blocks on the stored token for this browser's session ID; with no flow or no token,
            // the result is null.
            TokenResponse token = flow?.Flow.LoadTokenAsync(AppFlowMetadata.GetUserId(request.RequestContext.HttpContext.Session), CancellationToken.None).Result;
            if (token?.IdToken == null)
            {
                return null;
            }
            // The ID token's middle segment is base64url text without padding.
            string payload = token.IdToken.Split('.')[1];
            // Converts to standard base64 and pads to a multiple of 4: a 10-character segment gets
            // (4 - 10 % 4) % 4 = 2 '=' signs; a 12-character one gets none.
            payload = Encoding.UTF8.GetString(Convert.FromBase64String(payload.Replace('-', '+').Replace('_', '/').PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')));
            return new ExternalLogonInfo { UserName = NewtonsoftJsonSerializer.Instance.Deserialize<GoogleJsonWebSignature.Payload>(payload).Email };
        }
    }
}
