/*
 * Runs the web app in a separate host process and checks its answers over HTTP. WebHostFixture
 * picks a free loopback port, starts the host under mono on it and waits for its first line of
 * output. xUnit shares one fixture across all WebTests and disposes it after them, which kills the
 * host. Each test gets a new client that keeps cookies and does not follow redirects, so Location
 * headers can be read directly. Some tests check results in the help desk database through Value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

/// <summary>The web app, served by examples/WebHost on a free port of 127.0.0.1.</summary>
public class WebHostFixture : IDisposable
{
    private readonly Process _host;

    public WebHostFixture()
    {
        // Binding to port 0 lets the system choose a free port; the listener is stopped again so
        // the host can bind that port.
        var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Base = new Uri("http://127.0.0.1:" + port);
        string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../examples/WebHost/bin/Debug/net48/WebHost.exe"));
        var start = new ProcessStartInfo("mono", exe + " " + port) { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["CENSUS_LOGON_INFO_FILE"] = TestSession.LogonInfoFile;
        _host = Process.Start(start);
        // Blocks until the host prints its first line, taken as the sign it is ready.
        _host.StandardOutput.ReadLine();
    }

    public Uri Base { get; }

    public void Dispose() => _host.Kill();
}

public class WebTests : IClassFixture<WebHostFixture>
{
    private const string Json = "application/json";
    private readonly WebHostFixture _web;
    private readonly HttpClient _client;
    private readonly CyneZo.VNDataStore _helpDesk = TestDb.Open("census_helpdesk");

    public WebTests(WebHostFixture web)
    {
        _web = web;
        _client = NewClient();
    }

    /// <summary>
    /// Redirects are not followed so their Location can be read, and the cookie container keeps a
    /// sign-in for later requests of the same test.
    /// </summary>
    private HttpClient NewClient() => new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = _web.Base };
    private string Get(string path) => _client.GetStringAsync(path).Result;
    private string Post(string path, string json) => _client.PostAsync(path, new StringContent(json, Encoding.UTF8, Json)).Result.Content.ReadAsStringAsync().Result;
    private HttpResponseMessage Send(string path) => _client.GetAsync(path).Result;
    private byte[] Bytes(string path) => Send(path).Content.ReadAsByteArrayAsync().Result;
    private string Location(string path) => Send(path).Headers.Location.ToString();
    private object Value(string column, int id) => _helpDesk.ExecuteScalar("SELECT [" + column + "] FROM [tblDts] WHERE [nID] = " + id);

    [Fact]
    public void AppSendsToLogonAndGivesItsSettings()
    {
        Assert.Equal("/connect/logon.asp", Location("/"));
        Assert.Equal("en-US", Get("/App/GetCulture"));
        Assert.Equal("{\"GoogleClientID\":\"census-web.apps.example.org\",\"MSAzureAuthEnabled\":\"1\"}", Get("/App/LogonPageInfo"));
    }

    [Fact]
    public void MathCalcReadsAndWritesTheLocalesNumbers()
    {
        // In en-US, 1.5 + 2.25 gives 3.75. In de-DE, 1.234,50 reads as 1234.50, and times 3 gives
        // 3703,50 with no group separator. Input that is not a number gives 0.
        Assert.Equal("3.75", Get("/VNMathCalc/APlusB_Curr?V1=1.5&V2=2.25&L=en-US"));
        Assert.Equal("3703,50", Get("/VNMathCalc/ATimesB_Curr?Q=3&V=1.234,50&L=de-DE"));
        Assert.Equal("0", Get("/VNMathCalc/APlusB_Curr?V1=abc&V2=1&L=en-US"));
    }

    [Fact]
    public void HostServesOnAfterAClientLeavesMidRequest()
    {
        Assert.Equal("3", Get("/VNMathCalc/APlusB_Curr?V1=1&V2=2&L=en-US"));
        using (var left = new System.Net.Sockets.TcpClient("127.0.0.1", _web.Base.Port))
        {
            // Declares 100 body bytes but sends three and closes; after the pause the host must
            // still answer the next request.
            byte[] request = Encoding.ASCII.GetBytes("POST /VNMathCalc/APlusB_Curr HTTP/1.1\r\nHost: " + _web.Base.Authority + "\r\nContent-Length: 100\r\n\r\nabc");
            left.GetStream().Write(request, 0, request.Length);
        }
        System.Threading.Thread.Sleep(1500);
        Assert.Equal("3", Get("/VNMathCalc/APlusB_Curr?V1=1&V2=2&L=en-US"));
    }

    [Fact]
    public void WebGetDataFillsTheViewsFieldListEscaped()
    {
        // The name's angle brackets and ampersand come back as XML entities; an unknown ID gives
        // empty text.
        Assert.Equal("<res><name>Laptop &lt;Dell&gt; &amp; dock</name><sn>SN-20</sn><tag>AT-20</tag></res>", Get("/VNWeb/GetData?ID=20&Proj=1&View=1"));
        Assert.Equal("", Get("/VNWeb/GetData?ID=99&Proj=1&View=1"));
    }

    [Fact]
    public void FindRecordsByLocationAuditsTheRecordsFound()
    {
        var before = DateTime.Now.AddSeconds(-2);
        // Head Office holds records 20 and 21, and finding them stamps LastAudit later than the
        // test's start time.
        Assert.StartsWith("{\"Data\":{\"IdCollection\":[20,21]},\"Result\":true", Post("/Resources/FindRecordsByLocation", "{\"UserName\":\"admin\",\"ProjectName\":\"Help Desk\",\"Location\":\"Head Office\"}"));
        Assert.True((DateTime)Value("LastAudit", 21) > before);
        // Without a Location the answer has Result false and error code 1.
        Assert.Contains("\"Result\":false,\"ErrorCodes\":[{\"Id\":1,\"Message\":\"Location is required\"}]", Post("/Resources/FindRecordsByLocation", "{\"UserName\":\"admin\",\"ProjectName\":\"Help Desk\"}"));
    }

    [Fact]
    public void UpdateFieldsSavesValuesByFieldID()
    {
        string serial = TestDb.NewName("SN-");
        // Field ID 3 writes the Serial_Number column of record 23.
        Assert.Equal("{\"Result\":true,\"ErrorCodes\":[]}", Post("/Resources/UpdateFields", "{\"UserName\":\"admin\",\"ProjectName\":\"Help Desk\",\"RecordId\":23,\"fieldValues\":{\"3\":\"" + serial + "\"}}"));
        Assert.Equal(serial, Value("Serial_Number", 23));
    }

    [Fact]
    public void ConfigurationSettingsGiveTheRecordIfItMeetsTheValues()
    {
        string request = "{\"UserName\":\"admin\",\"ProjectName\":\"Help Desk\",\"RecordId\":22,\"fieldValues\":{\"6\":\"LOC\"}}";
        // The settings come back as a JSON string inside JSON, hence the escaped quotes. Field 6
        // set to 2 gives the Printer setting; set to 1 it gives empty Data.
        Assert.Contains("\\\"tName\\\":\\\"Printer\\\"", Post("/Resources/GetConfigurationSettings", request.Replace("LOC", "2")));
        Assert.StartsWith("{\"Data\":\"\",\"Result\":true", Post("/Resources/GetConfigurationSettings", request.Replace("LOC", "1")));
    }

    [Fact]
    public void DeleteBatchDeletesTheRecords()
    {
        // Deletes first so the insert also works on a rerun.
        _helpDesk.ExecuteNonQuery("DELETE FROM [tblDts] WHERE [nID] IN (90, 91)");
        _helpDesk.ExecuteNonQuery("INSERT INTO [tblDts] ([nID], [tName]) VALUES (90, 'Old'), (91, 'Older')");
        Assert.Contains("\"Result\":true", Post("/ServiceCore/DeleteBatch", "{\"Project\":\"Help Desk\",\"UserID\":1,\"RecordIDs\":[90,91]}"));
        Assert.Null(Value("tName", 91));
    }

    [Fact]
    public void UserConfirmationStampsIssueManagerRecordsOnly()
    {
        var before = DateTime.Now.AddSeconds(-2);
        Assert.Contains("\"Result\":true", Post("/ServiceCore/UserConfirmation", "{\"Project\":\"Help Desk\",\"RecordIDs\":[22,23]}"));
        Assert.True((DateTime)Value("User_Confirmation", 22) > before);
        // The same call for the Assets project must leave record 10's column DBNull.
        Post("/ServiceCore/UserConfirmation", "{\"Project\":\"Assets\",\"RecordIDs\":[10]}");
        Assert.Equal(DBNull.Value, TestDb.Open("census_assets").ExecuteScalar("SELECT [User_Confirmation] FROM [tblDts] WHERE [nID] = 10"));
    }

    [Fact]
    public void GetListGivesAQuerysRecordsToASignedInUser()
    {
        string list = "/ServiceCore/GetList?project=Help%20Desk&QueryID=";
        // Without a sign-in the list answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, Send(list + "1").StatusCode);
        // Signs in: the inner call gets the authorize endpoint's redirect to the host's
        // signin-oidc, and the outer call follows it through the same client so its cookies are
        // kept.
        Location(Location("http://127.0.0.1:8930/ms/authorize?redirect_uri=" + _web.Base + "signin-oidc&state=/&login_hint=mjones@example.org"));
        Assert.StartsWith("[{\"ID\":20,\"Name\":\"Laptop <Dell> & dock\",\"Serial Number\":\"SN-20\"},{\"ID\":21,", Get(list + "1"));
        // With a layout and field template, rows are keyed by field ID instead of field name; an
        // unknown query gives empty text.
        Assert.StartsWith("[{\"2\":\"Laptop <Dell> & dock\",\"4\":\"AT-20\"},", Get(list + "2&LayoutID=1&FieldTemplate=2"));
        Assert.Equal("", Get(list + "9"));
    }

    [Fact]
    public void FindFirstUserInputFindsAUserOrResourceByAnyKey()
    {
        // The project may be given by ID or by name, and the key can match a user or a resource;
        // no match gives "Invalid request".
        Assert.StartsWith("{\"1\":3,\"3\":\"Mary Jones\",\"2\":\"mjones\"", Get("/ServiceCore/FindFirstUserInput?project=8&MatchKey=E003"));
        Assert.Equal("{\"1\":21,\"2\":\"Phone\",\"3\":\"SN-21\",\"4\":\"AT-21\",\"6\":1}", Get("/ServiceCore/FindFirstUserInput?project=Help%20Desk&MatchKey=AT-21"));
        Assert.Equal("Invalid request", Get("/ServiceCore/FindFirstUserInput?project=Help%20Desk&MatchKey=nothing"));
    }

    [Fact]
    public void TokenComesFromTheRequestOrItsState()
    {
        // Without a Token parameter a value is built from state; a given Token is returned as it
        // is. The dispatcher test expects the same value.
        Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", Get("/TokenCreator/Index?state=abc"));
        Assert.Equal("t1", Get("/TokenCreator/Index?state=abc&Token=t1"));
    }

    [Fact]
    public void DispatcherSendsToTheTokensViewSession()
    {
        string url = "/URLDispatcher/Index?Project=Help%20Desk&state=abc&View=";
        // A named view gets an absolute redirect with VS=1 first and the token and Issue=0
        // appended. A numeric view gets no VS=1, and without a project the query goes to the logon
        // page after UD=1.
        Assert.Equal(_web.Base + "connect/views/resources.asp?VS=1&Project=Help+Desk&state=abc&View=Resources&Token=a9993e364706816aba3e25717850c26c9cd0d89d&Issue=0",
            Location(url + "Resources"));
        Assert.DoesNotContain("?VS=1&", Location(url + "2"));
        Assert.Equal("/connect/logon.asp?UD=1&View=1&x=2", Location("/URLDispatcher/Index?View=1&x=2"));
    }

    [Fact]
    public void ChoicesByFieldOrTable()
    {
        // GetSQL shows the choice query for field 6, and q filters the values by text. TBL with DS
        // lists the table's rows, and GetValues_Simple puts them under Table1. An unknown user
        // gives empty text.
        Assert.Equal("SELECT [nID] AS [id], [tName] AS [text]\n FROM [tblLocation]\n\n\n\n ORDER BY [nChoiceID] ", Get("/VNChoices/GetSQL?Proj=30&FID=6&UN=jsmith"));
        Assert.Equal("{\"results\":[{\"id\":1,\"text\":\"Head Office\"}]}", Get("/VNChoices/GetValues?Proj=30&FID=6&q=Head"));
        Assert.Equal("{\"results\":[{\"id\":1,\"text\":\"Head Office\"},{\"id\":2,\"text\":\"Warehouse\"}]}", Get("/VNChoices/GetValues?Proj=30&TBL=tblLocation&DS=64"));
        Assert.Equal("{\"Table1\":[{\"id\":2,\"text\":\"Warehouse\"}]}", Get("/VNChoices/GetValues_Simple?Proj=30&TBL=tblLocation&DS=64&q=Ware"));
        Assert.Equal("", Get("/VNChoices/GetValues?Proj=30&UN=nobody"));
    }

    [Fact]
    public void ViewIconGivesTheFileOrSendsToThePicture()
    {
        // Record 20 gets the icon file's bytes, record 21 with View=1 is sent to its picture, and
        // record 22 to the default icon.
        Assert.Equal(File.ReadAllBytes(Path.GetFullPath(Path.Combine(TestSession.LogonInfoFile, "../../ServiceCensusCore/Content/census.png"))), Bytes("/ViewIcon/GetImage?project=30&id=20"));
        Assert.Equal("https://pics.example.org/phone.png", Location("/ViewIcon/GetImage?project=30&id=21&View=1"));
        Assert.Equal("/connect/theme/images/images/sliconrec.png", Location("/ViewIcon/GetImage?project=30&id=22"));
    }

    [Fact]
    public void ViewUISendsToTheDefaultLanguagesScript()
    {
        // The helpdesk view is sent to its de-DE script.
        Assert.Equal("/connect/helpdesk/localization/de-DE/Resourcesv.de-DE.js", Location("/ViewUI/GetResources?view=helpdesk"));
    }
}
