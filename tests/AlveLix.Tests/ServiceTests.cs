using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

/// <summary>
/// xUnit builds a new instance per test, so the constructor resets the tables and picks a fresh
/// channel each time, while StandIns is shared across the class.
/// </summary>
public sealed class ServiceTests : IClassFixture<StandIns>, IDisposable
{
    // Each host runs in its own AppDomain, as the service runs in its own process.
    public sealed class TestHost : ServiceHost
    {
        /// <summary>
        /// Exposes the protected OnStart; the service gets no start arguments.
        /// </summary>
        public void Start()
        {
            this.OnStart(null);
        }

        /// <summary>
        /// Hides the inherited Stop so that callers holding a TestHost reach OnStop directly.
        /// </summary>
        public new void Stop()
        {
            this.OnStop();
        }
    }

    /// <summary>
    /// Seven characters is the only length the service is expected to store. A new channel per test
    /// keeps earlier tests' presence and history out.
    /// </summary>
    private readonly string channel = Guid.NewGuid().ToString("N").Substring(0, 7);
    private readonly string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", DateTime.Now.ToString("yyyyMMdd") + ".log");
    private readonly long logStart;
    private readonly List<TestHost> hosts = new List<TestHost>();

    public ServiceTests(StandIns standIns)
    {
        // Only log text written after this offset counts for this test. The offset is 0 when
        // today's log does not exist yet.
        this.logStart = File.Exists(this.logFile) ? new FileInfo(this.logFile).Length : 0;
        // A NULL timetoken leaves no stored catch-up point. Rows 12 and 13 are the known messages
        // the receipt tests address.
        StandIns.Execute("DELETE FROM SMSMsg; DELETE FROM SMSFailed; DELETE FROM MMSMsg; UPDATE SystemData SET PNDeliveryReceiptTimeToken = NULL, PNChannelSMSReceipt = '" + this.channel + "'; INSERT INTO SMSMsg (SMSMsgID, Mobile) VALUES (12, '0412345678'); INSERT INTO SMSMsg (SMSMsgID, Mobile) VALUES (13, '0412345679')");
    }

    public void Dispose()
    {
        // Every host is stopped, and presence must then drain to zero so the next test's occupant
        // counts start empty.
        foreach (TestHost host in this.hosts)
            host.Stop();
        Assert.True(StandIns.WaitUntil(() => StandIns.HereNow(this.channel).Count == 0));
    }

    private TestHost Start()
    {
        // The new domain shares the base directory and configuration file, so the host reads the
        // same settings as the tests.
        AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
        // The count suffix gives each domain within a test a distinct name.
        AppDomain domain = AppDomain.CreateDomain("host" + this.hosts.Count, null, setup);
        TestHost host = (TestHost)domain.CreateInstanceAndUnwrap(typeof(TestHost).Assembly.FullName, typeof(TestHost).FullName);
        this.hosts.Add(host);
        host.Start();
        return host;
    }

    private bool WaitForLog(int id)
    {
        return StandIns.WaitUntil(() =>
        {
            // FileShare.ReadWrite lets the log be read while the service still holds it open for
            // writing.
            using (FileStream stream = new FileStream(this.logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(this.logStart, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd().Contains(StringResolver.GetString(id));
            }
        });
    }

    private static string Sms(int id, string date, string status)
    {
        // date is in yyyyMMddHHmmss form; mobile and messageid are fixed.
        return "{\"smsid\":" + id + ",\"date\":\"" + date + "\",\"mobile\":\"0412345678\",\"messageid\":901,\"status\":\"" + status + "\"}";
    }

    private static object StoredTimetoken()
    {
        return StandIns.Scalar("SELECT PNDeliveryReceiptTimeToken FROM SystemData");
    }

    [Fact]
    public void RegistrationStoresOnlyASevenCharacterChannel()
    {
        // With no channel stored, the service has to register through the control channel.
        StandIns.Execute("UPDATE SystemData SET PNChannelSMSReceipt = NULL");
        string clientId = ConfigurationManager.AppSettings["ClientId"];
        string control = StringResolver.GetString(-529994666);
        this.Start();
        Assert.True(StandIns.WaitUntil(() => StandIns.ControlHistory().Contains(clientId)));
        // This value has eight characters. The two-second pause gives the service time to act on
        // it before the valid seven-character reply follows.
        StandIns.Publish(control, "{\"Name\":\"" + clientId + "\",\"Value\":\"" + this.channel + "x\",\"Enabled\":\"False\",\"Level\":\"1\"}");
        Thread.Sleep(2000);
        StandIns.Publish(control, "{\"Name\":\"" + clientId + "\",\"Value\":\"" + this.channel + "\",\"Enabled\":\"False\",\"Level\":\"1\"}");
        // Scalar yields DBNull.Value for NULL, so this waits for an actual value.
        Assert.True(StandIns.WaitUntil(() => StandIns.Scalar("SELECT PNChannelSMSReceipt FROM SystemData") is string));
        Assert.Equal(this.channel, StandIns.Scalar("SELECT PNChannelSMSReceipt FROM SystemData"));
        Assert.True(StandIns.WaitUntil(() => StandIns.HereNow(this.channel).Count == 1));
    }

    [Fact]
    public void LiveReceiptsUpdateKnownMessagesAndRecordAFailureOnce()
    {
        // Row 14 already has a failure record, so the Rejected receipt below must not add a second
        // one.
        StandIns.Execute("INSERT INTO SMSMsg (SMSMsgID) VALUES (14); INSERT INTO SMSFailed (SMSMsgID, DateTimeStamp) VALUES (14, '2026-12-10T09:00:00')");
        this.Start();
        // The log entry is awaited first, so the batch is published only after the host has
        // reached that point.
        Assert.True(this.WaitForLog(-529990524));
        // The batch holds 12 delivered, 13 failed twice, 14 rejected, and 99, which has no SMSMsg
        // row.
        StandIns.Publish(this.channel, "[" + Sms(12, "20261211093000", "Delivered") + "," + Sms(13, "20261211094500", "Failed") + "," + Sms(13, "20261211094500", "Failed") + "," + Sms(14, "20261211094500", "Rejected") + "," + Sms(99, "20261211093000", "Delivered") + "]");
        // The timetoken appearing is taken as the signal that the batch has been handled.
        Assert.True(StandIns.WaitUntil(() => StoredTimetoken() is string));
        // Status is stored lower-cased.
        Assert.Equal("delivered", StandIns.Scalar("SELECT DeliveryStatus FROM SMSMsg WHERE SMSMsgID = 12"));
        // 20261211093000 is read as 2026-12-11 09:30 UTC and stored in local time.
        Assert.Equal(new DateTime(2026, 12, 11, 9, 30, 0, DateTimeKind.Utc).ToLocalTime(), StandIns.Scalar("SELECT DeliveryTimeStamp FROM SMSMsg WHERE SMSMsgID = 12"));
        Assert.Equal("failed", StandIns.Scalar("SELECT DeliveryStatus FROM SMSMsg WHERE SMSMsgID = 13"));
        // The duplicate failed receipt adds one SMSFailed row, not two.
        Assert.Equal(1, Convert.ToInt32(StandIns.Scalar("SELECT COUNT(*) FROM SMSFailed WHERE SMSMsgID = 13")));
        // The count is 13's new row plus 14's seeded row, so the Rejected receipt added none.
        Assert.Equal(2, Convert.ToInt32(StandIns.Scalar("SELECT COUNT(*) FROM SMSFailed")));
        // Receipt 99 created no row.
        Assert.Equal(3, Convert.ToInt32(StandIns.Scalar("SELECT COUNT(*) FROM SMSMsg")));
    }

    [Fact]
    public void HistoryFromTheStoredTimetokenIsCaughtUp()
    {
        // This receipt's timetoken becomes the stored starting point.
        string timetoken = StandIns.Publish(this.channel, Sms(12, "20261211093000", "Delivered"));
        StandIns.Execute("UPDATE SystemData SET PNDeliveryReceiptTimeToken = '" + timetoken + "'");
        // This is the same receipt with messageid null.
        StandIns.Publish(this.channel, Sms(12, "20261211093000", "Delivered").Replace("901", "null"));
        StandIns.Publish(this.channel, Sms(13, "20261211093000", "Delivered"));
        this.Start();
        // The stored timetoken moving on marks the catch-up as done.
        Assert.True(StandIns.WaitUntil(() => !timetoken.Equals(StoredTimetoken())));
        Assert.Equal("delivered", StandIns.Scalar("SELECT DeliveryStatus FROM SMSMsg WHERE SMSMsgID = 13"));
        // Row 12 stays NULL: neither its receipt at the stored timetoken nor the copy with a null
        // messageid is applied.
        Assert.Equal(DBNull.Value, StandIns.Scalar("SELECT DeliveryStatus FROM SMSMsg WHERE SMSMsgID = 12"));
    }

    [Fact]
    public void MmsPictureIsDownloadedAndStored()
    {
        // 20000 bytes cycling through 0..255, because the byte cast wraps.
        byte[] picture = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
        using (HttpListener listener = new HttpListener())
        {
            listener.Prefixes.Add("http://localhost:18093/");
            listener.Start();
            // The thread serves exactly one request. Disposing the listener while GetContext waits
            // raises HttpListenerException, which ends the thread quietly.
            new Thread(() =>
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    context.Response.OutputStream.Write(picture, 0, picture.Length);
                    context.Response.Close();
                }
                catch (HttpListenerException)
                {
                }
            }).Start();
            // received has only ten digits here. The unfiltered reads below expect the single
            // MMSMsg row to be message 5.
            StandIns.Publish(this.channel, "{\"mmsid\":4,\"received\":\"2026121109\",\"sender\":\"0412345678\",\"msgid\":76,\"subject\":\"Hi\",\"month\":\"12\",\"url\":\"http://localhost:18093/pic.jpg\"}");
            StandIns.Publish(this.channel, "{\"mmsid\":5,\"received\":\"20261211093000\",\"sender\":\"0412345678\",\"msgid\":77,\"subject\":\"Hello\",\"month\":\"12\",\"url\":\"http://localhost:18093/pic.jpg\"}");
            this.Start();
            // ExecuteScalar returns null only while MMSMsg has no row.
            Assert.True(StandIns.WaitUntil(() => StandIns.Scalar("SELECT Image FROM MMSMsg") != null));
        }
        Assert.Equal(picture, StandIns.Scalar("SELECT Image FROM MMSMsg"));
        Assert.Equal("12", StandIns.Scalar("SELECT Month FROM MMSMsg"));
        // Subject is stored lower-cased.
        Assert.Equal("hello", StandIns.Scalar("SELECT Subject FROM MMSMsg"));
        Assert.Equal("0412345678", StandIns.Scalar("SELECT Mobile FROM MMSMsg"));
        // The 09:30 wall time is stored with no UTC conversion, unlike SMS receipt dates; DateTime
        // equality ignores Kind.
        Assert.Equal(new DateTime(2026, 12, 11, 9, 30, 0), StandIns.Scalar("SELECT DateReceived FROM MMSMsg"));
    }

    [Fact]
    public void OnlyTheEarliestJoinedInstanceListens()
    {
        this.Start();
        Assert.True(this.WaitForLog(-529996948));
        // This is the first host's occupant.
        string first = StandIns.HereNow(this.channel).Single();
        this.Start();
        Assert.True(this.WaitForLog(-529996830));
        // The second host must not join, leaving the first as the only occupant.
        Assert.True(StandIns.WaitUntil(() => StandIns.HereNow(this.channel).SequenceEqual(new[] { first })));
    }

    [Fact]
    public void ADroppedClientStopsListening()
    {
        this.Start();
        Assert.True(this.WaitForLog(-529996948));
        // Removes the host's presence from the channel on the broker's side.
        StandIns.Leave(this.channel, StandIns.HereNow(this.channel).Single());
        Assert.True(this.WaitForLog(-529997439));
        // Presence must stay empty, so the host must not rejoin.
        Assert.True(StandIns.WaitUntil(() => StandIns.HereNow(this.channel).Count == 0));
    }

    [Fact]
    public void OnStopEndsTheWorker()
    {
        TestHost host = this.Start();
        Assert.True(StandIns.WaitUntil(() => StandIns.HereNow(this.channel).Count == 1));
        host.Stop();
        // Leaving the channel marks the worker as ended.
        Assert.True(StandIns.WaitUntil(() => StandIns.HereNow(this.channel).Count == 0));
    }
}
