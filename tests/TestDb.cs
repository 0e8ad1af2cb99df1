/*
 * Shared helpers: database connections, unique names, a trusted session from the test logon file
 * and a reload of the seed data. Parallel test runs are off for the whole assembly because the
 * tests share these databases, the mail box and process environment variables.
 */
using System;
using CyneZo;
using MqDBTools404;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The databases that db/start.sh loads, on the port that CENSUS_DB_PORT names.</summary>
static class TestDb
{
    public static VNDataStore Open(string database = "census_def")
    {
        string port = Environment.GetEnvironmentVariable("CENSUS_DB_PORT") ?? "3307";
        return new VNDataStore(new CMqDataStore(database, "Server=127.0.0.1;Port=" + port + ";User ID=census;Database=" + database));
    }

    /// <summary>
    /// Appends the first eight hex digits of a new GUID, e.g. "Printer " becomes "Printer
    /// 3f2a9c1b".
    /// </summary>
    public static string NewName(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
}

static class TestSession
{
    /// <summary>
    /// Four levels up from the test binaries' folder, then db/logoninfo.txt.
    /// </summary>
    public static readonly string LogonInfoFile = System.IO.Path.GetFullPath(System.IO.Path.Combine(
        System.AppDomain.CurrentDomain.BaseDirectory, "../../../../db/logoninfo.txt"));

    public static MqCenCore.MqCensusSessionCore Open(string user = null)
    {
        var logon = new MqCenCore.VNLogonInfoFile(LogonInfoFile);
        var session = new MqCenCore.MqCensusSessionCore();
        // Fails the test at once when the session does not open, so a returned session is open.
        Xunit.Assert.True(session.OpenTrustedSession(user ?? logon.User, logon.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"));
        return session;
    }
}

static class TestData
{
    /// <summary>Loads the schema and seed anew (db/start.sh).</summary>
    public static void Reload()
    {
        var start = new System.Diagnostics.ProcessStartInfo("bash", System.IO.Path.GetFullPath(System.IO.Path.Combine(
            System.AppDomain.CurrentDomain.BaseDirectory, "../../../../db/start.sh"))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var process = System.Diagnostics.Process.Start(start))
        {
            // Reads the script's error output to its end before waiting, then requires exit code
            // 0.
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            Xunit.Assert.Equal(0, process.ExitCode);
        }
    }
}
