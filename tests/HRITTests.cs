/*
 * These tests cover the MqHRITActionExec plug-in. It queues actions per employee or per resource
 * into tblActionExec of the actions store and later runs them with ExecuteActions, writing status
 * back into the users and assets stores. The constructor reloads the test data before opening the
 * session, so each test starts from the same rows whatever an earlier test changed. Statuses are
 * compared as the numbers stored in the tables.
 */
using System;
using System.IO;
using System.Linq;
using CyneZo;
using MqCenCore;
using MqHRITActionExec;
using Xunit;

public class HRITTests
{
    private readonly VNDataStore _actions = TestDb.Open("census_actions");
    private readonly VNDataStore _assets = TestDb.Open("census_assets");
    private readonly VNDataStore _users = TestDb.Open("census_users");
    private readonly MqCensusSessionCore _session;

    public HRITTests()
    {
        // Runs before the session opens, so the session reads the reloaded settings and rows.
        TestData.Reload();
        _session = TestSession.Open();
    }

    /// <summary>
    /// REPLACE INTO either inserts the setting or overwrites its current value, so it works whether
    /// or not the row exists.
    /// </summary>
    private void Set(string setting, string value) =>
        TestDb.Open().ExecuteNonQuery("REPLACE INTO [tblSettings] ([tName], [tValue]) VALUES ('" + setting + "', '" + value + "')");

    /// <summary>
    /// Takes a raw SQL condition and gives the queued action IDs in ascending order.
    /// </summary>
    private int[] Queued(string where) => _actions.Execute_GetIDs("SELECT [nActionID] FROM [tblActionExec] WHERE " + where + " ORDER BY [nActionID]");

    /// <summary>
    /// Reads one column of a resource row in the assets store's tblDts, keyed by nID.
    /// </summary>
    private object Resource(int id, string column) => new DBTable(_assets, "tblDts").GetRecordValue(id, "nID", column);

    [Fact]
    public void EmployeeActionsAreQueuedOnceUnderOneExecution()
    {
        var plugIn = new MqHRITActionExec.MqHRITActionExec();
        plugIn.AddActionsToBeExecuted(_assets.MQDataStore, _actions.MQDataStore, 2, actionEventType.deprovisioning, _session);
        // The second call for the same employee and event adds nothing. Both actions stay under
        // execution 4, with composite IDs 1 and 2 and a single status.
        plugIn.AddActionsToBeExecuted(_assets.MQDataStore, _actions.MQDataStore, 2, actionEventType.deprovisioning, _session);

        Assert.Equal(new[] { 3, 8 }, Queued("[nID] = 4"));
        Assert.Equal(new[] { 1, 2 }, _actions.Execute_GetIDs("SELECT [nCompositeID] FROM [tblActionExec] WHERE [nID] = 4 ORDER BY 1"));
        Assert.Equal(new[] { 1 }, _actions.Execute_GetIDs("SELECT DISTINCT [nStatus] FROM [tblActionExec] WHERE [nID] = 4"));

        // With ActionsExecutionMode set to "2", the provisioning actions queued next start at
        // status 2 instead of 1.
        Set("ActionsExecutionMode", "2");
        _actions.ExecuteNonQuery("DELETE FROM [tblActionExec] WHERE [nID] = 2");
        plugIn.AddActionsToBeExecuted(_assets.MQDataStore, _actions.MQDataStore, 4, actionEventType.provisioning, _session);
        Assert.Equal(new[] { 9, 10, 11 }, Queued("[nID] = 5"));
        Assert.Equal(new[] { 2 }, _actions.Execute_GetIDs("SELECT DISTINCT [nStatus] FROM [tblActionExec] WHERE [nID] = 5"));
    }

    [Fact]
    public void ResourceActionsAreQueuedAndItsDeprovisioningStatusSet()
    {
        var plugIn = new MqHRITActionExec.MqHRITActionExec();
        // Resource 10 has an action to run, so it is queued and the resource marked IN_PROGRESS
        // rather than complete.
        plugIn.AddActionsToBeExecutedByResource(_assets.MQDataStore, _actions.MQDataStore, 10, 0, actionEventType.deprovisioning, _session);
        Assert.Equal(new[] { 4 }, Queued("[nID] = 4"));
        Assert.Equal((int)MqEnumsHRIT.DeprovResourceStatus.IN_PROGRESS, Resource(10, "Status"));

        // No such action: de-provisioned at once, unallocated, its request cleared; physical, so marked to be deleted.
        plugIn.AddActionsToBeExecutedByResource(_assets.MQDataStore, _actions.MQDataStore, 11, 0, actionEventType.deprovisioning, _session);
        Assert.Equal((int)MqEnumsHRIT.DeprovResourceStatus.COMPLETE, Resource(11, "Status"));
        Assert.Equal((int)MqEnumsHRIT.AssetStatus.UNALLOCATED, Resource(11, "Asset_Status"));
        Assert.Equal("", Resource(11, "Allocated_To_Person"));
        Assert.Equal("-1", Resource(11, "To_Be_Deleted"));

        // Not physical: not to be deleted, its own actions created from the templates of its type.
        plugIn.AddActionsToBeExecutedByResource(_assets.MQDataStore, _actions.MQDataStore, 13, 2, actionEventType.deprovisioning, _session);
        Assert.Equal(DBNull.Value, Resource(13, "To_Be_Deleted"));
        Assert.Equal("", Resource(13, "Deprov_Request_Reason"));
        Assert.Equal(new[] { 21 }, _assets.Execute_GetIDs("SELECT [nActID] FROM [tblActRes] WHERE [nResID] = 13"));

        // Provisioning of resource 16 queues its action 7 under execution 5 and sets the resource
        // status to 1.
        plugIn.AddActionsToBeExecutedByResource(_assets.MQDataStore, _actions.MQDataStore, 16, 0, actionEventType.provisioning, _session);
        Assert.Equal(new[] { 7 }, Queued("[nID] = 5"));
        Assert.Equal(1, Resource(16, "Status"));
    }

    [Fact]
    public void ExecuteActionsRunsEachStep()
    {
        // Uses CENSUS_SERVERS_DIR when set, else a census-servers folder under the temp path. The
        // log's length is taken before the run so only the mail sent by this run is searched.
        string smtpLog = Path.Combine(Environment.GetEnvironmentVariable("CENSUS_SERVERS_DIR") ?? Path.Combine(Path.GetTempPath(), "census-servers"), "smtp.log");
        long logStart = new FileInfo(smtpLog).Length;

        new MqHRITActionExec.MqHRITActionExec().ExecuteActions(_session);

        // 1. jsmith's only job ended: terminated, de-provisioning queued; mjones keeps a job: only the ended job's resources.
        Assert.Equal(3, new DBTable(_users, "tblUser").GetRecordValue(2, "nID", "Employment_Status"));
        Assert.Equal(5, Resource(13, "Status"));
        Assert.Equal(2, Resource(14, "Status"));
        // 2. The expired badge and the requested tablet had their actions queued, and (4.) run.
        Assert.Equal(DBNull.Value, Resource(16, "Request_Type"));
        // 3. Manual, help-desk and approval actions under way were completed; 4. the chained ones started.
        Assert.Equal(new[] { 1, 2, 3, 6, 7, 8, 9, 12 }, Queued("[nStatus] = 3"));
        Assert.Equal(new[] { 10 }, Queued("[nStatus] = 2 AND [nTicketID] = 1"));
        Assert.Equal("Open firewall port", TestDb.Open("census_helpdesk").ExecuteScalar("SELECT [tName] FROM [tblChange] WHERE [nID] = 1"));
        Assert.Equal(new[] { 11 }, Queued("[nStatus] = 1"));
        var mail = File.ReadAllText(smtpLog).Substring((int)logStart);
        Assert.Contains("Subject: John Smith has left", mail);
        Assert.Contains("Subject: Badge SN-15 expired", mail);
        // Reads the account from the test LDAP server to check that the run changed its
        // description.
        var account = new System.DirectoryServices.DirectoryEntry("LDAP://127.0.0.1:3890/uid=jsmith,ou=people,dc=census,dc=test", "cn=admin,dc=census,dc=test", "census");
        Assert.Equal("Account disabled", account.Properties["description"].Value);
        // 5. Resources whose actions are all complete.
        Assert.Equal(5, Resource(12, "Status"));
        Assert.Equal(5, Resource(15, "Status"));
        Assert.Equal(2, Resource(16, "Status"));
    }

    [Fact]
    public void ResourceOfTwoAssignmentsIsDeprovisionedOnce()
    {
        // Gives resource 15 a second assignment through a new tblEmpRes row, so two paths lead to
        // its de-provisioning.
        _assets.ExecuteNonQuery("UPDATE [tblDts] SET [Asset_Type] = 2 WHERE [nID] = 15");
        _assets.ExecuteNonQuery("INSERT INTO [tblEmpRes] VALUES (4, 15, 301)");

        new MqHRITActionExec.MqHRITActionExec().ExecuteActions(_session);

        Assert.Equal(5, Resource(15, "Status"));
        // Only actions 6 and 22 are linked, showing the second assignment did not create a second
        // set.
        Assert.Equal(new[] { 6, 22 }, _assets.Execute_GetIDs("SELECT [nActID] FROM [tblActRes] WHERE [nResID] = 15 ORDER BY 1"));
    }

    [Fact]
    public void UnfinishedActionsWait()
    {
        // Leaving these actions without status or approval, with a command that exits 3, keeps
        // them from completing. Clearing the help-desk close dates does the same for ticket
        // actions.
        _actions.ExecuteNonQuery("UPDATE [tblDts] SET [Action_Status] = NULL, [Approval] = NULL, [Command] = 'exit 3' WHERE [nID] IN (1, 7, 9)");
        TestDb.Open("census_helpdesk").ExecuteNonQuery("UPDATE [tblDts] SET [Close_Date] = NULL");

        new MqHRITActionExec.MqHRITActionExec().ExecuteActions(_session);

        Assert.Equal(new[] { 1, 2, 9 }, Queued("[nStatus] = 2 AND [nID] < 3"));
        Assert.Equal(new[] { 10, 11 }, Queued("[nStatus] = 1 AND [nID] = 2"));
        Assert.Equal(new[] { 7 }, Queued("[nStatus] = 1 AND [nID] > 2"));
        // Its action did not finish, so resource 16 keeps status 1.
        Assert.Equal(1, Resource(16, "Status"));
    }

    [Fact]
    public void SingleRowJobsTerminateTheEmployee()
    {
        // The job data source is set to one row per employee, so end dates are read from the
        // employee's own tblUser row.
        Set("WebJobDataSource", ((int)MqEnumsHRIT.WebJobDataSource.SINGLE_ROW_FOR_EMPLOYEE).ToString());
        _users.ExecuteNonQuery("UPDATE [tblUser] SET [End_Date] = '2020-02-01', [End_Time] = '1900-01-01 08:00:00' WHERE [nID] = 4");

        new MqHRITActionExec.MqHRITActionExec().ExecuteActions(_session);

        // User 4, given an end date, is terminated alongside user 2, while user 3 stays at status
        // 1.
        Assert.Equal(new[] { 2, 4 }, _users.Execute_GetIDs("SELECT [nID] FROM [tblUser] WHERE [Employment_Status] = 3 ORDER BY 1"));
        Assert.Equal(1, new DBTable(_users, "tblUser").GetRecordValue(3, "nID", "Employment_Status"));
        Assert.Equal(new[] { 3, 8 }, Queued("[nID] = 4"));
    }
}
