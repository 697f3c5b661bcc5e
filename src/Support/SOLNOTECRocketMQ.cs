/*
 * Runs a pull-based queue consumer that keeps one RemoteClient per broker address. Open starts a
 * background thread that asks the name servers for routes, connects to each broker, sends a
 * heartbeat and resolves a start offset per queue. It then starts one pull loop per queue, where
 * each pull reply delivers decoded bodies and schedules the next pull. Shared state sits behind
 * stLock, and an epoch counter ties sessions, retries and replies to one open attempt, so work
 * from an older attempt drops out once Close or a rebuild bumps it. Failures go through
 * ScheduleRebuild, which tears the attempt down and, if autoReconnect allows, reopens after a
 * growing delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace SOLNOTEC.Support
{
	public partial class SOLNOTECRocketMQ : IDisposable
	{
		private sealed partial class RemoteClient
		{
			/// <summary>
			/// Address this client connects to, taken from a route key or a trimmed name server
			/// entry.
			/// </summary>
			public readonly string remote;
			private readonly SOLNOTECRocketMQ owner;
			/// <summary>
			/// Open attempt this client belongs to; the name server clients made by FetchRoutes
			/// pass -1.
			/// </summary>
			private readonly int epoch;
			private readonly object pendingLock = new object();
			private readonly Dictionary<int, Action<Response>> pending = new Dictionary<int, Action<Response>>();
			private TcpClient tcp;
			private NetworkStream ns;
			private volatile bool reading;
			/// <summary>
			/// Static, so one counter is shared by every RemoteClient of every consumer instance.
			/// </summary>
			private static int nextRequestId;
			public string lastCloseReason = "";
			public RemoteClient( SOLNOTECRocketMQ owner , string remote , int epoch )
			{
				this.owner = owner;
				this.epoch = epoch;
				this.remote = remote;
			}
		}

		private sealed partial class Response
		{
			/// <summary>
			/// Result code of a reply; every caller in this class treats 0 as success.
			/// </summary>
			public int code;
			public int version;
			public int opaque;
			public string remark;
			public byte[] body;
			public Dictionary<string, string> extFields = new Dictionary<string, string>();
		}

		/// <summary>
		/// Per-queue pull loop state, used by PullAsync, IssueNextPull and BackoffRetry, with the
		/// epoch-checked fields and the timer changed under stLock.
		/// </summary>
		private sealed class PullSession
		{
			public RemoteClient client;
			public int queueId;
			/// <summary>
			/// Epoch of the open attempt that created the session; once the shared epoch moves past
			/// it, its pulls, replies and retries are ignored.
			/// </summary>
			public int loopEpoch;
			/// <summary>
			/// Offset asked for by the next pull, and committed by Close when it is positive.
			/// </summary>
			public long nextOffset;
			public bool inFlight;
			/// <summary>
			/// Failed pull replies in a row; any accepted reply resets it, and reaching 5 turns
			/// into a rebuild.
			/// </summary>
			public int consecutiveErrors;
			/// <summary>
			/// Set when a pull is sent; ScanStalePulls compares it with the current time to
			/// find stuck pulls.
			/// </summary>
			public DateTime inFlightSince;
			public SOLNOTECTimer backoffTimer;
		}

		/// <summary>
		/// onConsole gets a trace line from nearly every method, including CancelTimers, which runs
		/// while stLock is held.
		/// </summary>
		public Action<string> onConsole;
		public Action<string,Exception> onException;
		public Action onReady;
		/// <summary>
		/// onMessage gets each body as UTF-8 text and onMessageBytes gets the same bytes; see
		/// Deliver for the order.
		/// </summary>
		public Action<string> onMessage;
		public Action<byte[]> onMessageBytes;
		public Action<string> onError;
		public Action<string> onClosed;

		/// <summary>
		/// Guards epoch, the want/ready/disposed flags, the client and session lists and all
		/// timers.
		/// </summary>
		private readonly object stLock = new object();
		private readonly List<RemoteClient> clients = new List<RemoteClient>();
		private readonly List<PullSession> sessions = new List<PullSession>();
		private SOLNOTECTimer hbTimer;
		private SOLNOTECTimer watchdog;
		private SOLNOTECTimer openRetryTimer;
		/// <summary>
		/// Incremented by Open, Close, ScheduleRebuild and RetryOpen; work carrying an older value
		/// stops at its next check.
		/// </summary>
		private int epoch;
		/// <summary>
		/// Failed opens since the last success; it sets the reconnect delay in ScheduleRebuild.
		/// </summary>
		private int attempts;
		/// <summary>
		/// True while an attempt runs or is live; it blocks a second Open and lets only the first
		/// failure of an attempt schedule a rebuild.
		/// </summary>
		private bool wantOpen;
		private bool wantClose;
		private bool disposed;
		private bool ready;
		private string clientId = string.Empty;
		/// <summary>
		/// Set to milliseconds since 1970 UTC at each open and sent as subVersion in heartbeats and
		/// pull requests.
		/// </summary>
		private long subVersion;
		/// <summary>
		/// One or more name server addresses separated by semicolons; FetchRoutes uses the first
		/// that answers with code 0.
		/// </summary>
		public string nameServer = string.Empty;
		public string topic = string.Empty;
		public string consumerGroup = string.Empty;
		public string accessKey = string.Empty;
		public string secretKey = string.Empty;
		public string tags = "*";
		/// <summary>
		/// Sent as maxMsgNums in each pull request.
		/// </summary>
		public int maxMessages = 32;
		public bool autoReconnect = true;

		public SOLNOTECRocketMQ()
		{
		}

		/// <summary>
		/// True from a completed open until the next Close or rebuild.
		/// </summary>
		public bool isReady { get { lock (stLock) return ready; } }

		public void Open()
		{
			onConsole?.Invoke("Open: nameServer=" + nameServer + " topic=" + topic + " consumerGroup=" + consumerGroup);

			// Clears wantClose so an earlier Close doesn't block later retries, returns if an
			// attempt is already running, and starts a new epoch; a pending retry timer is dropped
			// because this open replaces it.
			int e;
			lock (stLock)
			{
				if (disposed) return;
				wantClose = false;
				if (wantOpen) return;
				wantOpen = true;
				e = ++epoch;
				openRetryTimer?.Dispose();
				openRetryTimer = null;
			}
			// The connect work runs on another thread, so Open returns at once.
			RunOpenEpoch(e);
		}

		private void RunOpenEpoch(int e)
		{
			onConsole?.Invoke(string.Format("RunOpenEpoch: e={0}", e));
			// A background thread doesn't keep the process alive if it is still connecting at
			// shutdown.
			new Thread(() => Open(e)){
				IsBackground = true,
				Name = "RocketMQ.open",
			}.Start();
		}

		public void Close()
		{
			onConsole?.Invoke("Close");

			// Snapshots the lists and bumps the epoch under the lock, so replies and retries of
			// the closed attempt stop, then does the network sends outside the lock.
			List<RemoteClient> clientsCopy;
			List<PullSession> sessionsCopy;
			lock (stLock)
			{
				wantClose = true;
				wantOpen = false;
				ready = false;
				clientsCopy = new List<RemoteClient>(clients);
				sessionsCopy = new List<PullSession>(sessions);
				epoch++;
				CancelTimers();
				clients.Clear();
				sessions.Clear();
				openRetryTimer?.Dispose();
				openRetryTimer = null;
			}
			foreach (PullSession session in sessionsCopy)
			{
				// Commits each queue's position before closing; a session still at offset 0
				// commits nothing.
				if (session.nextOffset > 0)
				{
					session.client.Send(15, new Dictionary<string, string>
					{
						{ "consumerGroup", consumerGroup },
						{ "topic", topic },
						{ "queueId", session.queueId.ToString() },
						{ "commitOffset", session.nextOffset.ToString() }
					}, null, null, true);
				}
			}
			// Each broker client gets a request carrying clientID and consumerGroup before its
			// connection is closed.
			foreach (RemoteClient client in clientsCopy)
			{
				client.Send(35, new Dictionary<string, string>
				{
					{ "clientID", clientId },
					{ "consumerGroup", consumerGroup }
				}, null, null, true);
				client.Close();
			}
		}

		public void Dispose()
		{
			onConsole?.Invoke("Dispose");
			// Close runs first so the final commits are sent; disposed then makes Open,
			// ScheduleRebuild and RetryOpen stop for good.
			Close();
			lock (stLock)
			{
				disposed = true;
			}
		}

		private void Open(int e)
		{
			onConsole?.Invoke(string.Format("Open: e={0}", e));
			// Each blocking step is followed by an epoch check or a ScheduleRebuild(e, ...) call,
			// so a Close or rebuild during a slow step makes this attempt stop at its next check.
			try
			{
				Dictionary<string, List<int>> routes = FetchRoutes();
				// null means no name server answered with code 0; an empty map means no queue data
				// had bit 4 of perm set with a known broker address.
				if (routes == null)
				{
					ScheduleRebuild(e, "route discovery failed: nameServer=" + nameServer + " topic=" + topic);
					return;
				}
				if (routes.Count == 0)
				{
					ScheduleRebuild(e, "topic=" + topic + " has no write queues");
					return;
				}

				// Taken once per attempt, so heartbeats and pulls of one attempt carry the same
				// value.
				subVersion = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;

				foreach (KeyValuePair<string, List<int>> route in routes)
				{
					RemoteClient rc = new RemoteClient(this, route.Key, e);
					if (!rc.EnsureConnected())
					{
						ScheduleRebuild(e, "broker " + route.Key + " connect failed");
						return;
					}

					// The client is registered only while this attempt is current, so Close or a
					// rebuild will close it; otherwise it is closed here.
					bool current;
					lock (stLock)
					{
						current = e == epoch;
						if (current) clients.Add(rc);
					}
					if (!current)
					{
						rc.Close();
						return;
					}

					// clientId is set on the first successful connect and is never cleared, so
					// later reopens reuse it.
					if (clientId.Length == 0)
						clientId = string.Format("{0}@{1}", rc.lastCloseReason, Environment.TickCount & int.MaxValue);

					// Blocking heartbeat; a null reply means no answer within Request's 10 second
					// wait.
					Response response = Request(rc, 34, new Dictionary<string, string>(), BuildHeartbeat());
					if (response == null)
					{
						ScheduleRebuild(e, "broker " + route.Key + " heartbeat timeout");
						return;
					}
					if (response.code != 0)
					{
						ScheduleRebuild(e, string.Format("heartbeat failed: broker={0} code={1} remark={2}", route.Key, response.code, response.remark));
						return;
					}

					// One session per queue id; a failed offset lookup rebuilds the whole attempt
					// rather than skipping that queue.
					for (int q = 0; q < route.Value.Count; q++)
					{
						PullSession session = new PullSession();
						session.client = rc;
						session.queueId = route.Value[q];
						session.loopEpoch = e;
						long offset = ResolvePullOffset(rc, session.queueId);
						if (offset < 0)
						{
							ScheduleRebuild(e, string.Format("offset resolve failed: broker={0} queue={1}", route.Key, session.queueId));
							return;
						}
						session.nextOffset = offset;
						lock (stLock)
						{
							if (e != epoch) return;
							sessions.Add(session);
						}
					}
				}
				List<PullSession> sessionsToPull;
				lock (stLock)
				{
					if (e != epoch) return;
					// Only here do ready and a zero attempts count take effect, and the heartbeat
					// and watchdog timers start, with 30 and 10.
					ready = true;
					attempts = 0;
					sessionsToPull = new List<PullSession>(sessions);
					hbTimer = new SOLNOTECTimer(SendHeartbeats, 30, true, false);
					watchdog = new SOLNOTECTimer(ScanStalePulls, 10, true, false);
				}
				// Pulls start outside the lock because PullAsync takes stLock itself and sends on
				// the network.
				foreach (PullSession session in sessionsToPull)
				{
					PullAsync(session);
				}
				// A Close during the pull start suppresses onReady.
				lock (stLock)
				{
					if (e != epoch) return;
				}
				onConsole?.Invoke(string.Format("RocketMQ consuming sessions={0} queues={1}", sessionsToPull.Count, routes.Count));
				onReady?.Invoke();
			}
			catch (Exception ex)
			{
				// Any exception, including a JSON parse error from ParseRoutes, becomes a rebuild.
				onException?.Invoke("RocketMQ open failed", ex);
				ScheduleRebuild(e,"open failed: " + ex.Message);
			}
		}

		private Dictionary<string,List<int>> FetchRoutes()
		{
			onConsole?.Invoke("FetchRoutes: topic=" + topic);
			// Name servers are tried in order; a connect failure, timeout or nonzero code moves on
			// to the next entry. Example: "a:9876; b:9876" tries a:9876, then b:9876 after
			// trimming.
			foreach (string nameServerRemote in nameServer.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				RemoteClient nameServerClient = new RemoteClient(this, nameServerRemote.Trim(), -1);
				try
				{
					if (!nameServerClient.EnsureConnected())
						continue;
					Response response = Request(nameServerClient, 105, new Dictionary<string, string>
					{
						{ "topic", topic },
						{ "acceptStandardJsonOnly", "true" }
					}, null);
					if (response == null) continue;
					if (response.code != 0)
					{
						onError?.Invoke(string.Format("NameServer {0} failed: topic={1} code={2} remark={3}",
							nameServerRemote, topic, response.code, response.remark));
						continue;
					}

					return ParseRoutes(Encoding.UTF8.GetString(response.body ?? new byte[0]));
				}
				finally
				{
					// The name server connection is closed whether parsing returns or throws.
					nameServerClient.Close();
				}
			}
			return null;
		}

		private Dictionary<string,List<int>> ParseRoutes(string body)
		{
			// Builds a map from broker address to queue ids. The address is the "0" entry of each
			// broker's brokerAddrs object, and a later entry with the same brokerName overwrites
			// an earlier one.
			onConsole?.Invoke("ParseRoutes: " + body);
			JObject topicRouteData = JObject.Parse(body);
			Dictionary<string,string> addrs = new Dictionary<string, string>();
			Dictionary<string,List<int>> routes = new Dictionary<string, List<int>>();
			JArray brokerAddrTable = topicRouteData["brokerAddrs"] as JArray ?? new JArray();
			foreach (JToken brokerData in brokerAddrTable)
			{
				string brokerName = (string)brokerData["brokerName"];
				string addr = (string)(brokerData["brokerAddrs"] as JObject)?["0"];
				if (brokerName == null || addr == null) continue;
				addrs[brokerName] = addr;
			}

			JArray queueData = topicRouteData["queueDatas"] as JArray ?? new JArray();
			foreach (JToken q in queueData)
			{
				string name = (string)q["brokerName"];
				int writeQueueNums = (int?)q["writeQueueNums"] ?? 0;
				int perm = (int?)q["perm"] ?? 4;

				// A missing perm defaults to 4 and passes; queue data for a broker with no known
				// address is dropped.
				if (name == null || (perm & 4) == 0) continue;
				if (!addrs.ContainsKey(name)) continue;

				List<int> ids;
				if (!routes.TryGetValue(addrs[name], out ids))
				{
					routes[addrs[name]] = ids = new List<int>();
				}

				// Queue ids run from 0 to writeQueueNums-1, e.g. 4 gives 0,1,2,3; a second
				// queueData entry for the same address appends its ids again.
				for (int i = 0; i < writeQueueNums; i++) ids.Add(i);
			}

			return routes;
		}

		private long ResolvePullOffset(RemoteClient client, int queueId)
		{
			// Returns the stored offset if it is positive, else the offset from a second request;
			// -1 tells Open to rebuild.
			onConsole?.Invoke(string.Format("ResolvePullOffset: queue={0}", queueId));
			Response response = Request(client, 14, new Dictionary<string, string>
				{
					{ "consumerGroup", consumerGroup },
					{ "topic", topic },
					{ "queueId", queueId.ToString() }
				}, null);
			if (response == null) return -1;

			// Example: code 0 with offset 120 returns 120; code 0 with offset 0, or code 22, falls
			// through to the second request.
			if (response.code == 0 && response.GetInt64("offset") > 0)
				return response.GetInt64("offset");

			// Any other nonzero code is reported through onError and fails the lookup.
			if (response.code != 0 && response.code != 22)
			{
				onError?.Invoke(string.Format("queryOffset failed: queue={0} code={1} remark={2}", queueId,
					response.code, response.remark));
				return -1;
			}

			Response minOffsetRes = Request(client, 30, new Dictionary<string, string>
				{
					{ "topic", topic },
					{ "queueId", queueId.ToString() }
				}, null);
			// A timeout or nonzero code on the second request also gives -1.
			if (minOffsetRes == null || minOffsetRes.code != 0) return -1;

			return minOffsetRes.GetInt64("offset");
		}

		private byte[] BuildHeartbeat()
		{
			// Built anew on every call, so it carries the current clientId, tags and
			// subVersion; Open sets clientId before the first call.
			onConsole?.Invoke("BuildHeartbeat: " + clientId);
			JObject subscriptionData = new JObject
			{
				{ "classFilterMode", false },
				{ "topic", topic },
				{ "subString", tags },
				{ "tagsSet", new JArray() },
				{ "codeSet", new JArray() },
				{ "subVersion", subVersion },
				{ "expressionType", "TAG" }
			};
			JObject consumerData = new JObject
			{
				{ "groupName", consumerGroup },
				{ "consumeType", "CONSUME_PASSIVELY" },
				{ "messageModel", "CLUSTERING" },
				{ "consumeFromWhere", "CONSUME_FROM_LAST_OFFSET" },
				{ "subscriptionDataSet", new JArray { subscriptionData } },
				{ "unitMode", false }
			};
			JObject heartbeat = new JObject
			{
				{ "clientID", clientId },
				{ "producerDataSet", new JArray() },
				{ "consumerDataSet", new JArray { consumerData } }
			};
			return Encoding.UTF8.GetBytes(heartbeat.ToString(Formatting.None));
		}

		private void SendHeartbeats()
		{
			onConsole?.Invoke("SendHeartbeats");
			// Snapshots the clients under the lock and sends outside it; no callback is passed, so
			// heartbeat replies are not checked.
			List<RemoteClient> clientsCopy;
			lock (stLock)
			{
				clientsCopy = new List<RemoteClient>(clients);
			}
			byte[] body = BuildHeartbeat();
			foreach (RemoteClient client in clientsCopy)
			{
				client.Send(34, new Dictionary<string, string>(), body, null, false);
			}
		}

		// a pull still in flight after 45s is treated as stalled and rebuilds the connection set
		private void ScanStalePulls()
		{
			// Runs on the watchdog timer. 45 seconds is three times the 15000 ms suspend timeout
			// sent with each pull. Only the first stale session found is reported, and its
			// loopEpoch makes the rebuild do nothing if the attempt was already replaced.
			onConsole?.Invoke("ScanStalePulls");
			PullSession stale = null;
			lock (stLock)
			{
				foreach (PullSession session in sessions)
				{
					if (session.inFlight && (DateTime.UtcNow - session.inFlightSince).TotalSeconds > 45)
					{
						stale = session;
						break;
					}
				}
			}
			if (stale != null)
			{
				ScheduleRebuild(stale.loopEpoch, string.Format("stale pull: queue={0} over {1}s", stale.queueId, 45));
			}
		}

		private void PullAsync(PullSession session)
		{
			onConsole?.Invoke(string.Format("Pull: queue={0} offset={1}", session.queueId, session.nextOffset));
			// Stops if the session's attempt is over, and cancels a pending backoff timer, so the
			// session has at most one retry queued.
			lock (stLock)
			{
				if (session.loopEpoch != epoch) return;
				session.backoffTimer?.Dispose();
				session.backoffTimer = null;
				session.inFlight = true;
				session.inFlightSince = DateTime.UtcNow;
			}

			// Bit 1 is added only when the offset is positive: offset 0 gives 6, offset 120 gives
			// 7.
			int sysFlag = 6 | (session.nextOffset > 0 ? 1 : 0);
			// The reply goes to IssueNextPull, which starts the next pull, so each session's pulls
			// run one after another.
			session.client.Send(11, new Dictionary<string, string>
			{
				{ "consumerGroup", consumerGroup },
				{ "topic", topic },
				{ "queueId", session.queueId.ToString() },
				{ "queueOffset", session.nextOffset.ToString() },
				{ "maxMsgNums", maxMessages.ToString() },
				{ "sysFlag", sysFlag.ToString() },
				{ "commitOffset", session.nextOffset.ToString() },
				{ "suspendTimeoutMillis", 15000.ToString() },
				{ "subscription", tags },
				{ "subVersion", subVersion.ToString() },
				{ "expressionType", "TAG" }
			}, null, response => IssueNextPull(session, response), false);
		}

		private void IssueNextPull(PullSession session, Response response)
		{
			onConsole?.Invoke(string.Format("PullResponse: queue={0} code={1}", session.queueId, response.code));
			double elapsed;
			// Drops replies for a replaced attempt, and measures how long the pull was held to
			// pace quick replies.
			lock (stLock)
			{
				if (session.loopEpoch != epoch) return;
				session.inFlight = false;
				elapsed = (DateTime.UtcNow - session.inFlightSince).TotalSeconds;
			}

			// The 5 second delay stays when reading the reply throws, since error is then still
			// null and a normal backoff follows.
			double delay = 5;
			string error = null;
			try
			{
				long next = response.GetInt64("nextBeginOffset");
				if (response.code == 0)
				{
					List<KeyValuePair<long, byte[]>> messages = DecodeMessages(response.body ?? new byte[0]);
					long maxOffset = -1;
					foreach (KeyValuePair<long, byte[]> message in messages)
					{
						maxOffset = Math.Max(maxOffset, message.Key);
						// Messages below nextOffset were already delivered and are skipped.
						if (message.Key >= session.nextOffset)
							Deliver(message.Value);
					}
					// Without a usable nextBeginOffset, the next offset follows the highest
					// decoded one, e.g. offsets 40 to 42 give 43.
					if (next < 0 && maxOffset >= 0) next = maxOffset + 1;
					if (next >= 0) session.nextOffset = next;
					session.consecutiveErrors = 0;
					// The next pull goes out at once, unless no next offset is known and the reply
					// came back in under a second, which waits 1 second.
					delay = next >= 0 || elapsed >= 1 ? 0 : 1;
				}
				else if (response.code >= 19 && response.code <= 21)
				{
					if (response.code == 21)
					{
						onConsole?.Invoke(string.Format("Pull offset moved: queue={0} requested={1} nextBegin={2}", session.queueId, session.nextOffset, next));
					}
					// Codes 19 to 21 move nextOffset when the reply gives one and are not counted
					// as errors; a reply in under a second waits 1 second so quick replies don't
					// spin.
					if (next >= 0) session.nextOffset = next;
					session.consecutiveErrors = 0;
					delay = elapsed < 1 ? 1 : 0;
				}
				else
				{
					session.consecutiveErrors++;
					error = string.Format("Pull session error: queue={0} code={1} remark={2}", session.queueId, response.code, response.remark);
					// Error backoff: 1, 2, 3 and 4 errors in a row give 5, 10, 20 and 40 seconds;
					// the fifth rebuilds below instead.
					delay = Math.Min(60, 5 * Math.Pow(2, Math.Min(session.consecutiveErrors - 1, 4)));
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke(string.Format("Pull response failed: queue={0}", session.queueId), ex);
			}

			// Five errors in a row end the whole attempt and rebuild every connection, not just
			// this session.
			if (error != null && session.consecutiveErrors >= 5)
			{
				ScheduleRebuild(session.loopEpoch, error);
				return;
			}
			if (error != null)
			{
				try
				{
					onError?.Invoke(error);
				}
				catch (Exception ex)
				{
					onException?.Invoke("onError handler failed", ex);
				}
			}
			if (delay <= 0)
			{
				PullAsync(session);
				return;
			}
			BackoffRetry(session, delay);
		}

		private void BackoffRetry(PullSession session, double delay)
		{
			onConsole?.Invoke(string.Format("BackoffRetry: queue={0} retry in {1}s", session.queueId, delay));
			// Replaces any pending timer, so repeated calls leave one retry, which calls PullAsync
			// after delay seconds.
			lock (stLock)
			{
				if (session.loopEpoch != epoch) return;
				session.backoffTimer?.Dispose();
				session.backoffTimer = new SOLNOTECTimer(() => { PullAsync(session); }, delay, false, false);
			}
		}

		private void Deliver(byte[] body)
		{
			onConsole?.Invoke(string.Format("Deliver: bytes={0}", body.Length));
			// If onMessage throws, onMessageBytes is not called for that message; the exception
			// goes to onException and pulling goes on.
			try
			{
				onMessage?.Invoke(Encoding.UTF8.GetString(body));
				onMessageBytes?.Invoke(body);
			}
			catch (Exception ex)
			{
				onException?.Invoke("message handler failed", ex);
			}
		}

		private List<KeyValuePair<long, byte[]>> DecodeMessages(byte[] data)
		{
			onConsole?.Invoke(string.Format("DecodeMessages: bytes={0}", data.Length));
			// Walks a buffer of frames, each starting with its own big-endian total size, and
			// returns (queue offset, body) pairs in buffer order.
			List<KeyValuePair<long, byte[]>> messages = new List<KeyValuePair<long, byte[]>>();
			int pos = 0;
			while (pos + 4 <= data.Length)
			{
				int size = Get32(data, pos);
				// A frame under 88 bytes or running past the buffer stops decoding, and every
				// later frame in the buffer is dropped.
				if (size < 88 || pos + size > data.Length)
				{
					onConsole?.Invoke(string.Format("bad message size={0} at={1} total={2}", size, pos, data.Length));
					break;
				}

				// Fixed fields are skipped by width: queueOffset sits at frame offset 20 and
				// sysFlag at 36; sysFlag bits 16 and 32 each widen one skipped field from 4 to 16
				// bytes.
				int p = pos + 4;
				p += 16;
				long queueOffset = Get64(data, p);
				p += 16;
				int sysFlag = Get32(data, p);
				p += 12;
				p += ((sysFlag & 16) != 0 ? 16 : 4) + 4;
				p += 8;
				p += ((sysFlag & 32) != 0 ? 16 : 4) + 4;
				p += 12;
				// With both bits clear, the body length is read at frame offset 84 and the body
				// starts at 88, the smallest size accepted; a frame too short for the length is
				// skipped alone.
				if (p + 4 > pos + size)
				{
					onConsole?.Invoke(string.Format("message {0} truncated", queueOffset));
					pos += size;
					continue;
				}

				int bodyLength = Get32(data, p);
				p += 4;
				// A negative length or a body running past its frame skips just this frame.
				if (bodyLength < 0 || p + bodyLength > pos + size)
				{
					onConsole?.Invoke(string.Format("message {0} bad body length {1}", queueOffset, bodyLength));
					pos += size;
					continue;
				}

				byte[] body = new byte[bodyLength];
				Buffer.BlockCopy(data, p, body, 0, bodyLength);
				// Bit 1 of sysFlag marks a compressed body; only mask values 0 and 768 are
				// inflated, and any other value or an inflate error drops the message without
				// stopping the walk.
				if ((sysFlag & 1) != 0)
				{
					int compression = sysFlag & 1792;
					if (compression == 0 || compression == 768)
					{
						try
						{
							body = Inflate(body);
						}
						catch (Exception ex)
						{
							onException?.Invoke(string.Format("message {0} inflate failed", queueOffset), ex);
							body = null;
						}
					}
					else
					{
						onError?.Invoke(string.Format("message {0} unsupported compression {1}", queueOffset, compression));
						body = null;
					}
				}
				if (body != null)
				{
					messages.Add(new KeyValuePair<long, byte[]>(queueOffset, body));
				}
				pos += size;
			}
			return messages;
		}

		// skips the two-byte zlib header and inflates the raw deflate stream
		private byte[] Inflate(byte[] data)
		{
			// Input shorter than 2 bytes is returned unchanged.
			onConsole?.Invoke(string.Format("Inflate: bytes={0}", data.Length));
			if (data.Length < 2) return data;
			using (MemoryStream input = new MemoryStream(data, 2, data.Length - 2))
			using (DeflateStream deflate = new DeflateStream(input, CompressionMode.Decompress))
			using (MemoryStream output = new MemoryStream())
			{
				deflate.CopyTo(output);
				return output.ToArray();
			}
		}

		private Response Request(RemoteClient client, int code, Dictionary<string, string> ext, byte[] body)
		{
			onConsole?.Invoke(string.Format("Request: code={0} remote={1}", code, client.remote));
			// Turns the callback-based Send into a blocking call that waits up to 10 seconds; null
			// means the send failed or no reply came in time.
			ManualResetEvent done = new ManualResetEvent(false);
			object sync = new object();
			bool finished = false;
			Response result = null;
			try
			{
				// The callback can run after the wait has ended; finished, checked under sync,
				// stops it from setting the event after the event is disposed.
				int opaque = client.Send(code, ext, body, response =>
				{
					lock (sync)
					{
						if (finished) return;
						result = response;
						done.Set();
					}
				}, false);
				// A negative id from Send means nothing was sent.
				if (opaque < 0) return null;
				if (!done.WaitOne(10000))
				{
					client.Cancel(opaque);
					onConsole?.Invoke(string.Format("Request timeout: code={0} remote={1}", code, client.remote));
					return null;
				}
				lock (sync)
				{
					return result;
				}
			}
			finally
			{
				lock (sync)
				{
					finished = true;
					done.Dispose();
				}
			}
		}

		private void ScheduleRebuild(int e, string reason)
		{
			onConsole?.Invoke("ScheduleRebuild: " + reason);
			// Acts only for the current attempt while wantOpen is set, so when several failures of
			// one attempt arrive, the first tears it down and the rest return at the epoch check.
			double delay = 0;
			List<RemoteClient> clientsCopy;
			lock (stLock)
			{
				if (e != epoch || !wantOpen) return;
				// next is the epoch the retry timer must still find; a Close or Open in between
				// moves it and the retry does nothing.
				int next = ++epoch;
				wantOpen = false;
				ready = false;
				clientsCopy = new List<RemoteClient>(clients);
				CancelTimers();
				clients.Clear();
				sessions.Clear();
				if (autoReconnect && !wantClose && !disposed)
				{
					// Reconnect delay by attempts: 0, 1, 2 and 3 give 5, 10, 20 and 40 seconds,
					// and 4 or more give 60; attempts resets after a successful open.
					delay = Math.Min(60, 5 * Math.Pow(2, Math.Min(attempts, 4)));
					attempts++;
					openRetryTimer?.Dispose();
					openRetryTimer = new SOLNOTECTimer(() => { RetryOpen(next); }, delay, false, false);
				}
			}
			// Clients are closed outside the lock, after the lists are cleared.
			foreach (RemoteClient client in clientsCopy)
			{
				client.Close();
			}
			try
			{
				// onClosed fires on every rebuild, even when no reopen is scheduled.
				onClosed?.Invoke(reason);
			}
			catch (Exception ex)
			{
				onException?.Invoke("onClosed handler failed", ex);
			}
			if (delay > 0)
			{
				onConsole?.Invoke(string.Format("reopen in {0}s", delay));
			}
		}

		private void RetryOpen(int e)
		{
			onConsole?.Invoke(string.Format("RetryOpen: e={0}", e));
			int next;
			// Runs from the retry timer and starts a fresh epoch only if nothing changed since the
			// rebuild: no Close, Dispose or Open, and the epoch still equals the captured one.
			lock (stLock)
			{
				if (wantClose || disposed || wantOpen || e != epoch) return;
				wantOpen = true;
				next = ++epoch;
				openRetryTimer = null;
			}
			RunOpenEpoch(next);
		}

		private void CancelTimers()
		{
			onConsole?.Invoke("CancelTimers");
			// Callers hold stLock and call this before sessions.Clear(), since it walks the
			// session list to stop the backoff timers.
			hbTimer?.Dispose();
			watchdog?.Dispose();
			hbTimer = null;
			watchdog = null;
			foreach (PullSession session in sessions)
			{
				session.backoffTimer?.Dispose();
				session.backoffTimer = null;
			}
		}

		private void AddAuth(Dictionary<string,string> ext, byte[] body)
		{
			onConsole?.Invoke("AddAuth: accessKey" + accessKey);
			// AccessKey is added before signing, so its value is part of the signed text; ordinal
			// sorting fixes the order regardless of culture, and an existing Signature entry is
			// left out, then overwritten.
			ext["AccessKey"] = accessKey;
			// HMAC over the sorted field values followed by the body bytes
			List<string> keys = new List<string>(ext.Keys);
			keys.Sort(StringComparer.Ordinal);
			StringBuilder builder = new StringBuilder();
			foreach (string key in keys)
			{
				if (key == "Signature") continue;
				builder.Append(ext[key]);
			}
			byte[] head = Encoding.UTF8.GetBytes(builder.ToString());
			byte[] data = new byte[head.Length + (body != null ? body.Length : 0)];
			Buffer.BlockCopy(head, 0, data, 0, head.Length);
			if (body != null) Buffer.BlockCopy(body, 0, data, head.Length, body.Length);
			// The signature is the Base64 of CPLLCSHA1.hmac keyed with the UTF-8 secretKey over
			// the joined values and the body.
			ext["Signature"] = Convert.ToBase64String(CPLLCSHA1.hmac(Encoding.UTF8.GetBytes(secretKey), data));
		}

		private static int Get32(byte[] b, int i)
		{
			// Big-endian read: bytes 00 00 01 00 give 256.
			return (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
		}

		private static long Get64(byte[] b, int i)
		{
			// The uint casts keep the low word's sign bit out of the high word, e.g. for a low
			// word of 0x80000000.
			return ((long)(uint)Get32(b, i) << 32) | (uint)Get32(b, i + 4);
		}

		private static void Put32(byte[] b, int i, int value)
		{
			// Inverse of Get32, writing the most significant byte first.
			b[i] = (byte)(value >> 24);
			b[i + 1] = (byte)(value >> 16);
			b[i + 2] = (byte)(value >> 8);
			b[i + 3] = (byte)value;
		}
	}
}
