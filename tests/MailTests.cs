/*
 * Tests the incoming mail scan end to end. Each test empties the box and this user's integration
 * rows, adds integrations with AddIntegration and drops raw messages with Drop. It then runs
 * IncomingMailMonitor.Start and reads tblIssues and tblRecentlySeenEmails to see which messages
 * became records and how each was marked. In these tests status 1 goes with a message that became
 * a record, and status 2 with one that did not; setting a row back to 0 lets the next scan try it
 * again. The last test reaches the service's private timer, OnStart and OnStop by reflection.
 */
using System;
using System.IO;
using System.Reflection;
using CyneZo;
using MqCenCore;
using MqMailCheck;
using MqRulesNET;
using MqUtilsNET;
using Xunit;

/// <summary>The mail scan against the Dovecot POP3 box "test" that servers/pop3.sh starts.</summary>
public class MailTests
{
    /// <summary>
    /// A parent thread that reports it is not running.
    /// </summary>
    private class Stopped : IMqServiceThread
    {
        public bool Running => false;
    }

    private static readonly string Box = Path.Combine(Environment.GetEnvironmentVariable("CENSUS_POP3_DIR") ?? "/tmp/census-pop3", "mail/test/Maildir");
    private readonly VNDataStore _db = TestDb.Open();

    public MailTests()
    {
        Environment.SetEnvironmentVariable("CENSUS_LOGON_INFO_FILE", TestSession.LogonInfoFile);
        // The locked-component test turns this off; it is set again for each test because xUnit
        // builds a new instance per test.
        CHILKATMAILLib2.ChilkatMailMan2.UnlockedForTests = true;
        // Empties new and cur so messages left by an earlier test are not fetched by this one.
        foreach (var file in Directory.GetFiles(Box + "/new")) File.Delete(file);
        foreach (var file in Directory.GetFiles(Box + "/cur")) File.Delete(file);
        // Only integration rows are removed; seen rows stay, and Seen filters by the random ID of
        // this test's integration.
        _db.ExecuteNonQuery("DELETE FROM tblMailIntegrations WHERE tPopUser = 'test'");
    }

    private int AddIntegration(bool enabled)
    {
        int id = new Random().Next(1000, 1000000);
        _db.ExecuteNonQuery("INSERT INTO tblMailIntegrations VALUES (" + id + ", 1, 'Test', 'test@example.org', '127.0.0.1', "
            + (Environment.GetEnvironmentVariable("CENSUS_POP3_PORT") ?? "11110") + ", 'test', 'HelpDeskMailPassword', "
            + (enabled ? 1 : 0) + ", '" + DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss") + "', 201, 202, 203)");
        return id;
    }

    /// <summary>
    /// Writes one message under a unique name into the box's new folder, with CRLF line ends and no
    /// To header when to is null. The "r" date format labels the time GMT without converting it, so
    /// callers pass UTC times.
    /// </summary>
    private static void Drop(string subject, string to, DateTime date)
    {
        File.WriteAllText(Path.Combine(Box, "new", TestDb.NewName("m")), "From: Ann <ann@example.org>\r\n" + (to == null ? "" : "To: " + to + "\r\n")
            + "Subject: " + subject + "\r\nDate: " + date.ToString("r") + "\r\n\r\nBody of " + subject + "\r\n");
    }

    /// <summary>
    /// Statuses of the integration's seen rows in ascending order, e.g. "1,2"; empty text when
    /// there are none.
    /// </summary>
    private string Seen(int integrationID) =>
        string.Join(",", _db.Execute_GetIDs("SELECT nStatus FROM tblRecentlySeenEmails WHERE nIntegrationID = " + integrationID + " ORDER BY nStatus"));

    /// <summary>
    /// NewName makes each subject unique, so a count above 1 means a duplicate record.
    /// </summary>
    private int Records(string subject) => _db.ExecuteScalar("SELECT COUNT(*) FROM tblIssues WHERE Subject = '" + subject + "'").IfNullL();

    [Fact]
    public void ScanTurnsNewMailIntoOneRecordAndSkipsDisabledIntegrations()
    {
        int enabled = AddIntegration(true), disabled = AddIntegration(false);
        string subject = TestDb.NewName("Printer ");
        Drop(subject, "test@example.org", DateTime.UtcNow);
        string temp = Path.Combine(Path.GetTempPath(), "census-datafiles", "1");
        Directory.CreateDirectory(temp);

        // With a stopped parent the scan must leave the message unmarked, so the next scans still
        // treat it as new.
        new IncomingMailMonitor { ParentThread = new Stopped() }.Start();
        Assert.Equal("", Seen(enabled));

        // Two scans of the same message must still give exactly one record.
        new IncomingMailMonitor().Start();
        new IncomingMailMonitor().Start();
        Assert.Equal(1, Records(subject));
        var row = _db.GetRow("SELECT * FROM tblIssues WHERE Subject = '" + subject + "'");
        // Trim drops the CRLF that Drop puts after the body.
        Assert.Equal("Body of " + subject, row.Get("Description").Trim());
        Assert.Equal("ann@example.org", row.Get("Requester"));
        Assert.Equal("1", Seen(enabled));
        Assert.Equal("", Seen(disabled));
        Assert.False(Directory.Exists(temp));
        Assert.True((DateTime)_db.ExecuteScalar("SELECT dTimeStamp FROM tblMailIntegrations WHERE nID = " + enabled) > DateTime.Now.AddMinutes(-10));
    }

    [Fact]
    public void LockedMailComponentIntegratesAndMarksNothing()
    {
        CHILKATMAILLib2.ChilkatMailMan2.UnlockedForTests = false;
        int id = AddIntegration(true);
        string subject = TestDb.NewName("Locked ");
        Drop(subject, "test@example.org", DateTime.UtcNow);

        new IncomingMailMonitor().Start();
        Assert.Equal(0, Records(subject));
        Assert.Equal("", Seen(id));
    }

    [Fact]
    public void OldMailAndMailWithoutToFailUntilMarkedUnprocessed()
    {
        int id = AddIntegration(true);
        string old = TestDb.NewName("Old "), noTo = TestDb.NewName("NoTo ");
        // A message dated 2020 and one with no To header both get status 2 and no record.
        Drop(old, "test@example.org", new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc));
        Drop(noTo, null, DateTime.UtcNow);

        new IncomingMailMonitor().Start();
        Assert.Equal("2,2", Seen(id));
        Assert.Equal(0, Records(old) + Records(noTo));

        // Resetting the older message's row to 0 lets the next scan make its record and mark it 1,
        // while the no-To message stays 2, giving "1,2".
        _db.ExecuteNonQuery("UPDATE tblRecentlySeenEmails SET nStatus = 0 WHERE nIntegrationID = " + id + " AND dMessageDate < '2021-01-01'");
        new IncomingMailMonitor().Start();
        Assert.Equal(1, Records(old));
        Assert.Equal(0, Records(noTo));
        Assert.Equal("1,2", Seen(id));
    }

    [Fact]
    public void ServiceStartsTimerOfSettingMinutesAndStopsIt()
    {
        var service = new MqMailCheck.MqMailCheck();
        // After OnStart the private static timer must be enabled at 60000 ms, one minute; OnStop
        // must disable the same object.
        var timer = typeof(MqMailCheck.MqMailCheck).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Static);
        typeof(MqMailCheck.MqMailCheck).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
        var started = (System.Timers.Timer)timer.GetValue(null);
        Assert.True(started.Enabled);
        Assert.Equal(60000, started.Interval);

        typeof(MqMailCheck.MqMailCheck).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
        Assert.False(started.Enabled);
    }
}
