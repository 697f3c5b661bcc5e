// The RocketMQ consumer against the stand-in broker, and its Dispose committing offsets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AqaraCloud;
using SOLNOTEC.Support;
using Xunit;

namespace Tests
{
    public class RocketMQTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own server, started in the constructor, and each test uses its own
        /// topic name.
        /// </summary>
        private readonly AqaraCloudServer cloud = new AqaraCloudServer(Path.Combine(AppContext.BaseDirectory, "devices.json"));
        /// <summary>
        /// Every consumer created is tracked so that Dispose closes them before the server stops.
        /// </summary>
        private readonly List<SOLNOTECRocketMQ> consumers = new List<SOLNOTECRocketMQ>();

        public RocketMQTests() => cloud.Start();

        public void Dispose()
        {
            foreach (SOLNOTECRocketMQ c in consumers) c.Dispose();
            cloud.Dispose();
        }

        // Signed as SOLNOTECAqara signs it (keyId and appKey of the stand-in's app).
        private SOLNOTECRocketMQ Consumer(string name, List<string> got)
        {
            // Topic and consumer group share the name, which is why offsets are read back with
            // CommittedOffset(name, name, queue).
            SOLNOTECRocketMQ c = new SOLNOTECRocketMQ
            {
                nameServer = cloud.PushServer, topic = name, consumerGroup = name, accessKey = "key1", secretKey = "secret1",
                onMessage = m => { lock (got) got.Add(m); }
            };
            consumers.Add(c);
            return c;
        }

        private void Publish(string topic, string body, int queue = 0, bool compress = false) =>
            cloud.Publish(topic, Encoding.UTF8.GetBytes(body), queue, compress);

        private static string[] Got(List<string> got) { lock (got) return got.ToArray(); }

        /// <summary>
        /// Polls every 20 ms until the deadline (5 s by default), then checks once more so that a
        /// timeout fails the test.
        /// </summary>
        private static void WaitFor(Func<bool> done, double seconds = 5)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < end) Thread.Sleep(20);
            Assert.True(done());
        }

        [Fact]
        public void Pull_DeliversEachQueueInOrderOnce_AndInflatesCompressedBodies()
        {
            List<string> got = new List<string>();
            // Three messages on queue 0 and one compressed message on queue 1 exist before Open;
            // order is checked per queue after filtering, since the two queues interleave.
            Publish("t1", "a1"); Publish("t1", "a2"); Publish("t1", "a3");
            string packed = "{\"resource\":\"4.1.85\",\"value\":\"1\"}";
            Publish("t1", packed, 1, true);
            Consumer("t1", got).Open();
            WaitFor(() => Got(got).Length == 4);
            Publish("t1", "a4");  // answers the held pull
            WaitFor(() => Got(got).Length == 5);
            // The pause gives any duplicate delivery time to show up before the exact-content
            // checks.
            Thread.Sleep(100);
            string[] all = Got(got);
            Assert.Equal(new[] { "a1", "a2", "a3", "a4" }, all.Where(m => m.StartsWith("a")).ToArray());
            Assert.Equal(new[] { packed }, all.Where(m => !m.StartsWith("a")).ToArray());
        }

        [Fact]
        public void Dispose_CommitsOffsets_NextConsumerResumesWithoutRedelivery()
        {
            List<string> first = new List<string>(), second = new List<string>();
            Publish("t2", "m0"); Publish("t2", "m1"); Publish("t2", "m2");
            SOLNOTECRocketMQ a = Consumer("t2", first);
            // Dispose just before the pull at offset 3 goes out, so that pull's own commit never reaches the
            // broker and only Close's commit can store the offset.
            a.onConsole = line => { if (line == "Pull: queue=0 offset=3") a.Dispose(); };
            a.Open();
            WaitFor(() => cloud.CommittedOffset("t2", "t2", 0) == 3);
            Assert.Equal(new[] { "m0", "m1", "m2" }, Got(first));

            // A new consumer in the same group starts at committed offset 3, so it sees only m3.
            Consumer("t2", second).Open();
            Publish("t2", "m3");
            WaitFor(() => Got(second).Length == 1);
            Thread.Sleep(100);
            Assert.Equal(new[] { "m3" }, Got(second));
            Assert.Equal(new[] { "m0", "m1", "m2" }, Got(first));  // the disposed consumer stopped
        }

        [Fact]
        public void BrokerDrop_Reconnects_AndResumesFromCommittedOffset()
        {
            List<string> got = new List<string>();
            Consumer("t3", got).Open();
            Publish("t3", "before");
            WaitFor(() => Got(got).Length == 1);
            WaitFor(() => cloud.CommittedOffset("t3", "t3", 0) == 1);  // the next pull has committed it
            // Dropping connections forces a reconnect; afterwards only "after" may arrive, because
            // the consumer resumes at committed offset 1 without repeating "before".
            cloud.DropConnections();
            Publish("t3", "after");
            WaitFor(() => Got(got).Length == 2, 15);  // the first reopen comes after 5 s
            Assert.Equal(new[] { "before", "after" }, Got(got));
        }
    }
}
