// Stand-in for PubNub's C# SDK (PubnubApi), which NuGet here does not serve: only the members that
// ReceiptSyncService (src/ReceiptSyncService.cs) calls, talking plain HTTP+JSON to the
// in-memory broker stubs/PubnubServer at PNConfiguration.Origin. Timetokens are 100 ns units since 1970.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PubnubApi
{
    public class PNConfiguration
    {
        public string PublishKey { get; set; }
        public string SubscribeKey { get; set; }
        public string SecretKey { get; set; }
        public string CipherKey { get; set; }
        public bool Secure { get; set; } // ignored: the stand-in always talks plain http to Origin
        public string Origin { get; set; } = "localhost:8091";
    }

    public enum PNOperationType
    {
        PNSubscribeOperation, PNUnsubscribeOperation, PNPublishOperation, PNSetStateOperation, PNHereNowOperation, PNHistoryOperation, PNTimeOperation
    }

    public enum PNStatusCategory
    {
        PNUnknownCategory, PNConnectedCategory, PNReconnectedCategory, PNDisconnectedCategory, PNNetworkIssuesCategory, PNBadRequestCategory
    }

    public class PNErrorData { public string Information { get; set; } }

    public class PNStatus
    {
        public bool Error { get; set; }
        public PNErrorData ErrorData { get; } = new PNErrorData();
        public int StatusCode { get; set; }
        public PNOperationType Operation { get; set; }
        public PNStatusCategory Category { get; set; }
    }

    public class PNMessageResult<T> { public T Message { get; set; } public string Channel { get; set; } public long Timetoken { get; set; } }

    public class PNPresenceEventResult { public string Event { get; set; } public string Uuid { get; set; } public string Channel { get; set; } }

    public class PNPublishResult { }

    public class PNSetStateResult { }

    public class PNHereNowResult { public Dictionary<string, PNHereNowChannelData> Channels { get; } = new Dictionary<string, PNHereNowChannelData>(); }

    public class PNHereNowChannelData { public List<PNHereNowOccupantData> Occupants { get; } = new List<PNHereNowOccupantData>(); }

    public class PNHereNowOccupantData { public string Uuid { get; set; } public object State { get; set; } }

    public class PNHistoryResult { public List<PNHistoryItemResult> Messages { get; set; } }

    public class PNHistoryItemResult { public long Timetoken { get; set; } public object Entry { get; set; } }

    public class PNTimeResult { public long Timetoken { get; set; } }

    public class SubscribeCallbackExt
    {
        internal readonly Action<Pubnub, PNMessageResult<object>> Message;
        internal readonly Action<Pubnub, PNPresenceEventResult> Presence;
        internal readonly Action<Pubnub, PNStatus> Status;

        public SubscribeCallbackExt(Action<Pubnub, PNMessageResult<object>> message, Action<Pubnub, PNPresenceEventResult> presence, Action<Pubnub, PNStatus> status)
        {
            this.Message = message;
            this.Presence = presence;
            this.Status = status;
        }
    }

    public abstract class PNCallback<T>
    {
        internal readonly Action<T, PNStatus> Callback;

        protected PNCallback(Action<T, PNStatus> callback) { this.Callback = callback; }
    }

    public class PNSetStateResultExt : PNCallback<PNSetStateResult> { public PNSetStateResultExt(Action<PNSetStateResult, PNStatus> callback) : base(callback) { } }

    public class PNPublishResultExt : PNCallback<PNPublishResult> { public PNPublishResultExt(Action<PNPublishResult, PNStatus> callback) : base(callback) { } }

    public class PNHereNowResultEx : PNCallback<PNHereNowResult> { public PNHereNowResultEx(Action<PNHereNowResult, PNStatus> callback) : base(callback) { } }

    public class PNHistoryResultExt : PNCallback<PNHistoryResult> { public PNHistoryResultExt(Action<PNHistoryResult, PNStatus> callback) : base(callback) { } }

    public class PNTimeResultExt : PNCallback<PNTimeResult> { public PNTimeResultExt(Action<PNTimeResult, PNStatus> callback) : base(callback) { } }

    public abstract class PNOperation
    {
        internal readonly Pubnub Pubnub;
        internal string[] Names = new string[0];

        internal PNOperation(Pubnub pubnub) { this.Pubnub = pubnub; }
    }

    public class SubscribeOperation<T> : PNOperation
    {
        private bool presence;

        internal SubscribeOperation(Pubnub pubnub) : base(pubnub) { }

        public SubscribeOperation<T> Channels(string[] channels) { this.Names = channels; return this; }

        public SubscribeOperation<T> WithPresence() { this.presence = true; return this; }

        public void Execute() => this.Pubnub.Change(this.Names.Concat(this.presence ? this.Names.Select(c => c + Pubnub.PresenceSuffix) : new string[0]), true);
    }

    public class UnsubscribeOperation<T> : PNOperation
    {
        internal UnsubscribeOperation(Pubnub pubnub) : base(pubnub) { }

        public UnsubscribeOperation<T> Channels(string[] channels) { this.Names = channels; return this; }

        public void Execute() => this.Pubnub.Change(this.Names, false);
    }

    public class SetStateOperation : PNOperation
    {
        private string state = "{}";

        internal SetStateOperation(Pubnub pubnub) : base(pubnub) { }

        public SetStateOperation Channels(string[] channels) { this.Names = channels; return this; }

        public SetStateOperation State(Dictionary<string, object> state) { this.state = JsonConvert.SerializeObject(state); return this; }

        public void Async(PNSetStateResultExt callback) => this.Pubnub.Run(PNOperationType.PNSetStateOperation, callback, () =>
        {
            foreach (var channel in this.Names)
                this.Pubnub.Send("POST", "state/" + Pubnub.Escape(channel) + "?uuid=" + Pubnub.Escape(this.Pubnub.Uuid), this.state);
            return new PNSetStateResult();
        });
    }

    public class PublishOperation : PNOperation
    {
        private string message;

        internal PublishOperation(Pubnub pubnub) : base(pubnub) { }

        public PublishOperation Message(object message) { this.message = JsonConvert.SerializeObject(message); return this; }

        public PublishOperation Channel(string channel) { this.Names = new[] { channel }; return this; }

        public void Async(PNPublishResultExt callback) => this.Pubnub.Run(PNOperationType.PNPublishOperation, callback, () =>
        {
            this.Pubnub.Send("POST", "publish/" + Pubnub.Escape(this.Names.FirstOrDefault()), this.message);
            return new PNPublishResult();
        });
    }

    public class HereNowOperation : PNOperation
    {
        private bool state;
        private bool uuids = true;

        internal HereNowOperation(Pubnub pubnub) : base(pubnub) { }

        public HereNowOperation Channels(string[] channels) { this.Names = channels; return this; }

        public HereNowOperation IncludeState(bool includeState) { this.state = includeState; return this; }

        public HereNowOperation IncludeUUIDs(bool includeUuids) { this.uuids = includeUuids; return this; }

        public void Async(PNHereNowResultEx callback) => this.Pubnub.Run(PNOperationType.PNHereNowOperation, callback, () =>
        {
            var result = new PNHereNowResult();
            foreach (var channel in this.Names)
            {
                var occupants = (result.Channels[channel] = new PNHereNowChannelData()).Occupants;
                foreach (var o in this.uuids ? this.Pubnub.Send("GET", "herenow/" + Pubnub.Escape(channel), null)["occupants"] : new JArray())
                {
                    var state = (o["state"] as JObject)?.Properties().ToDictionary(p => p.Name, p => p.Value is JValue ? ((JValue)p.Value).Value : p.Value);
                    occupants.Add(new PNHereNowOccupantData { Uuid = (string)o["uuid"], State = this.state ? state : null });
                }
            }
            return result;
        });
    }

    public class HistoryOperation : PNOperation
    {
        private string query = string.Empty;
        private int count = 100;

        internal HistoryOperation(Pubnub pubnub) : base(pubnub) { }

        public HistoryOperation Channel(string channel) { this.Names = new[] { channel }; return this; }

        public HistoryOperation Reverse(bool reverse) { this.query += "&reverse=" + (reverse ? "true" : "false"); return this; }

        public HistoryOperation Start(long start) { this.query += "&start=" + start; return this; }

        public HistoryOperation End(long end) { this.query += "&end=" + end; return this; }

        public HistoryOperation Count(int count) { this.count = count; return this; }

        public void Async(PNHistoryResultExt callback) => this.Pubnub.Run(PNOperationType.PNHistoryOperation, callback, () => new PNHistoryResult
        {
            Messages = this.Pubnub.Send("GET", "history/" + Pubnub.Escape(this.Names.FirstOrDefault()) + "?count=" + this.count + this.query, null)["messages"]
                .Select(m => new PNHistoryItemResult { Timetoken = (long)m["tt"], Entry = m["payload"] }).ToList()
        });
    }

    public class TimeOperation : PNOperation
    {
        internal TimeOperation(Pubnub pubnub) : base(pubnub) { }

        public void Async(PNTimeResultExt callback) =>
            this.Pubnub.Run(PNOperationType.PNTimeOperation, callback, () => new PNTimeResult { Timetoken = (long)this.Pubnub.Send("GET", "time", null)["tt"] });
    }

    public class Pubnub
    {
        internal const string PresenceSuffix = "-pnpres";
        private readonly PNConfiguration config;
        private readonly object sync = new object();
        private readonly List<SubscribeCallbackExt> listeners = new List<SubscribeCallbackExt>();
        private readonly List<string> channels = new List<string>();
        private int generation;
        private bool announce;
        private Thread poller;
        private HttpWebRequest poll;

        public Pubnub(PNConfiguration config) { this.config = config; }

        internal string Uuid { get; private set; } = Guid.NewGuid().ToString();

        public void ChangeUUID(string uuid) { this.Uuid = uuid; }

        public void AddListener(SubscribeCallbackExt listener) { lock (this.sync) this.listeners.Add(listener); }

        public SubscribeOperation<T> Subscribe<T>() => new SubscribeOperation<T>(this);

        public UnsubscribeOperation<T> Unsubscribe<T>() => new UnsubscribeOperation<T>(this);

        public SetStateOperation SetPresenceState() => new SetStateOperation(this);

        public PublishOperation Publish() => new PublishOperation(this);

        public HereNowOperation HereNow() => new HereNowOperation(this);

        public HistoryOperation History() => new HistoryOperation(this);

        public TimeOperation Time() => new TimeOperation(this);

        internal static string Escape(string text) => Uri.EscapeDataString(text ?? string.Empty);

        private static string Strip(string channel) => channel.EndsWith(PresenceSuffix) ? channel.Substring(0, channel.Length - PresenceSuffix.Length) : null;

        internal void Change(IEnumerable<string> changed, bool add)
        {
            var list = changed.ToList();
            lock (this.sync)
            {
                // Unsubscribing a channel also drops its presence channel.
                this.channels.RemoveAll(c => list.Contains(c) || (!add && list.Contains(Strip(c))));
                this.channels.AddRange(add ? list.Distinct() : new string[0]);
                this.announce |= add;
                this.generation++;
                this.poll?.Abort();
                if (this.poller == null && this.channels.Count > 0)
                    (this.poller = new Thread(this.Poll) { IsBackground = true }).Start();
            }
            if (add)
                return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // A failed leave is not reported: the broker times the uuid out anyway.
                foreach (var channel in list.Where(c => Strip(c) == null))
                    try { this.Send("GET", "leave/" + Escape(channel) + "?uuid=" + Escape(this.Uuid), null); } catch (Exception) { }
                this.Notify(l => l.Status, new PNStatus { Operation = PNOperationType.PNUnsubscribeOperation, Category = PNStatusCategory.PNDisconnectedCategory, StatusCode = 200 });
            });
        }

        internal void Run<T>(PNOperationType operation, PNCallback<T> callback, Func<T> work) where T : class
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var status = new PNStatus { Operation = operation, StatusCode = 200 };
                T result = null;
                try { result = work(); } catch (Exception ex) { Fail(status, ex); }
                try { callback?.Callback?.Invoke(result, status); } catch (Exception) { }
            });
        }

        internal JToken Send(string method, string path, string body, int generation = -1)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://" + this.config.Origin + "/" + path);
            request.Method = method;
            request.Proxy = null;
            request.Timeout = request.ReadWriteTimeout = 30000;
            request.ServicePoint.ConnectionLimit = Math.Max(request.ServicePoint.ConnectionLimit, 16);
            lock (this.sync)
            {
                if (generation >= 0 && generation != this.generation)
                    return null;
                this.poll = generation >= 0 ? request : this.poll;
            }
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            using (var response = request.GetResponse())
            using (var reader = new JsonTextReader(new StreamReader(response.GetResponseStream(), Encoding.UTF8)) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(reader);
        }

        private void Poll()
        {
            long cursor = 0;
            int connected = -1;
            bool failed = false;
            while (true)
            {
                string[] set;
                int generation;
                lock (this.sync)
                {
                    if ((set = this.channels.ToArray()).Length == 0)
                        this.poller = null;
                    generation = this.generation;
                }
                // At shutdown Mono turns the abort of a pending request into a WebException: end here.
                if (set.Length == 0 || Environment.HasShutdownStarted)
                    return;
                JToken answer = null;
                try
                {
                    string query = "?channels=" + string.Join(",", set.Select(Escape)) + "&uuid=" + Escape(this.Uuid) + "&tt=" + cursor;
                    answer = this.Send("GET", "subscribe" + query + (connected == generation && !failed ? string.Empty : "&wait=0"), null, generation);
                }
                catch (Exception ex) when (generation == Volatile.Read(ref this.generation))
                {
                    this.Notify(l => l.Status, Fail(new PNStatus { Operation = PNOperationType.PNSubscribeOperation }, ex));
                    failed = true;
                    Thread.Sleep(2000);
                }
                catch (Exception)
                {
                }
                bool connect;
                lock (this.sync)
                {
                    if (answer == null || generation != this.generation)
                        continue;
                    connect = (connected != generation && this.announce) || failed;
                    this.announce &= connected == generation;
                }
                cursor = (long)answer["tt"];
                connected = generation;
                var category = failed ? PNStatusCategory.PNReconnectedCategory : PNStatusCategory.PNConnectedCategory;
                if (connect)
                    this.Notify(l => l.Status, new PNStatus { Operation = PNOperationType.PNSubscribeOperation, Category = category, StatusCode = 200 });
                failed = false;
                foreach (var message in answer["messages"])
                {
                    string channel = (string)message["channel"];
                    var payload = message["payload"];
                    if (Strip(channel) != null)
                        this.Notify(l => l.Presence, new PNPresenceEventResult { Event = (string)payload["action"], Uuid = (string)payload["uuid"], Channel = Strip(channel) });
                    else
                        this.Notify(l => l.Message, new PNMessageResult<object> { Message = payload, Channel = channel, Timetoken = (long)message["tt"] });
                }
            }
        }

        private void Notify<T>(Func<SubscribeCallbackExt, Action<Pubnub, T>> pick, T argument)
        {
            SubscribeCallbackExt[] copy;
            lock (this.sync)
                copy = this.listeners.ToArray();
            foreach (var listener in copy)
                try { pick(listener)?.Invoke(this, argument); } catch (Exception) { }
        }

        private static PNStatus Fail(PNStatus status, Exception ex)
        {
            var response = (ex as WebException)?.Response as HttpWebResponse;
            status.Error = true;
            status.ErrorData.Information = ex.Message;
            status.StatusCode = response == null ? 0 : (int)response.StatusCode;
            status.Category = response == null ? PNStatusCategory.PNNetworkIssuesCategory : PNStatusCategory.PNBadRequestCategory;
            return status;
        }
    }
}
