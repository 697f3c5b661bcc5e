/*
 * Presents a hub device that reports button events as a list of buttons for the control system.
 * Each entry in _Values pairs an endpoint and an event value with a display name. Names exposes
 * the names in list order, and pressed maps an incoming event back to that same index before
 * raising onPressed. update refreshes availability through the shared AqaraDevice helper. setPress
 * only logs.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	/** AqaraButtons **************************************************************/
	/// <summary>
	/// Aqara: buttons
	/// </summary>
	public class AqaraButtons : SOLNOTECListButtonsDevice, IAqaraDevice
	{
		/// <summary>
		/// cId
		/// </summary>
		public const string cId = ":buttons";
		public const string cName = "Buttons";

		/// <summary>
		/// Each tuple is (endpoint, event value, display name). The list index is the button number
		/// used by both Names and onPressed, so reordering the list renumbers the buttons.
		/// </summary>
		private readonly List<Tuple<int, string, string>> _Values;
		/// <summary>
		/// Raised with the device and the zero-based index of the matched button. While it is null,
		/// presses are still matched but raise nothing.
		/// </summary>
		public Action<AqaraButtons, int> onPressed;

		/// <summary>
		/// AqaraButtons
		/// </summary>
		public AqaraButtons(SOLNOTECAqara owner, AqaraState state, bool beside)
		{
			this.Owner = owner;
			this.State = state;
			// Beside another device object the ID gets the suffix "buttons" and the name cName.
			AqaraDevice.establish(this, owner, state, 0, beside ? cId.Substring(1) : null);
			if (beside)
				Name = AqaraDevice.nameOf(state, cName);
			List<AqaraTrait> events = state.Traits.Where(t => { return t.Code == AqaraElementCode.buttonEvent; }).ToList();
			this.Endpoint = events.Count == 0 ? 0 : events[0].Endpoint;
			// One entry per endpoint and event value, named by the endpoint and the event, e.g.
			// (1, "1", "e1 single").
			_Values = events.SelectMany(t => t.Enums.Select(v => Tuple.Create(t.Endpoint, v.Key, AqaraRelay.endpointName(state, t.Endpoint) + " " + v.Value))).ToList();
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
			return string.Format("button {0} \"{1}\" ({2}) {3}", base.ID, base.Name, _Values.Count, base.isAvailable);
		}

		/// <summary>
		/// isButtons
		/// </summary>
		public static bool isButtons(AqaraState s)
		{
			// A state counts as buttons when it has a buttonEvent element, queried with -1 as the
			// endpoint.
			return (s.has(AqaraElementCode.buttonEvent, -1));
		}

		/// <summary>
		/// Names
		/// </summary>
		public List<string> Names()
		{
			if (onConsole != null)
				onConsole(string.Format("AqaraButtons::Names({0}) ({1})", ID, _Values.Count));
			// The names come back in the same order as the indexes that onPressed reports.
			return _Values.Select(v => { return v.Item3; }).ToList();
		}

		/// <summary>
		/// update
		/// </summary>
		public void update()
		{
			if (onConsole != null)
				onConsole("AqaraButtons::update " + ID);
			AqaraDevice.available(this, Owner, State);
		}

		/// <summary>
		/// pressed
		/// </summary>
		public void pressed(int endpoint, string value)
		{
			if (onConsole != null)
				onConsole(string.Format("AqaraButtons::pressed({0}).{1} {2}", ID, endpoint, value));
			// Prefers an exact endpoint-and-value match. For example, with entries (1,"single")
			// and (2,"single"), event (2,"single") gives index 1. The next step falls back to the
			// first entry with that value on any endpoint, so (3,"single") gives 0. With no value
			// match, num stays -1 and nothing is raised.
			int num = _Values.FindIndex(v => { return v.Item1 == endpoint && v.Item2 == value; });
			if (num < 0)
				num = _Values.FindIndex(v => { return v.Item2 == value; });
			if (num >= 0 && onPressed != null)
				onPressed(this, num);
		}

		/// <summary>
		/// setPress
		/// </summary>
		public override void setPress(int index, string[] values)
		{
			// Only logs; no command goes to the hub from here.
			if (onConsole != null)
				onConsole(string.Format("AqaraButtons::setPress({0}) {1}", ID, index));
		}

	}
}
