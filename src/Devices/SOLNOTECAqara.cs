/*
 * The Aqara cloud client. Every call is a signed POST of an intent to the region's API address
 * (or apiBase); checkLogin, requestCode and signIn answer true, false, or null when no answer came.
 * link reads the account's devices with their traits and values, makes the device objects by their
 * is* tests and hands them on through onBegin, onAdd and onEnd, then opens the push consumer.
 * Pushed changes update the states and devices and go on through onUpdate, and button events
 * through AqaraButtons.pressed. set sends a write command for one trait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	/** SOLNOTECAqara *****************************************************************/
	/// <summary>
	/// Aqara: cloud client
	/// </summary>
	public class SOLNOTECAqara : IDisposable
	{
		public const int codeOk = 0, codeTokenRefused = 108, codeWrongRegion = 109;

		public string appId = string.Empty;
		public string keyId = string.Empty;
		public string appKey = string.Empty;
		public string region = string.Empty;
		/// <summary>
		/// Empty: the region's own API address.
		/// </summary>
		public string apiBase = string.Empty;
		/// <summary>
		/// Null: the region's own push server.
		/// </summary>
		public string pushServer;
		/// <summary>
		/// The token that device calls carry; Platform.runLink hands it the newest saved one.
		/// </summary>
		public string token = string.Empty;
		public int holdSeconds = 30;
		public bool invertPosition;

		public Action<string, Exception> onException;
		public Action<string> onError;
		public Action onInvalidToken;
		public Action onInvalidIP;
		public Action<string> onToken;
		public Action onBegin;
		public Action<SOLNOTECBaseDevice> onAdd;
		public Action<SOLNOTECBaseDevice> onUpdate;
		public Action onEnd;
		public Action<AqaraButtons, int> onPressed;

		private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
		private readonly object devicesLock = new object();
		/// <summary>
		/// The device objects of the last link by device id.
		/// </summary>
		private Dictionary<string, List<IAqaraDevice>> devices = new Dictionary<string, List<IAqaraDevice>>();
		private SOLNOTECRocketMQ consumer;
		private Action<string> console;

		public string Address => apiBase != string.Empty ? apiBase : "https://open-" + region + ".aqara.com";
		private string PushAddress => pushServer ?? "open-" + region + ".aqara.com:9876";
		public bool isOnline { get; private set; }
		public bool isLinked { get; private set; }
		public bool isRefused { get; private set; }

		public void setConsole(Action<string> c)
		{
			console = c;
			if (consumer != null) consumer.onConsole = c;
			lock (devicesLock)
				foreach (IAqaraDevice d in devices.Values.SelectMany(l => l))
					d.Device.onConsole = c;
		}

		/// <summary>
		/// The signed call; null when no answer came. A wrong region raises onInvalidIP.
		/// </summary>
		private JObject call(string intent, JObject data, string accessToken)
		{
			console?.Invoke("SOLNOTECAqara.call " + intent);
			try
			{
				string nonce = Guid.NewGuid().ToString("N");
				string time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
				string sign = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(
					(appId + "&" + keyId + "&" + nonce + "&" + time + "&" + accessToken + "&" + appKey).ToLowerInvariant()))).ToLowerInvariant();
				HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Address.TrimEnd('/') + "/v3.0/open/api")
				{
					Content = new StringContent(new JObject { { "intent", intent }, { "data", data } }.ToString(), Encoding.UTF8, "application/json")
				};
				request.Headers.Add("Appid", appId);
				request.Headers.Add("Keyid", keyId);
				request.Headers.Add("Nonce", nonce);
				request.Headers.Add("Time", time);
				request.Headers.Add("Accesstoken", accessToken);
				request.Headers.Add("Region", region);
				request.Headers.Add("Sign", sign);
				JObject reply = JObject.Parse(http.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
				console?.Invoke(string.Format("SOLNOTECAqara.call {0}: {1} {2}", intent, reply["code"], reply["message"]));
				if (code(reply) == codeWrongRegion)
					onInvalidIP?.Invoke();
				return reply;
			}
			catch (Exception ex)
			{
				onException?.Invoke("SOLNOTECAqara.call " + intent, ex);
				return null;
			}
		}

		private static int code(JObject reply) => AqaraState.integer(reply?["code"], -1);

		private static bool? answer(JObject reply) => reply == null ? null : code(reply) == codeOk;

		/// <summary>
		/// Whether the app keys are known and enabled.
		/// </summary>
		public bool? checkLogin() => answer(call("app.check", new JObject(), string.Empty));

		/// <summary>
		/// Asks the cloud to send a sign-in code to the user.
		/// </summary>
		public bool? requestCode(string user) => answer(call("auth.code", new JObject { { "account", user } }, string.Empty));

		/// <summary>
		/// Signs in with the code; the new token goes to onToken.
		/// </summary>
		public bool? signIn(string user, string code)
		{
			JObject reply = call("auth.token", new JObject { { "account", user }, { "code", code } }, string.Empty);
			bool? ok = answer(reply);
			if (ok == true)
			{
				token = AqaraState.text(reply["result"]?["accessToken"]) ?? string.Empty;
				isRefused = false;
				onToken?.Invoke(token);
			}
			return ok;
		}

		/// <summary>
		/// Reads the devices with the current token and makes their device objects; then, with push,
		/// opens the push consumer. proceed is asked between devices, and false stops the link.
		/// </summary>
		public bool link(bool push, Func<bool> proceed)
		{
			console?.Invoke("SOLNOTECAqara.link " + Address);
			closePush();
			isLinked = false;
			JObject reply = call("device.query", new JObject(), token);
			isOnline = reply != null;
			if (reply == null)
				return false;
			if (code(reply) == codeTokenRefused)
			{
				isRefused = true;
				onInvalidToken?.Invoke();
				return false;
			}
			if (code(reply) != codeOk)
			{
				if (code(reply) != codeWrongRegion)
					onError?.Invoke(AqaraState.text(reply["message"]) ?? "link failed");
				return false;
			}
			isRefused = false;
			Dictionary<string, List<IAqaraDevice>> found = new Dictionary<string, List<IAqaraDevice>>();
			onBegin?.Invoke();
			foreach (JObject o in (reply["result"]?["devices"] as JArray ?? new JArray()).OfType<JObject>())
			{
				if (!proceed())
					return false;
				AqaraState state = AqaraState.parse(o);
				if (state == null)
					continue;
				state.Traits = AqaraState.traitsOf(o);
				foreach (JObject e in (o["endpoints"] as JArray ?? new JArray()).OfType<JObject>())
					foreach (JObject f in (e["functions"] as JArray ?? new JArray()).OfType<JObject>())
						foreach (JObject t in (f["traits"] as JArray ?? new JArray()).OfType<JObject>())
							if (t["value"] != null)
								state.set(AqaraState.integer(e["endpoint"]), AqaraState.text(f["function"]) ?? string.Empty, AqaraState.text(t["code"]), t["value"]);
				found[state.Did] = make(state);
				foreach (IAqaraDevice d in found[state.Did])
				{
					d.Device.onConsole = console;
					d.Device.onException = onException;
					onAdd?.Invoke(d.Device);
				}
			}
			lock (devicesLock)
				devices = found;
			onEnd?.Invoke();
			isLinked = true;
			if (push && proceed())
				openPush();
			return true;
		}

		/// <summary>
		/// A light, cover or relay per endpoint that is one, then a sensor and a button list beside
		/// them when the device has readings or button events.
		/// </summary>
		private List<IAqaraDevice> make(AqaraState state)
		{
			List<IAqaraDevice> made = new List<IAqaraDevice>();
			List<int> endpoints = state.Endpoints.Where(e => AqaraLight.isLight(state, e) || AqaraCover.isCover(state, e) || AqaraRelay.isRelay(state, e)).ToList();
			bool many = endpoints.Count > 1;
			foreach (int e in endpoints)
			{
				if (AqaraLight.isLight(state, e))
					made.Add(new AqaraLight(this, state, e, many));
				else if (AqaraCover.isCover(state, e))
					made.Add(new AqaraCover(this, state, e, many));
				else
					made.Add(new AqaraRelay(this, state, e, many));
			}
			if (AqaraSensor.isSensor(state))
				made.Add(new AqaraSensor(this, state, made.Count > 0));
			if (AqaraButtons.isButtons(state))
				made.Add(new AqaraButtons(this, state, made.Count > 0) { onPressed = (b, i) => onPressed?.Invoke(b, i) });
			return made;
		}

		private void openPush()
		{
			consumer = new SOLNOTECRocketMQ
			{
				nameServer = PushAddress,
				topic = appId,
				consumerGroup = appId,
				accessKey = keyId,
				secretKey = appKey,
				onConsole = console,
				onException = onException,
				onError = e => onError?.Invoke(e),
				onMessage = pushed
			};
			consumer.Open();
		}

		private void closePush()
		{
			consumer?.Dispose();
			consumer = null;
		}

		/// <summary>
		/// A pushed change: {"did","endpoint","function","code","value"}.
		/// </summary>
		private void pushed(string text)
		{
			JObject m = JObject.Parse(text);
			string did = AqaraState.text(m["did"]) ?? string.Empty;
			int endpoint = AqaraState.integer(m["endpoint"]);
			string code = AqaraState.text(m["code"]) ?? string.Empty;
			List<IAqaraDevice> list;
			lock (devicesLock)
				if (!devices.TryGetValue(did, out list) || list.Count == 0)
					return;
			list[0].State.set(endpoint, AqaraState.text(m["function"]) ?? string.Empty, code, m["value"]);
			foreach (IAqaraDevice d in list)
			{
				if (code == AqaraElementCode.buttonEvent)
				{
					(d as AqaraButtons)?.pressed(endpoint, AqaraState.text(m["value"]));
					continue;
				}
				d.update();
				if (d is AqaraSensor s && AqaraSensor.Kinds.Any(k => k[0] == code && k[1] == s.Kind))
					s.motion();
				onUpdate?.Invoke(d.Device);
			}
		}

		/// <summary>
		/// Sends a write command for the trait of this device.
		/// </summary>
		public void set(IAqaraDevice device, AqaraTrait trait, JToken value)
		{
			AqaraCommand command = new AqaraCommand { deviceId = device.DeviceId, endpoint = trait.Endpoint, function = trait.Function, code = trait.Code, value = value };
			console?.Invoke("SOLNOTECAqara.set " + command);
			JObject reply = call("device.write", new JObject
			{
				{ "did", command.deviceId },
				{ "endpoint", command.endpoint },
				{ "function", command.function },
				{ "code", command.code },
				{ "value", command.value }
			}, token);
			if (code(reply) == codeTokenRefused)
			{
				isRefused = true;
				onInvalidToken?.Invoke();
			}
			else if (reply != null && code(reply) != codeOk && code(reply) != codeWrongRegion)
				onError?.Invoke(AqaraState.text(reply["message"]) ?? command.ToString());
		}

		public void Dispose()
		{
			closePush();
			isLinked = false;
		}
	}
}
