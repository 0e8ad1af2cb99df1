using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

/// <summary>Google and Microsoft sign-in and the G Suite devices, over the host and the sign-in server (servers/signin.py).</summary>
public class AuthTests : IClassFixture<WebHostFixture>
{
    /// <summary>
    /// One fixture instance is shared by all tests of the class, so they all talk to the same host
    /// and base address.
    /// </summary>
    private readonly WebHostFixture _web;
    /// <summary>
    /// Not readonly because NewBrowser replaces it mid-test to start again as a signed-out browser.
    /// </summary>
    private HttpClient _client;
    /// <summary>
    /// The app's settings and device tables are edited and read through this store, so tests can
    /// arrange state and check what the host wrote.
    /// </summary>
    private readonly CyneZo.VNDataStore _def = TestDb.Open();

    public AuthTests(WebHostFixture web)
    {
        _web = web;
        NewBrowser();
    }

    /// <summary>
    /// Without AllowAutoRedirect = false the client would follow each 3xx itself and the tests
    /// could not read or assert the Location of each hop. The CookieContainer carries the sign-in
    /// cookie from the callback to later requests.
    /// </summary>
    private void NewBrowser() => _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = _web.Base };

    private HttpResponseMessage Send(string path) => _client.GetAsync(path).Result;
    private string Get(string path) => Send(path).Content.ReadAsStringAsync().Result;
    /// <summary>
    /// Throws if the response carries no Location header, so a call here also asserts that the path
    /// redirected.
    /// </summary>
    private string Location(string path) => Send(path).Headers.Location.ToString();
    private string Post(string path, string json) => _client.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
    /// <summary>
    /// Gives null when no device has that serial, which the import test relies on to show a device
    /// was not written.
    /// </summary>
    private object Device(string column, string serial) => _def.ExecuteScalar("SELECT [" + column + "] FROM [tblMDMDevices] WHERE [Serial_Number] = '" + serial + "'");

    /// <summary>Goes through Google's sign-in as the user, from the page given; gives where the callback sends the browser.</summary>
    private string SignInWithGoogle(string user, string page = "/GSuite/ChomeOSDevicesToXML")
    {
        // An unsigned browser asking for the page is sent to Google's authorize URL on the sign-in
        // server.
        string signIn = Location(page);
        Assert.StartsWith("http://127.0.0.1:8930/o/oauth2/auth?", signIn);
        // Two hops: the server answers the login_hint with a redirect to the app's callback
        // carrying the code, and the callback's own redirect is what is returned.
        return Location(Location(signIn + "&login_hint=" + user));
    }

    /// <summary>Goes through Microsoft's sign-in as the user; gives the page that the web app then sends the browser to.</summary>
    private string SignInWithMicrosoft(string user, string page) =>
        Location(Location("http://127.0.0.1:8930/ms/authorize?redirect_uri=" + _web.Base + "signin-oidc&state=" + page + "&login_hint=" + user));

    /// <summary>
    /// A completed sign-in returns to the page it started from. An error query is echoed as text
    /// built from error and error_description, and a code the server does not know comes back as
    /// invalid_grant.
    /// </summary>
    [Fact]
    public void AuthCallbackExchangesTheCodeAndSendsToTheStatesAddress()
    {
        Assert.Equal(_web.Base + "GSuite/ChomeOSDevicesToXML", SignInWithGoogle("admin@example.org"));
        Assert.Equal("Error: access_denied, The user said no,", Get("/AuthCallback/IndexAsync?error=access_denied&error_description=The+user+said+no"));
        Assert.Contains("invalid_grant", Get("/AuthCallback/IndexAsync?code=unknown&state=x"));
    }

    /// <summary>
    /// The table is emptied first, so the final count of 3 is exactly what one import writes. With
    /// sim=1 the call answers status false and writes nothing, which is why CR-1002 is still
    /// missing until the plain call redirects to IndexAsync.
    /// </summary>
    [Fact]
    public void ChromeOSDevicesAreImportedIntoTheMDMProject()
    {
        _def.ExecuteNonQuery("DELETE FROM [tblMDMDevices]");
        SignInWithGoogle("admin@example.org");
        Assert.StartsWith("{\"status\":false", Get("/GSuite/ChomeOSDevicesToXML?sim=1"));
        Assert.Null(Device("nID", "CR-1002"));
        Assert.Equal("/GSuite/IndexAsync", Location("/GSuite/ChomeOSDevicesToXML"));
        Assert.Equal("HP Chromebook 14", Device("tName", "CR-1002"));
        Assert.Equal(3, _def.ExecuteScalar("SELECT COUNT(*) FROM [tblMDMDevices]"));
    }

    [Fact]
    public void ChromeOSDevicesOfEveryPageAreImported()
    {
        // Binding to port 0 lets the OS pick a free port. It is released at once so the
        // HttpListener can take the same port as its prefix.
        var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        var directory = new HttpListener();
        directory.Prefixes.Add(url);
        directory.Start();
        System.Threading.Tasks.Task.Run(() =>
        {
            while (true)
            {
                HttpListenerContext c = directory.GetContext();
                // A request without pageToken is treated as the first page and answers with PG-1
                // and nextPageToken p2. Any request that has a token gets PG-2 and no token, so
                // finding PG-2 imported proves a second page was fetched.
                string n = c.Request.QueryString["pageToken"] == null ? "1" : "2";
                byte[] body = Encoding.UTF8.GetBytes("{\"chromeosdevices\":[{\"deviceId\":\"pg-" + n + "\",\"serialNumber\":\"PG-" + n + "\"}]" + (n == "1" ? ",\"nextPageToken\":\"p2\"}" : "}"));
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        });
        // Points the app's directory calls at this listener instead of the sign-in server.
        _def.ExecuteNonQuery("UPDATE [tblSettings] SET [tValue] = '" + url + "' WHERE [tName] = 'GoogleDirectoryURL'");
        try
        {
            SignInWithGoogle("admin@example.org");
            Location("/GSuite/ChomeOSDevicesToXML");
            Assert.Equal("pg-2", Device("Device_ID", "PG-2"));
        }
        finally
        {
            // Restores the usual directory address and removes the pg- devices so later tests see
            // the standard table.
            _def.ExecuteNonQuery("UPDATE [tblSettings] SET [tValue] = 'http://127.0.0.1:8930/' WHERE [tName] = 'GoogleDirectoryURL'");
            _def.ExecuteNonQuery("DELETE FROM [tblMDMDevices] WHERE [Device_ID] LIKE 'pg-%'");
            directory.Stop();
        }
    }

    /// <summary>
    /// After GoogleAuthURL is deleted and Configure is called, the page sends the browser to
    /// NotEnabled.htm. Once the row is inserted and Configure runs again, it redirects to the auth
    /// server. Configure is called after each change so that the new settings apply.
    /// </summary>
    [Fact]
    public void ConfigureReadsTheSignInSettingsAnew()
    {
        _def.ExecuteNonQuery("DELETE FROM [tblSettings] WHERE [tName] = 'GoogleAuthURL'");
        Assert.Equal("{\"Result\":true,\"Redirect\":\"\",\"Message\":\"\"}", Get("/GSuite/Configure"));
        Assert.Equal("/connect/GSuite/NotEnabled.htm", Location("/GSuite/ChomeOSDevicesToXML"));
        _def.ExecuteNonQuery("INSERT INTO [tblSettings] VALUES ('GoogleAuthURL', 'http://127.0.0.1:8930/o/oauth2/auth')");
        Get("/GSuite/Configure");
        Assert.StartsWith("http://127.0.0.1:8930/", Location("/GSuite/ChomeOSDevicesToXML"));
    }

    [Fact]
    public void IndexAsyncShowsItsView()
    {
        Assert.Contains("<h1>G Suite devices</h1>", Get("/GSuite/IndexAsync"));
    }

    [Fact]
    public void UpdateDevicesOUMovesTheDevicesInTheDirectory()
    {
        // A fresh OU name per run keeps an old value left by an earlier run from passing the
        // check.
        string ou = TestDb.NewName("/OU-");
        string request = "{\"Devices\":[\"CR-1001\",\"CR-1003\"],\"OU\":\"" + ou + "\"}";
        // Unsigned, the JSON action does not redirect; it answers with the authorize URL in its
        // Redirect field.
        Assert.Contains("\"Redirect\":\"http://127.0.0.1:8930/o/oauth2/auth?", Post("/GSuite/UpdateDevicesOU", request));
        SignInWithGoogle("admin@example.org");
        Assert.Equal("{\"Result\":true,\"Redirect\":\"\",\"Message\":\"OUs updated\"}", Post("/GSuite/UpdateDevicesOU", request));
        // The import pulls the directory's current OUs into tblMDMDevices. Only the two listed
        // serials change, so CR-1002 keeps /Staff.
        Get("/GSuite/ChomeOSDevicesToXML");
        Assert.Equal(ou, Device("Org_Unit", "CR-1003"));
        Assert.Equal("/Staff", Device("Org_Unit", "CR-1002"));
    }

    [Fact]
    public void DisableDevicesDisablesTheDeviceOfTheSerialNumber()
    {
        SignInWithGoogle("admin@example.org");
        // A blank serial fails the whole request; a real serial succeeds, and the import
        // afterwards shows only that device as DISABLED.
        Assert.Contains("\"Result\":false", Post("/GSuite/DisableDevices", "{\"Devices\":[\"\"]}"));
        Assert.Contains("\"Result\":true", Post("/GSuite/DisableDevices", "{\"Devices\":[\"CR-1002\"]}"));
        Get("/GSuite/ChomeOSDevicesToXML");
        Assert.Equal("DISABLED", Device("Status", "CR-1002"));
        Assert.Equal("ACTIVE", Device("Status", "CR-1001"));
    }

    [Fact]
    public void GoogleLogOnGivesAKnownUserALogonID()
    {
        string logon = _web.Base + "connect/logon.asp?LogonID=";
        // Unsigned, LogOn still redirects to the logon page but with an empty LogonID.
        Assert.Equal(logon, Location("/GSuite/LogOn"));
        SignInWithGoogle("mjones@example.org");
        // The ID after the prefix keys a tblExternalLogons row that maps it to the user name
        // without the domain.
        string id = Location("/GSuite/LogOn").Substring(logon.Length);
        Assert.Equal("mjones", _def.ExecuteScalar("SELECT [tUserName] FROM [tblExternalLogons] WHERE [tLogonID] = '" + id + "'"));
        // A new browser drops the Google sign-in, so the next sign-in is for a user the app does
        // not know, who again gets an empty LogonID.
        NewBrowser();
        SignInWithGoogle("nobody@example.org");
        Assert.Equal(logon, Location("/GSuite/LogOn"));
    }

    [Fact]
    public void MobileDevicesToXMLAnswers()
    {
        Assert.Equal("{\"status\":true,\"message\":\"Now you can close this window\"}", Post("/GSuite/MobileDevicesToXML", "{\"userName\":\"mjones\"}"));
    }

    [Fact]
    public void MicrosoftGetIdentityGivesTheSignedInUserALogonID()
    {
        // Unsigned requests get 401 rather than a redirect to sign in.
        Assert.Equal(HttpStatusCode.Unauthorized, Send("/MSAuth/GetIdentity").StatusCode);
        string logon = _web.Base + "connect/logon.asp?LogonID=";
        SignInWithMicrosoft("pbrown@example.org", "/MSAuth/GetIdentity");
        string id = Location("/MSAuth/GetIdentity").Substring(logon.Length);
        Assert.Equal("pbrown", _def.ExecuteScalar("SELECT [tUserName] FROM [tblExternalLogons] WHERE [tLogonID] = '" + id + "'"));
    }

    [Fact]
    public void MicrosoftSignInIsEnabledBySetting()
    {
        Assert.Equal("True", Get("/MSAuth/IsEnabled"));
    }

    [Fact]
    public void MicrosoftUserIsAuthenticatedUntilLogOut()
    {
        Assert.Equal("False", Get("/MSAuth/IsAuthenticated"));
        // /signin-oidc honours the state, so the browser lands back on GetUser. GetUser then
        // answers with the full preferred_username, including the domain.
        Assert.Equal("/MSAuth/GetUser", SignInWithMicrosoft("jsmith@example.org", "/MSAuth/GetUser"));
        Assert.Equal("True", Get("/MSAuth/IsAuthenticated"));
        Assert.Equal("jsmith@example.org", Get("/MSAuth/GetUser"));
        // LogOut drops the cookie sign-in, so afterwards IsAuthenticated is False and GetUser is
        // back to 401.
        Get("/MSAuth/LogOut");
        Assert.Equal("False", Get("/MSAuth/IsAuthenticated"));
        Assert.Equal(HttpStatusCode.Unauthorized, Send("/MSAuth/GetUser").StatusCode);
    }
}
