using System;
using CyneZo;
using MqDBTools404;

/// <summary>The databases that db/start.sh loads, on the port that CENSUS_DB_PORT names.</summary>
static class TestDb
{
    public static VNDataStore Open(string database = "census_def")
    {
        string port = Environment.GetEnvironmentVariable("CENSUS_DB_PORT") ?? "3307";
        return new VNDataStore(new CMqDataStore(database, "Server=127.0.0.1;Port=" + port + ";User ID=census;Database=" + database));
    }

    public static string NewName(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
}
