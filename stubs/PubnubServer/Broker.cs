// Stand-in for the PubNub network, for running and testing AlveLix: a small in-memory broker (HttpListener)
// that stubs/PubnubApi talks to. Usage: mono PubnubServer.exe [port, default 8091] [presence timeout s, default 20]
// Timetokens (tt) are 100 ns units since 1970, strictly increasing. Answers are JSON.
//   POST /publish/<channel> (body: JSON) -> {"tt":T}
//   GET  /subscribe?channels=a,b&uuid=U&tt=T[&wait=S] -> {"tt":cursor,"messages":[{"channel","tt","payload"}]}:
//        messages after T, oldest first, waiting up to S (10) s; tt=0 answers at once with a fresh cursor
//   GET  /leave/<channel>?uuid=U; POST /state/<channel>?uuid=U (body: JSON object)
//   GET  /herenow/<channel> -> {"channel","occupancy","occupants":[{"uuid","state"}]}
//   GET  /history/<channel>?start=S&end=E&count=N&reverse=true -> {"messages":[{"tt","payload"}]}; GET /time -> {"tt":T}
// Polling a channel (not "-pnpres") makes the uuid present; presence events {"action":"join"|"leave"|"timeout",
// "uuid","timestamp","occupancy"} go to "<channel>-pnpres"; "timeout" when a uuid stops polling for too long.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PubnubServer
{
    public sealed class Broker
    {
        private const string PresenceSuffix = "-pnpres";
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly object sync = new object();
        private readonly List<Message> messages = new List<Message>();
        private readonly Dictionary<string, Dictionary<string, DateTime>> present = new Dictionary<string, Dictionary<string, DateTime>>();
        private readonly Dictionary<string, string> states = new Dictionary<string, string>();
        private readonly TimeSpan timeout;
        private long lastTimetoken;

        private Broker(int timeout) { this.timeout = TimeSpan.FromSeconds(timeout); }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8091;
            var broker = new Broker(args.Length > 1 ? int.Parse(args[1]) : 20);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + port + "/");
            try { listener.Start(); }
            catch (HttpListenerException)
            {
                listener = new HttpListener();
                listener.Prefixes.Add("http://localhost:" + port + "/");
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
            }
            Console.WriteLine(string.Join(" ", listener.Prefixes) + " presence timeout " + broker.timeout.TotalSeconds + " s");
            new Thread(broker.Expire) { IsBackground = true }.Start();
            while (true)
            {
                var context = listener.GetContext();
                new Thread(() => broker.Handle(context)) { IsBackground = true }.Start();
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
            var parts = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var query = request.QueryString;
            string channel = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null, uuid = query["uuid"];
            int code = 200;
            JToken answer;
            try
            {
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd().Trim();
                switch (request.HttpMethod + " " + parts[0])
                {
                    case "POST publish" when channel != null:
                        Parse(body);
                        lock (this.sync)
                            answer = new JObject { ["tt"] = this.Store(channel, body) };
                        break;
                    case "GET subscribe":
                        var channels = (query["channels"] ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        answer = this.Subscribe(channels, uuid, Number(query["tt"], 0), Number(query["wait"], 10));
                        break;
                    case "GET leave" when channel != null:
                        lock (this.sync)
                            answer = new JObject { ["left"] = this.Remove(channel, uuid, "leave") };
                        break;
                    case "POST state" when channel != null && uuid != null:
                        if (!(Parse(body) is JObject))
                            throw new ArgumentException("state must be a JSON object");
                        lock (this.sync)
                            this.states[channel + "\n" + uuid] = body;
                        answer = new JObject { ["ok"] = true };
                        break;
                    case "GET herenow" when channel != null:
                        answer = this.HereNow(channel);
                        break;
                    case "GET history" when channel != null:
                        long start = Number(query["start"], long.MinValue), end = Number(query["end"], long.MaxValue);
                        answer = this.History(channel, start, end, Number(query["count"], 100), query["reverse"] == "true");
                        break;
                    case "GET time":
                        lock (this.sync)
                            answer = new JObject { ["tt"] = this.NextTimetoken() };
                        break;
                    default:
                        code = 404;
                        answer = new JObject { ["error"] = "unknown request " + request.HttpMethod + " " + request.Url.AbsolutePath };
                        break;
                }
            }
            catch (Exception ex)
            {
                code = 400;
                answer = new JObject { ["error"] = ex.Message };
            }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                context.Response.StatusCode = code;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }

        private JToken Subscribe(string[] channels, string uuid, long tt, long wait)
        {
            var deadline = DateTime.UtcNow.AddSeconds(Math.Max(0, Math.Min(wait, 60)));
            var joined = channels.Where(c => uuid != null && !c.EndsWith(PresenceSuffix)).ToList();
            lock (this.sync)
            {
                long cursor = tt == 0 ? this.NextTimetoken() : tt;
                joined.ForEach(c => this.Touch(c, uuid, true));
                while (true)
                {
                    var found = this.messages.Where(m => m.Timetoken > cursor && channels.Contains(m.Channel)).ToList();
                    var left = deadline - DateTime.UtcNow;
                    if (tt == 0 || found.Count > 0 || left <= TimeSpan.Zero)
                        return new JObject { ["tt"] = found.Count > 0 ? found.Last().Timetoken : cursor, ["messages"] = Messages(found, true) };
                    Monitor.Wait(this.sync, (int)Math.Min(1000, left.TotalMilliseconds + 1));
                    joined.ForEach(c => this.Touch(c, uuid, false));
                }
            }
        }

        private JToken HereNow(string channel)
        {
            lock (this.sync)
            {
                Dictionary<string, DateTime> uuids;
                var list = this.present.TryGetValue(channel, out uuids) ? uuids.Keys.ToList() : new List<string>();
                var occupants = list.Select(u =>
                {
                    string state;
                    return new JObject { ["uuid"] = u, ["state"] = this.states.TryGetValue(channel + "\n" + u, out state) ? new JRaw(state) : null };
                });
                return new JObject { ["channel"] = channel, ["occupancy"] = list.Count, ["occupants"] = new JArray(occupants) };
            }
        }

        private JToken History(string channel, long start, long end, long count, bool reverse)
        {
            lock (this.sync)
            {
                var found = this.messages.Where(m => m.Channel == channel && m.Timetoken >= start && m.Timetoken <= end).ToList();
                int take = (int)Math.Max(0, Math.Min(count, found.Count));
                return new JObject { ["messages"] = Messages(found.GetRange(reverse ? 0 : found.Count - take, take), false) };
            }
        }

        private void Expire()
        {
            while (true)
            {
                Thread.Sleep(1000);
                lock (this.sync)
                {
                    var now = DateTime.UtcNow;
                    var expired = this.present.SelectMany(c => c.Value.Where(u => now - u.Value > this.timeout).Select(u => new[] { c.Key, u.Key })).ToList();
                    expired.ForEach(pair => this.Remove(pair[0], pair[1], "timeout"));
                }
            }
        }

        private void Touch(string channel, string uuid, bool join)
        {
            Dictionary<string, DateTime> uuids;
            if (!this.present.TryGetValue(channel, out uuids))
                this.present[channel] = uuids = new Dictionary<string, DateTime>();
            bool absent = !uuids.ContainsKey(uuid);
            if (absent && !join)
                return;
            uuids[uuid] = DateTime.UtcNow;
            if (absent)
                this.PresenceEvent(channel, uuid, "join", uuids.Count);
        }

        private bool Remove(string channel, string uuid, string action)
        {
            Dictionary<string, DateTime> uuids;
            this.states.Remove(channel + "\n" + uuid);
            if (uuid == null || !this.present.TryGetValue(channel, out uuids) || !uuids.Remove(uuid))
                return false;
            this.PresenceEvent(channel, uuid, action, uuids.Count);
            return true;
        }

        private void PresenceEvent(string channel, string uuid, string action, int occupancy)
        {
            var payload = new JObject { ["action"] = action, ["uuid"] = uuid, ["timestamp"] = (long)(DateTime.UtcNow - Epoch).TotalSeconds, ["occupancy"] = occupancy };
            this.Store(channel + PresenceSuffix, payload.ToString(Formatting.None));
        }

        private long Store(string channel, string json)
        {
            var message = new Message { Channel = channel, Timetoken = this.NextTimetoken(), Json = json };
            this.messages.Add(message);
            Monitor.PulseAll(this.sync);
            return message.Timetoken;
        }

        private long NextTimetoken() => this.lastTimetoken = Math.Max((DateTime.UtcNow - Epoch).Ticks, this.lastTimetoken + 1);

        private static JArray Messages(IEnumerable<Message> found, bool withChannel)
        {
            return new JArray(found.Select(m =>
            {
                var item = new JObject { ["tt"] = m.Timetoken, ["payload"] = new JRaw(m.Json) };
                if (withChannel)
                    item.AddFirst(new JProperty("channel", m.Channel));
                return item;
            }));
        }

        private static JToken Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                var token = JToken.ReadFrom(reader);
                if (reader.Read())
                    throw new JsonReaderException("unexpected text after the JSON value");
                return token;
            }
        }

        private static long Number(string text, long otherwise) => string.IsNullOrEmpty(text) ? otherwise : long.Parse(text);

        private sealed class Message
        {
            public string Channel;
            public long Timetoken;
            public string Json;
        }
    }
}
