/*
 * The transport half of the consumer: a RemoteClient keeps one TCP connection to a name server or
 * broker, writes request frames (4-byte length, 4-byte header length, JSON header, body) and reads
 * reply frames on a background thread, handing each to the callback waiting on its opaque. When a
 * broker connection drops without Close, the client's open attempt is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
	public partial class SOLNOTECRocketMQ
	{
		private sealed partial class RemoteClient
		{
			private readonly object writeLock = new object();
			private volatile bool closed;

			public bool EnsureConnected()
			{
				lock (writeLock)
				{
					if (closed) return false;
					if (tcp != null && tcp.Connected) return true;
					try
					{
						int colon = remote.LastIndexOf(':');
						TcpClient client = new TcpClient();
						if (!client.ConnectAsync(remote.Substring(0, colon), int.Parse(remote.Substring(colon + 1))).Wait(5000))
						{
							client.Dispose();
							return false;
						}
						tcp = client;
						ns = client.GetStream();
						lastCloseReason = "";
						reading = true;
						new Thread(() => ReadLoop(client, ns)) { IsBackground = true, Name = "RocketMQ.read " + remote }.Start();
						return true;
					}
					catch (Exception ex)
					{
						owner.onConsole?.Invoke("connect " + remote + " failed: " + ex.Message);
						return false;
					}
				}
			}

			/// <summary>
			/// Returns the request id (opaque), or -1 when nothing was sent.
			/// </summary>
			public int Send(int code, Dictionary<string, string> ext, byte[] body, Action<Response> callback, bool oneway)
			{
				if (!EnsureConnected()) return -1;
				if (!string.IsNullOrEmpty(owner.accessKey)) owner.AddAuth(ext, body);
				int opaque = Interlocked.Increment(ref nextRequestId);
				JObject header = new JObject
				{
					{ "code", code },
					{ "language", "JAVA" },
					{ "version", 0 },
					{ "opaque", opaque },
					{ "flag", oneway ? 2 : 0 },
					{ "remark", null },
					{ "extFields", JObject.FromObject(ext) }
				};
				byte[] head = Encoding.UTF8.GetBytes(header.ToString(Formatting.None));
				int bodyLength = body == null ? 0 : body.Length;
				byte[] frame = new byte[8 + head.Length + bodyLength];
				Put32(frame, 0, 4 + head.Length + bodyLength);
				Put32(frame, 4, head.Length);
				Buffer.BlockCopy(head, 0, frame, 8, head.Length);
				if (body != null) Buffer.BlockCopy(body, 0, frame, 8 + head.Length, bodyLength);
				if (callback != null && !oneway)
					lock (pendingLock) pending[opaque] = callback;
				try
				{
					lock (writeLock) ns.Write(frame, 0, frame.Length);
					return opaque;
				}
				catch (Exception ex)
				{
					Cancel(opaque);
					owner.onConsole?.Invoke("send " + remote + " failed: " + ex.Message);
					return -1;
				}
			}

			public void Cancel(int opaque)
			{
				lock (pendingLock) pending.Remove(opaque);
			}

			public void Close()
			{
				closed = true;
				lock (writeLock)
				{
					tcp?.Close();
					tcp = null;
				}
				lock (pendingLock) pending.Clear();
			}

			private void ReadLoop(TcpClient client, NetworkStream stream)
			{
				try
				{
					byte[] size = new byte[4];
					while (reading)
					{
						ReadFully(stream, size);
						byte[] frame = new byte[Get32(size, 0)];
						ReadFully(stream, frame);
						int headLength = Get32(frame, 0) & 0xFFFFFF;
						JObject header = JObject.Parse(Encoding.UTF8.GetString(frame, 4, headLength));
						Response response = new Response
						{
							code = (int?)header["code"] ?? -1,
							version = (int?)header["version"] ?? 0,
							opaque = (int?)header["opaque"] ?? 0,
							remark = (string)header["remark"],
							body = new byte[frame.Length - 4 - headLength]
						};
						Buffer.BlockCopy(frame, 4 + headLength, response.body, 0, response.body.Length);
						foreach (JProperty field in (header["extFields"] as JObject ?? new JObject()).Properties())
							response.extFields[field.Name] = (string)field.Value;
						Action<Response> callback;
						lock (pendingLock)
						{
							if (pending.TryGetValue(response.opaque, out callback)) pending.Remove(response.opaque);
						}
						callback?.Invoke(response);
					}
				}
				catch (Exception ex)
				{
					lastCloseReason = ex.Message;
				}
				reading = false;
				client.Close();
				// A broker connection of an open attempt that drops without Close rebuilds it.
				if (!closed && epoch >= 0)
					owner.ScheduleRebuild(epoch, "broker " + remote + " closed: " + lastCloseReason);
			}

			private static void ReadFully(Stream stream, byte[] buffer)
			{
				for (int read = 0, n; read < buffer.Length; read += n)
					if ((n = stream.Read(buffer, read, buffer.Length - read)) <= 0)
						throw new EndOfStreamException("connection closed");
			}
		}

		private sealed partial class Response
		{
			/// <summary>
			/// The extFields value as a number, or -1 when it is missing or not a number.
			/// </summary>
			public long GetInt64(string name)
			{
				string text;
				long value;
				return extFields.TryGetValue(name, out text) && long.TryParse(text, out value) ? value : -1;
			}
		}
	}
}
