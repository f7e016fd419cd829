using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the PubNub broker and the SQL Server stand-in (on Schema.sql and one SystemData row) for the tests.
public sealed class StandIns : IDisposable
{
    /// <summary>
    /// Child processes, killed on Dispose.
    /// </summary>
    private readonly List<Process> processes = new List<Process>();

    public StandIns()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // A fresh database file per run, so no state survives from earlier runs.
        string db = Path.Combine(Path.GetTempPath(), "alvelix-" + Guid.NewGuid().ToString("N") + ".db");
        this.Start(Path.Combine(dir, "PubnubServer.exe") + " 8091", 8091);
        this.Start(Path.Combine(dir, "SqlServer.exe") + " 1433 " + db + " " + Path.Combine(dir, "Schema.sql"), 1433);
        // Tests update SystemData without a WHERE clause and read it as a scalar, so exactly one
        // row is needed.
        StandIns.Execute("INSERT INTO SystemData (DB_Serial) VALUES ('1')");
        // This also runs at process exit, so the children are killed even if the fixture is never
        // disposed. Exited ones are skipped on a second pass.
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => this.Dispose();
    }

    private void Start(string arguments, int port)
    {
        this.processes.Add(Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false }));
        Assert.True(StandIns.WaitUntil(() =>
        {
            try
            {
                using (new TcpClient("localhost", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }));
    }

    public void Dispose()
    {
        foreach (Process process in this.processes.Where(p => !p.HasExited))
            process.Kill();
    }

    public static bool WaitUntil(Func<bool> condition, int seconds = 60)
    {
        // Polls every 250 ms. The condition is checked before the deadline, so it runs at least
        // once even with zero seconds, and its exceptions propagate.
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end)
                return false;
            Thread.Sleep(250);
        }
        return true;
    }

    public static void Execute(string sql)
    {
        // ExecuteScalar runs the whole batch, so every semicolon-separated statement executes.
        StandIns.Scalar(sql);
    }

    public static object Scalar(string sql)
    {
        // A new connection is opened per call. Returns the first column of the first row, null
        // when there are no rows, and DBNull.Value for SQL NULL.
        using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["AlveLix"].ConnectionString))
        using (SqlCommand command = new SqlCommand(sql, connection))
        {
            connection.Open();
            return command.ExecuteScalar();
        }
    }

    /// <summary>
    /// Returns the broker's "tt" field, the timetoken of this message.
    /// </summary>
    public static string Publish(string channel, string json)
    {
        using (WebClient client = new WebClient())
            return (string)JToken.Parse(client.UploadString("http://localhost:8091/publish/" + channel, json))["tt"];
    }

    /// <summary>
    /// The uuids of the channel's current occupants.
    /// </summary>
    public static List<string> HereNow(string channel)
    {
        using (WebClient client = new WebClient())
            return JToken.Parse(client.DownloadString("http://localhost:8091/herenow/" + channel))["occupants"].Select(o => (string)o["uuid"]).ToList();
    }

    public static void Leave(string channel, string uuid)
    {
        using (WebClient client = new WebClient())
            client.DownloadString("http://localhost:8091/leave/" + channel + "?uuid=" + uuid);
    }

    /// <summary>
    /// Raw response text; callers only search it with Contains.
    /// </summary>
    public static string ControlHistory()
    {
        using (WebClient client = new WebClient())
            return client.DownloadString("http://localhost:8091/history/" + StringResolver.GetString(-529994666));
    }
}
