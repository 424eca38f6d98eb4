// Stand-in for the network video recorder (NVR), a device: a small HTTP server answering the
// "LAPI" calls that both drivers make, behind digest login (MD5, no qop unless asked to offer
// qop=auth with an opaque value), and pushing alarm notifications to the subscribers it
// remembers. It binds to 127.0.0.x only.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace NvrStandIn
{
    /// <summary>One request the stand-in accepted after login.</summary>
    public sealed record NvrRequest(string Method, string Path, string Body);

    public sealed class NvrChannel
    {
        public NvrChannel(string name, bool online)
        {
            Name = name;
            Online = online;
        }

        public string Name { get; }
        public bool Online { get; }
        /// <summary>
        /// Every channel reports the same presets 1, 2 and 3, and none can be added or changed,
        /// whereas a real recorder lists the presets actually stored for that camera.
        /// </summary>
        public long[] PresetIds { get; } = { 1, 2, 3 };
        public uint FocusMode { get; set; }
        public uint FocusScene { get; set; }
    }

    public sealed class NvrServer : IDisposable
    {
        private const string Realm = "NVR";
        private static readonly TimeSpan PushTimeout = TimeSpan.FromSeconds(2);

        private sealed class Subscription
        {
            public uint Id;
            public string Address;
            public uint Port;
            public uint Duration;
            public string Reference;
            public long TerminationTime;
        }

        private readonly string _address;
        private readonly int _port;
        private readonly string _username;
        private readonly string _password;
        private readonly IReadOnlyList<NvrChannel> _channels;
        private readonly bool _offerQop;
        private readonly string _opaque = Guid.NewGuid().ToString("N");
        private readonly ConcurrentDictionary<string, bool> _nonces = new ConcurrentDictionary<string, bool>();
        private readonly Dictionary<uint, Subscription> _subscriptions = new Dictionary<uint, Subscription>();
        private readonly List<NvrRequest> _requests = new List<NvrRequest>();
        private readonly HttpClient _pushClient = new HttpClient { Timeout = PushTimeout };
        private HttpListener _listener;
        private uint _lastSubscriptionId;
        private int _alarmSeq;

        public NvrServer(string address, int port, string username, string password, IEnumerable<NvrChannel> channels, bool offerQop = false)
        {
            if (!IsLoopback(address))
                throw new ArgumentException("The stand-in binds to 127.0.0.x only: " + address);
            _address = address;
            _port = port;
            _username = username;
            _password = password;
            _channels = channels.ToList();
            _offerQop = offerQop;
        }

        /// <summary>The requests accepted so far, oldest first.</summary>
        public IReadOnlyList<NvrRequest> Requests
        {
            get { lock (_requests) return _requests.ToList(); }
        }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://{_address}:{_port}/");
            _listener.Start();
            var listener = _listener;
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            _listener?.Close();
            _pushClient.Dispose();
        }

        /// <summary>POSTs an alarm notification to every live subscription's address and port.</summary>
        public void PushAlarm(string alarmType, int channel)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            List<Subscription> live;
            lock (_subscriptions)
                live = _subscriptions.Values.Where(s => s.TerminationTime >= now).ToList();
            if (live.Count == 0)
                Console.WriteLine("alarm not pushed: no live subscription");
            foreach (var subscription in live)
            {
                if (!IsLoopback(subscription.Address))
                {
                    Console.WriteLine($"alarm not pushed to {subscription.Address}:{subscription.Port}: only 127.0.0.0/8 is reached");
                    continue;
                }
                string json = JsonSerializer.Serialize(new
                {
                    subscription.Reference,
                    AlarmInfo = new
                    {
                        AlarmType = alarmType,
                        AlarmLevel = 2,
                        TimeStamp = now,
                        AlarmSeq = Interlocked.Increment(ref _alarmSeq),
                        AlarmSrcID = channel,
                        AlarmSrcName = "Channel" + channel,
                        DeviceID = "NVR-" + _address
                    }
                });
                string url = $"http://{subscription.Address}:{subscription.Port}/LAPI/V1.0/System/Event/Notification/Alarm";
                Console.WriteLine($"alarm push POST {url} {json}");
                _ = PostAlarm(url, json);
            }
        }

        private async Task PostAlarm(string url, string json)
        {
            try
            {
                await _pushClient.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
            }
            catch (Exception)
            {
                // A receiver that does not answer in time is not waited for.
            }
        }

        private static bool IsLoopback(string address)
        {
            return IPAddress.TryParse(address, out var ip)
                && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                && ip.GetAddressBytes()[0] == 127;
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            try
            {
                if (!Authorized(request.Headers["Authorization"], request.HttpMethod, request.RawUrl))
                {
                    string nonce = Guid.NewGuid().ToString("N");
                    _nonces[nonce] = true;
                    string qop = _offerQop ? $", qop=\"auth\", opaque=\"{_opaque}\"" : "";
                    context.Response.AddHeader("WWW-Authenticate", $"Digest realm=\"{Realm}\", nonce=\"{nonce}\"{qop}");
                    Reply(context.Response, 401, "text/plain", "Unauthorized");
                    return;
                }
                string path = request.Url.AbsolutePath;
                lock (_requests)
                    _requests.Add(new NvrRequest(request.HttpMethod, path, body));
                Console.WriteLine($"{request.HttpMethod} {path} {body}");
                object answer = Route(request.HttpMethod, path, request.QueryString, body);
                Reply(context.Response, 200, "application/json", JsonSerializer.Serialize(answer));
            }
            catch (Exception ex)
            {
                Console.WriteLine("request failed: " + ex.Message);
                Reply(context.Response, 500, "text/plain", ex.Message);
            }
        }

        private static void Reply(HttpListenerResponse response, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        /// <summary>
        /// Checks a digest answer against a nonce this server issued and the request's own target:
        /// MD5(HA1:nonce:HA2), or, when qop is offered, MD5(HA1:nonce:nc:cnonce:auth:HA2) with the
        /// opaque value sent back.
        /// </summary>
        private bool Authorized(string header, string method, string target)
        {
            if (header == null || !header.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
                return false;
            var fields = new Dictionary<string, string>();
            foreach (Match field in Regex.Matches(header, "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]*))"))
                fields[field.Groups[1].Value] = field.Groups[2].Success ? field.Groups[2].Value : field.Groups[3].Value;
            if (!fields.TryGetValue("nonce", out string nonce) || !_nonces.TryRemove(nonce, out _)
                || fields.GetValueOrDefault("uri") != target)
                return false;
            string ha1 = Md5($"{_username}:{Realm}:{_password}");
            string ha2 = Md5($"{method}:{target}");
            string expected = !_offerQop ? Md5($"{ha1}:{nonce}:{ha2}")
                : fields.GetValueOrDefault("qop") == "auth" && fields.GetValueOrDefault("opaque") == _opaque
                    ? Md5($"{ha1}:{nonce}:{fields.GetValueOrDefault("nc")}:{fields.GetValueOrDefault("cnonce")}:auth:{ha2}")
                    : null;
            return fields.GetValueOrDefault("username") == _username
                && expected != null && fields.GetValueOrDefault("response") == expected;
        }

        private static string Md5(string text)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }

        private object Route(string method, string path, NameValueCollection query, string body)
        {
            Match match;
            if (Is(method, "PUT", path, "System/Security/Login", out _))
                return Succeed(null);
            if (Is(method, "POST", path, "System/Event/Subscription", out _))
                return Subscribe(JsonDocument.Parse(body).RootElement);
            if (Is(method, "PUT", path, "System/Event/Subscription/(\\d+)", out match))
                return RefreshSubscription(uint.Parse(match.Groups[1].Value), JsonDocument.Parse(body).RootElement);
            if (Is(method, "DELETE", path, "System/Event/Subscription/(\\d+)", out match))
            {
                lock (_subscriptions)
                    return _subscriptions.Remove(uint.Parse(match.Groups[1].Value)) ? Succeed(null) : NotExist();
            }
            if (Is(method, "GET", path, "Channels/System/ChannelDetailInfos", out _))
            {
                var infos = _channels.Select((c, i) => new { ID = i + 1, c.Name, Status = c.Online ? 1 : 0 }).ToList();
                return Succeed(new { Nums = infos.Count, DetailInfos = infos });
            }
            if (Is(method, "PUT", path, "System/Private/HMI/Ctrl", out _)
                || Is(method, "PUT", path, "System/HDMI/\\d+/Output", out _))
                return Succeed(null);
            if (!Regex.IsMatch(path, "^/LAPI/V1\\.0/Channels/(\\d+)/")
                || !int.TryParse(path.Split('/')[4], out int number) || number < 1 || number > _channels.Count)
                return Error(4, "Not Supported");
            var channel = _channels[number - 1];
            // PTZ moves and supplement-light settings are also accepted without effect, while a
            // real recorder would move the camera or change its light. Only the channel number has
            // been checked by this point.
            if (Is(method, "PUT", path, "Channels/\\d+/PTZ/PTZCtrl", out _)
                || Is(method, "PUT", path, "Channels/\\d+/SupplementLight", out _))
                return Succeed(null);
            if (Is(method, "GET", path, "Channels/\\d+/PTZ/Presets", out _))
            {
                int offset = int.Parse(query["Offset"] ?? "0");
                int limit = int.Parse(query["Limit"] ?? "200");
                var presets = channel.PresetIds.Skip(offset).Take(limit).Select(id => new { ID = id, Name = "Preset " + id }).ToList();
                return Succeed(new { Nums = presets.Count, Total = channel.PresetIds.Length, PresetInfos = presets });
            }
            if (Is(method, "PUT", path, "Channels/\\d+/PTZ/Presets/(\\d+)/goto", out match))
                return channel.PresetIds.Contains(long.Parse(match.Groups[1].Value)) ? Succeed(null) : NotExist();
            if (Is(method, "GET", path, "Channels/\\d+/Image/FocusInfo", out _))
                return Succeed(new { Mode = channel.FocusMode, Scene = channel.FocusScene });
            if (Is(method, "PUT", path, "Channels/\\d+/Image/FocusInfo", out _))
            {
                var focus = JsonDocument.Parse(body).RootElement;
                channel.FocusMode = focus.GetProperty("Mode").GetUInt32();
                channel.FocusScene = focus.GetProperty("Scene").GetUInt32();
                return Succeed(null);
            }
            return Error(4, "Not Supported");
        }

        private static bool Is(string method, string expectedMethod, string path, string pattern, out Match match)
        {
            match = Regex.Match(path, "^/LAPI/V1\\.0/" + pattern + "$");
            return method == expectedMethod && match.Success;
        }

        private object Subscribe(JsonElement request)
        {
            lock (_subscriptions)
            {
                var subscription = new Subscription
                {
                    Id = ++_lastSubscriptionId,
                    Address = request.GetProperty("IPAddress").GetString(),
                    Port = request.GetProperty("Port").GetUInt32(),
                    Duration = request.GetProperty("Duration").GetUInt32()
                };
                subscription.Reference = $"http://{_address}:{_port}/LAPI/V1.0/System/Event/Subscription/{subscription.Id}";
                _subscriptions[subscription.Id] = subscription;
                return SubscriptionAnswer(subscription);
            }
        }

        private object RefreshSubscription(uint id, JsonElement request)
        {
            lock (_subscriptions)
            {
                if (!_subscriptions.TryGetValue(id, out var subscription))
                    return NotExist();
                if (request.TryGetProperty("Duration", out var duration))
                    subscription.Duration = duration.GetUInt32();
                return SubscriptionAnswer(subscription);
            }
        }

        private static object SubscriptionAnswer(Subscription subscription)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            subscription.TerminationTime = now + subscription.Duration;
            return Succeed(new { ID = subscription.Id, subscription.Reference, CurrentTime = now, subscription.TerminationTime });
        }

        private static object Succeed(object data)
        {
            return new { Response = new { ResponseCode = 0, ResponseString = "Succeed", Data = data } };
        }

        private static object NotExist()
        {
            return Error(3, "Not Exist");
        }

        private static object Error(int code, string text)
        {
            return new { Response = new { ResponseCode = code, ResponseString = text, Data = (object)null } };
        }
    }
}
