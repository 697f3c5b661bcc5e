// Stand-in for the RocketMQ name server and broker that push the Aqara cloud's device changes (one port serves both).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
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
    public partial class AqaraCloudServer
    {
        private sealed class Conn
        {
            public TcpClient Tcp;
            public NetworkStream Stream;
            public CancellationTokenSource Cts;
        }

        private readonly object mq = new object();
        private readonly List<Conn> conns = new List<Conn>();
        private readonly Dictionary<string, List<byte[]>[]> topics = new Dictionary<string, List<byte[]>[]>();  // stored frames per queue
        private readonly Dictionary<string, long> committed = new Dictionary<string, long>();  // "group|topic|queue"
        private TaskCompletionSource<bool> arrived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private long physical;
        private TcpListener broker;

        private void StartBroker()
        {
            broker = new TcpListener(IPAddress.Loopback, pushPort);
            broker.Start();
            pushPort = ((IPEndPoint)broker.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
        }

        private void StopBroker()
        {
            try { broker?.Stop(); } catch (Exception) { }
            DropConnections();
        }

        public void DropConnections()
        {
            List<Conn> all;
            lock (mq) { all = new List<Conn>(conns); conns.Clear(); }
            foreach (Conn c in all) { c.Cts.Cancel(); c.Tcp.Close(); }
        }

        public long CommittedOffset(string group, string topic, int queue)
        {
            lock (mq) return committed.TryGetValue(group + "|" + topic + "|" + queue, out long offset) ? offset : -1;
        }

        private List<byte[]>[] Queues(string topic)
        {
            if (!topics.TryGetValue(topic, out List<byte[]>[] queues))
                topics[topic] = queues = new[] { new List<byte[]>(), new List<byte[]>() };
            return queues;
        }

        public void Publish(string topic, byte[] body, int queue = 0, bool compress = false)
        {
            int sysFlag = 0;
            if (compress)
            {
                MemoryStream packed = new MemoryStream();
                using (ZLibStream z = new ZLibStream(packed, CompressionLevel.Optimal)) z.Write(body);
                body = packed.ToArray();
                sysFlag = 1 | (3 << 8);
            }
            byte[] name = Encoding.UTF8.GetBytes(topic);
            byte[] f = new byte[88 + body.Length + 1 + name.Length + 2];
            void W32(int at, int v) => BinaryPrimitives.WriteInt32BigEndian(f.AsSpan(at), v);
            void W64(int at, long v) => BinaryPrimitives.WriteInt64BigEndian(f.AsSpan(at), v);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            TaskCompletionSource<bool> wake;
            lock (mq)
            {
                List<byte[]> q = Queues(topic)[queue];
                W32(0, f.Length);
                // Unlike this frame, a frame from a RocketMQ broker carries the body's CRC32 in
                // bodyCRC.
                W32(4, unchecked((int)0xDAA320A7));  // magic; bodyCRC (8), flag (16), reconsumeTimes (72), prepared offset (76) stay 0
                W32(12, queue);
                W64(20, q.Count);
                W64(28, physical);
                W32(36, sysFlag);
                W64(40, now);
                f[48] = 127; f[51] = 1;  // bornHost 127.0.0.1, bornPort 0
                W64(56, now);
                f[64] = 127; f[67] = 1;
                W32(68, pushPort);
                W32(84, body.Length);
                body.CopyTo(f, 88);
                f[88 + body.Length] = (byte)name.Length;
                name.CopyTo(f, 89 + body.Length);  // properties length stays 0
                q.Add(f);
                physical += f.Length;
                wake = arrived;
                arrived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            wake.TrySetResult(true);
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = await broker.AcceptTcpClientAsync(cts.Token); }
                catch (Exception) { return; }
                Conn c = new Conn { Tcp = tcp, Stream = tcp.GetStream(), Cts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token) };
                lock (mq) conns.Add(c);
                _ = Task.Run(() => ReadLoop(c));
            }
        }

        private async Task ReadLoop(Conn c)
        {
            byte[] len = new byte[4];
            try
            {
                while (true)
                {
                    await c.Stream.ReadExactlyAsync(len, c.Cts.Token);
                    byte[] frame = new byte[BinaryPrimitives.ReadInt32BigEndian(len)];
                    await c.Stream.ReadExactlyAsync(frame, c.Cts.Token);
                    int headLength = BinaryPrimitives.ReadInt32BigEndian(frame) & 0xFFFFFF;
                    JObject head = JObject.Parse(Encoding.UTF8.GetString(frame, 4, headLength));
                    byte[] body = frame[(4 + headLength)..];
                    _ = Task.Run(() => Serve(c, head, body));  // a held pull must not block the next request
                }
            }
            catch (Exception) { }
            lock (mq) conns.Remove(c);
            c.Tcp.Close();
        }

        private async Task Serve(Conn c, JObject head, byte[] body)
        {
            Dictionary<string, string> ext = (head["extFields"] as JObject)?.Properties().ToDictionary(p => p.Name, p => (string)p.Value)
                ?? new Dictionary<string, string>();
            (int code, string remark, Dictionary<string, string> ext, byte[] body) r;
            try { r = await Answer(c, (int)head["code"], ext, body); }
            catch (Exception ex)
            {
                if (c.Cts.IsCancellationRequested) return;
                Print("push error: " + ex.Message);
                r = (1, ex.Message, null, null);
            }
            if ((((int?)head["flag"] ?? 0) & 2) != 0) return;  // oneway
            JObject reply = new JObject
            {
                ["code"] = r.code, ["language"] = "JAVA", ["version"] = 0, ["opaque"] = head["opaque"], ["flag"] = 1,
                ["remark"] = r.remark ?? "", ["extFields"] = JObject.FromObject(r.ext ?? new Dictionary<string, string>())
            };
            byte[] h = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None)), b = r.body ?? Array.Empty<byte>();
            byte[] frame = new byte[8 + h.Length + b.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, 4 + h.Length + b.Length);
            BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(4), h.Length);
            h.CopyTo(frame, 8);
            b.CopyTo(frame, 8 + h.Length);
            try { lock (c) c.Stream.Write(frame); }
            catch (Exception) { }
        }

        private async Task<(int, string, Dictionary<string, string>, byte[])> Answer(Conn c, int code, Dictionary<string, string> x, byte[] body)
        {
            if (x.TryGetValue("AccessKey", out string accessKey))
            {
                JToken app = data["apps"].FirstOrDefault(a => (string)a["keyId"] == accessKey);
                string text = string.Concat(x.Where(p => p.Key != "Signature").OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value));
                byte[] signed = Encoding.UTF8.GetBytes(text).Concat(body).ToArray();
                if (app == null || x.GetValueOrDefault("Signature") != Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes((string)app["appKey"]), signed)))
                    return (16, "signature", null, null);
            }
            string topic = x.GetValueOrDefault("topic"), key = x.GetValueOrDefault("consumerGroup") + "|" + topic + "|" + x.GetValueOrDefault("queueId");
            switch (code)
            {
                // Any topic gets a route here, created with two queues the first time it is asked
                // for, whereas a RocketMQ name server answers code 17 for a topic it doesn't know.
                case 105:
                    lock (mq) Queues(topic);
                    JObject route = new JObject
                    {
                        ["brokerAddrs"] = new JArray(new JObject { ["brokerName"] = "broker-a", ["brokerAddrs"] = new JObject { ["0"] = PushServer } }),
                        ["queueDatas"] = new JArray(new JObject { ["brokerName"] = "broker-a", ["readQueueNums"] = 2, ["writeQueueNums"] = 2, ["perm"] = 6 })
                    };
                    return (0, null, null, Encoding.UTF8.GetBytes(route.ToString(Formatting.None)));
                // Heartbeat (34) and unregister (35) are only acknowledged here; a RocketMQ broker
                // uses them to record or remove the client's consumer groups.
                case 34:
                case 35:
                    return (0, null, null, null);
                case 14:
                    lock (mq)
                        if (committed.TryGetValue(key, out long offset))
                            return (0, null, new Dictionary<string, string> { ["offset"] = offset.ToString() }, null);
                    return (22, "no committed offset", null, null);
                // GET_MAX_OFFSET (30) always answers 0 here, whatever the queue holds, whereas a
                // RocketMQ broker answers with the queue's current maximum offset.
                case 30:
                    return (0, null, new Dictionary<string, string> { ["offset"] = "0" }, null);
                case 15:
                    lock (mq) committed[key] = long.Parse(x["commitOffset"]);
                    return (0, null, null, null);
                case 11:
                    return await Pull(c, topic, int.Parse(x["queueId"]), key, x);
                default:
                    return (1, "unsupported request code " + code, null, null);
            }
        }

        private async Task<(int, string, Dictionary<string, string>, byte[])> Pull(Conn c, string topic, int queue, string key, Dictionary<string, string> x)
        {
            long offset = long.Parse(x["queueOffset"]);
            int sysFlag = int.Parse(x["sysFlag"]), max = int.Parse(x["maxMsgNums"]);
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(long.Parse(x.GetValueOrDefault("suspendTimeoutMillis") ?? "0"));
            if ((sysFlag & 1) != 0) lock (mq) committed[key] = long.Parse(x["commitOffset"]);
            while (true)
            {
                Task wake;
                lock (mq)
                {
                    List<byte[]> q = Queues(topic)[queue];
                    Dictionary<string, string> ext = new Dictionary<string, string> { ["minOffset"] = "0", ["maxOffset"] = q.Count.ToString() };
                    if (offset < q.Count)
                    {
                        // Frames come back with no filtering by the pull's subscription
                        // expression, unlike a RocketMQ broker, which filters by tag.
                        List<byte[]> frames = q.Skip((int)offset).Take(max).ToList();
                        ext["nextBeginOffset"] = (offset + frames.Count).ToString();
                        return (0, null, ext, frames.SelectMany(f => f).ToArray());
                    }
                    if (offset > q.Count)
                    {
                        ext["nextBeginOffset"] = q.Count.ToString();
                        return (21, "offset moved", ext, null);
                    }
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if ((sysFlag & 2) == 0 || left <= TimeSpan.Zero)
                    {
                        ext["nextBeginOffset"] = offset.ToString();
                        return (19, "no new message", ext, null);
                    }
                    wake = Task.WhenAny(arrived.Task, Task.Delay(left, c.Cts.Token));
                }
                await wake;
                c.Cts.Token.ThrowIfCancellationRequested();
            }
        }
    }
}
