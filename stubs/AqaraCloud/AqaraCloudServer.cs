// Stand-in for the Aqara cloud (the open API server that commands hubs); its push side is in Broker.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AqaraCloud
{
    public partial class AqaraCloudServer : IDisposable
    {
        private readonly JObject data;
        private readonly object sync = new object();
        private Task reports = Task.CompletedTask;
        /// <summary>How long the hub takes to report a written value.</summary>
        public const int ReportMs = 200;
        private readonly Dictionary<string, string> codes = new Dictionary<string, string>();   // account -> unused code
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();  // token -> account
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private int httpPort, pushPort;
        private HttpListener http;

        public Action<string> Output { get; set; }
        public string ApiBase => "http://127.0.0.1:" + httpPort;
        public string PushServer => "127.0.0.1:" + pushPort;

        public AqaraCloudServer(string devicesFile, int httpPort = 0, int pushPort = 0)
        {
            data = JObject.Parse(File.ReadAllText(devicesFile));
            this.httpPort = httpPort;
            this.pushPort = pushPort;
        }

        public void Start()
        {
            if (httpPort == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                httpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            http = new HttpListener();
            http.Prefixes.Add(ApiBase + "/");
            http.Start();
            Task.Run(HttpLoop);
            StartBroker();
        }

        public void Dispose()
        {
            cts.Cancel();
            try { http?.Close(); } catch (Exception) { }
            StopBroker();
        }

        private void Print(string line) => Output?.Invoke(line);

        private async Task HttpLoop()
        {
            while (!cts.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                try { ctx = await http.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            JObject reply;
            try
            {
                string text = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                reply = Handle(ctx.Request.Url.AbsolutePath, ctx.Request.Headers, JObject.Parse(text));
            }
            catch (Exception ex)
            {
                Print("error: " + ex.Message);
                reply = Reply(302, ex.Message);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static JObject Reply(int code, string message, JToken result = null) =>
            new JObject { ["code"] = code, ["message"] = message, ["result"] = result };

        private JObject Handle(string path, System.Collections.Specialized.NameValueCollection h, JObject request)
        {
            if (path.TrimEnd('/') != "/v3.0/open/api") return Reply(302, "unknown path " + path);
            string appId = h["Appid"] ?? "", keyId = h["Keyid"] ?? "", token = h["Accesstoken"] ?? "", region = h["Region"] ?? "";
            JObject app = data["apps"].OfType<JObject>().FirstOrDefault(a => (string)a["appId"] == appId && (string)a["keyId"] == keyId);
            if (app == null || !(bool)app["enabled"]) return Reply(100, "app not enabled");
            string plain = string.Join("&", appId, keyId, h["Nonce"], h["Time"], token, (string)app["appKey"]).ToLowerInvariant();
            string sign = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(plain))).ToLowerInvariant();
            if (sign != (h["Sign"] ?? "").ToLowerInvariant()) return Reply(100, "app not enabled");

            string intent = (string)request["intent"];
            JObject d = request["data"] as JObject ?? new JObject();
            lock (sync)
            {
                if (intent == "app.check") return Reply(0, "Success");
                if (intent == "auth.code" || intent == "auth.token")
                {
                    string account = (string)d["account"] ?? "";
                    JObject acc = data["accounts"].OfType<JObject>().FirstOrDefault(a => string.Equals((string)a["account"], account, StringComparison.OrdinalIgnoreCase));
                    if (acc == null) return Reply(302, "unknown account");
                    if (!string.Equals((string)acc["region"], region, StringComparison.OrdinalIgnoreCase)) return Reply(109, "account belongs to region " + acc["region"]);
                    account = (string)acc["account"];
                    if (intent == "auth.code")
                    {
                        string code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
                        codes[account] = code;
                        // The code is only printed to Output, whereas the real Aqara cloud sends
                        // it to the account, so a client signing in here must read it from Output.
                        Print("code for " + account + ": " + code);
                        return Reply(0, "Success");
                    }
                    if (!codes.TryGetValue(account, out string sent) || sent != (string)d["code"]) return Reply(303, "wrong or used code");
                    codes.Remove(account);
                    string issued = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                    // Tokens issued here never expire and are never dropped, even though the reply
                    // gives 604800 seconds; tokens from the real cloud lapse after their lifetime.
                    tokens[issued] = account;
                    Print("token for " + account + ": " + issued);
                    return Reply(0, "Success", new JObject { ["accessToken"] = issued, ["expiresIn"] = 604800 });
                }
                if (intent != "device.query" && intent != "device.write") return Reply(302, "unknown intent " + intent);
                if (!tokens.TryGetValue(token, out string owner)) return Reply(108, "token invalid");
                string home = (string)data["accounts"].First(a => (string)a["account"] == owner)["region"];
                if (!string.Equals(home, region, StringComparison.OrdinalIgnoreCase)) return Reply(109, "account belongs to region " + home);
                if (intent == "device.query") return Reply(0, "Success", new JObject { ["devices"] = data["devices"].DeepClone() });

                JObject trait = Find((string)d["did"], (int?)d["endpoint"] ?? -1, (string)d["function"], (string)d["code"]);
                if (trait == null || !(bool)trait["spec"]["writable"]) return Reply(302, "no writable trait");
                Store((string)d["did"], (int)d["endpoint"], (string)d["function"], (string)d["code"], trait, d["value"] ?? JValue.CreateNull(), true);
                return Reply(0, "Success");
            }
        }

        // Finds a trait; a null function matches any function.
        private JObject Find(string did, int endpoint, string function, string code) =>
            data["devices"].Where(x => (string)x["did"] == did)
                .SelectMany(x => x["endpoints"]).Where(e => (int)e["endpoint"] == endpoint)
                .SelectMany(e => e["functions"]).Where(f => function == null || (string)f["function"] == function)
                .SelectMany(f => f["traits"]).OfType<JObject>().FirstOrDefault(t => (string)t["code"] == code);

        // Stores a value (caller holds sync), prints it and publishes the change to every app's topic;
        // for a write command the hub reports it a moment later, after the writes sent before it.
        private void Store(string did, int endpoint, string function, string code, JObject trait, JToken value, bool written = false)
        {
            trait["value"] = value.DeepClone();
            Print(string.Format("{0} {1} {2} {3} = {4}", did, endpoint, function, code, value.ToString(Formatting.None)));
            JObject push = new JObject
            {
                ["did"] = did, ["endpoint"] = endpoint, ["function"] = function, ["code"] = code,
                ["value"] = value.DeepClone(), ["time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            int hash = 0;
            foreach (char c in did) hash = hash * 31 + c;
            byte[] body = Encoding.UTF8.GetBytes(push.ToString(Formatting.None));
            void report() { foreach (JToken app in data["apps"]) Publish((string)app["appId"], body, (hash & int.MaxValue) % 2); }
            reports = reports.ContinueWith(_ => { if (written) Thread.Sleep(ReportMs); report(); });
        }

        public string Command(string line)
        {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool set = w.Length >= 6 && w[0] == "set", press = w.Length >= 4 && w[0] == "press";
            if (!set && !press || !int.TryParse(w[2], out int endpoint))
                return "error: use set <did> <endpoint> <function> <code> <value> or press <did> <endpoint> <value>";
            string function = set ? w[3] : null, code = set ? w[4] : "button_event";
            string text = string.Join(" ", w.Skip(set ? 5 : 3));
            JToken value;
            try { value = JToken.Parse(text); }
            catch (JsonException) { value = new JValue(text); }
            lock (sync)
            {
                JObject trait = Find(w[1], endpoint, function, code);
                if (trait == null) return "error: no trait " + code + " on " + w[1] + " endpoint " + endpoint;
                function ??= (string)trait.Parent.Parent.Parent["function"]; // traits array -> property -> function
                Store(w[1], endpoint, function, code, trait, value);
            }
            return "ok";
        }
    }
}
