/*
 * Presents one curtain or shade endpoint of a hub device as a cover. The constructor resolves the
 * position trait and the open, close and stop values of the command trait once, picks curtain or
 * roller shade from the model name and derives which features exist. update maps availability,
 * position and motion from the shared AqaraState onto the cover. Commands go out through
 * Owner.set, using the command trait's values when present and otherwise writing a position.
 * Positions convert between the hub's 0–100 scale and the cover's 0.0–1.0 scale, flipped when
 * Owner.invertPosition is set.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	/** AqaraCover ***************************************************************/
	/// <summary>
	/// Aqara: cover
	/// </summary>
	public class AqaraCover : SOLNOTECCoverDevice, IAqaraDevice
	{
		/// <summary>
		/// Resolved once in the constructor and may be null; the command methods check hasPosition
		/// and the stored values rather than testing these directly.
		/// </summary>
		private AqaraTrait _Position;
		private AqaraTrait _TargetPosition;
		/// <summary>
		/// Null when the command trait has no such value; setOpen and setClose then fall back to
		/// writing a position.
		/// </summary>
		private string _OpenValue;
		private string _CloseValue;
		/// <summary>
		/// Found by either setStop or windowOpenStop; null leaves hasStop false.
		/// </summary>
		private string _StopValue;

		/// <summary>
		/// AqaraCover
		/// </summary>
		public AqaraCover(SOLNOTECAqara owner, AqaraState state, int endpoint, bool many)
		{
			this.Owner = owner;
			this.State = state;
			this.Endpoint = endpoint;
			// With many, the endpoint becomes an ID suffix, for example "did:2", so endpoints of
			// one device get distinct IDs; the name then gets the endpoint's name.
			AqaraDevice.establish(this, owner, state, endpoint, many ? endpoint.ToString() : null);
			if (many)
				Name = AqaraDevice.nameOf(state, AqaraRelay.endpointName(state, endpoint));

			_Position = state.trait(AqaraElementCode.currentPosition, endpoint);
			// The endpoint's own windowOpenSetting trait; without one, the first of the whole device.
			_TargetPosition = state.trait(AqaraElementCode.windowOpenSetting, endpoint) ?? state.Traits.FirstOrDefault(t => { return t.Code == AqaraElementCode.windowOpenSetting; });
			_OpenValue = _TargetPosition == null ? null : _TargetPosition.valueOf(AqaraElementCode.setOpen);
			_CloseValue = _TargetPosition == null ? null : _TargetPosition.valueOf(AqaraElementCode.setClose);
			_StopValue = _TargetPosition == null ? null : _TargetPosition.valueOf(AqaraElementCode.setStop, AqaraElementCode.windowOpenStop);
			
			// curtain or shade, by model
			Category = state.Model.IndexOf("curtain", StringComparison.OrdinalIgnoreCase) >= 0 ? SOLNOTECCoverCat.curtain : SOLNOTECCoverCat.rollershade;
			// Position is exposed only when the trait exists and is writable; otherwise
			// setPosition falls back to open or close.
			hasPosition = _Position != null && _Position.isWritable;
			hasStop = _StopValue != null;
			hasTilt = false;
			hasTransition = false;

			// update runs before isInitialized is set, so the first readings are in place when the
			// flag turns true.
			update();
			isInitialized = true;
		}

		/** IAqaraDevice *****************************************************/
		#region IAqaraDevice
		/// <summary>
		/// DeviceId
		/// </summary>
		public string DeviceId { get { return State.Did; } }

		/// <summary>
		/// Endpoint
		/// </summary>
		public int Endpoint { get; private set; }

		/// <summary>
		/// Owner
		/// </summary>
		public SOLNOTECAqara Owner { get; private set; }

		/// <summary>
		/// State
		/// </summary>
		public AqaraState State { get; private set; }

		/// <summary>
		/// Device
		/// </summary>
		public SOLNOTECBaseDevice Device { get { return this; } }
		#endregion

		/// <summary>
		/// ToString
		/// </summary>
		public override string ToString()
		{
			return string.Format("cover: \"{0}\" \"{1}\" ({2}/{3}) {4}/{5:F1} {6}", ID, Name, Category, state, position, isAvailable);
		}

		/// <summary>
		/// isPosition
		/// </summary>
		public static bool isPosition(AqaraTrait t)
        {
			// Endpoint 0 is excluded, so a position trait on endpoint 0 never makes a cover.
			return t.Endpoint != 0 && (t.Code == AqaraElementCode.curtainLevelController || t.Code == AqaraElementCode.currentPosition);
        }

		/// <summary>
		/// isCover
		/// </summary>
		public static bool isCover(AqaraState s, int e)
		{
			return (s.Traits.Any(t => { return t.Endpoint == e && AqaraCover.isPosition(t); }));
		}

		/// <summary>
		/// aq2float
		/// </summary>
        private double aq2float(double b)
        {
			// Clamps to 0..100 and scales: 45 gives 0.45, or 0.55 with invertPosition; 130 clamps
			// to 1.0.
			double b1 = Math.Min(1, Math.Max(0.0, b / 100.0));
			return (!Owner.invertPosition) ? b1 : 1.0 - b1;
        }

		/// <summary>
		/// setValue
		/// </summary>
		private void setValue(string b)
        {
			// When AqaraState.number yields a number it is sent as a number; otherwise the raw
			// string is sent.
			double? d = AqaraState.number(b);
			Owner.set(this, _TargetPosition, d == null ? new JValue(b) : new JValue(d.Value));
		}

		/// <summary>
		/// float2aq
		/// </summary>
		private double float2aq(double b)
        {
			// The inverse of aq2float: 0.456 gives 46, or 54 with invertPosition; values outside
			// 0..1 are clamped first.
			double b1 = Math.Min(1, Math.Max(0.0, b));
			return Math.Round((Owner.invertPosition ? 1.0 - b1 : b1) * 100.0);
		}

		/// <summary>
		/// update
		/// </summary>
		public void update()
		{
			if (onConsole != null)
				onConsole("cover: update " + ID);

			try
			{
				AqaraDevice.available(this, Owner, State);

				// update position
				double? dpos = State.getDouble(AqaraElementCode.curtainLevelController, Endpoint);
				// curtainLevelController wins over currentPosition; when neither is present,
				// position keeps its last value.
				double? dpos1 = dpos ?? State.getDouble(AqaraElementCode.currentPosition, Endpoint);
				if (dpos1 != null)
					position = aq2float(dpos1.Value);

				// update state
				AqaraTrait modeTrait = State.trait(AqaraElementCode.windowOpenMode, Endpoint);
				// Maps the raw windowOpenMode value to its key through the trait; a missing trait
				// or unknown value gives an empty string, which matches neither open nor close.
				string mode = modeTrait == null ? string.Empty : modeTrait.keyOf(State.getString(AqaraElementCode.windowOpenMode, Endpoint)) ?? string.Empty;
				// Motion from windowOpenMode wins. Only without it does position decide: 0.005
				// gives closed, 0.995 gives open and 0.5 gives stopped. With no position reading,
				// the state stays as it was.
				if (mode.IndexOf(AqaraElementCode.setOpen, StringComparison.OrdinalIgnoreCase) >= 0)
					state = SOLNOTECMoveState.opening;
				else if (mode.IndexOf(AqaraElementCode.setClose, StringComparison.OrdinalIgnoreCase) >= 0)
					state = SOLNOTECMoveState.closing;
				else if (dpos1 != null)
					state = position <= 0.01 ? SOLNOTECMoveState.closed : position >= 0.99 ? SOLNOTECMoveState.open : SOLNOTECMoveState.stopped;

				// update power
				isOn = (state == SOLNOTECMoveState.closed);
			}
			catch (Exception ex)
			{
				// The exception is reported but not rethrown, so fields set before the failure
				// keep their new values.
				if (onException != null)
					onException("cover: update " + ID, ex);
			}
		}

		/// <summary>
		/// setOpen
		/// </summary>
		public override void setOpen()
		{
			if (onConsole != null)
				onConsole("cover.setOpen " + ID);
			// Prefers the device's own open value; without it, writes full open through the
			// position trait; with neither, nothing is sent.
			if (_OpenValue != null)
				setValue(_OpenValue);
			else
				if (hasPosition)
				Owner.set(this, _Position, new JValue(float2aq(1.0)));
		}

		/// <summary>
		/// setClose
		/// </summary>
		public override void setClose()
		{
			if (onConsole != null)
				onConsole("cover.setClose " + ID);
			// Mirrors setOpen: uses the close value, else writes position 0.0, else sends nothing.
			if (_CloseValue != null)
				setValue(_CloseValue);
			else
				if (hasPosition)
				Owner.set(this, _Position, new JValue(float2aq(0.0)));
		}

		/// <summary>
		/// setStop
		/// </summary>
		public override void setStop()
		{
			if (onConsole != null)
				onConsole(string.Format("cover.setStop {0} {1}", ID, hasStop));
			// hasStop is true only when _StopValue was found, so a null stop value is never sent.
			if (hasStop)
				setValue(_StopValue);
		}

		/// <summary>
		/// setPosition
		/// </summary>
		public override void setPosition(double value)
		{
			if (onConsole != null)
				onConsole(string.Format("cover.setPosition {0} {1} {2}", ID, value, hasPosition));
			if (!hasPosition)
			{
				// Without a writable position the request goes to the nearest end: 0.5 and above
				// opens, below 0.5 closes.
				if (value >= 0.5)
					setOpen();
				else
					setClose();
			}
			else
				Owner.set(this, _Position, new JValue(float2aq(value)));
		}
	}
}
