/*
 * What the cloud client needs of every device object it makes: where the device sits on the hub,
 * its owner and state, the presented device, and update, which syncs it with the state.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	/** IAqaraDevice ******************************************************************/
	/// <summary>
	/// Aqara: a device object on one endpoint of a hub device
	/// </summary>
	public interface IAqaraDevice
	{
		string DeviceId { get; }
		int Endpoint { get; }
		SOLNOTECAqara Owner { get; }
		AqaraState State { get; }
		SOLNOTECBaseDevice Device { get; }
		void update();
	}

	/** AqaraElementCode **************************************************************/
	/// <summary>
	/// Aqara: trait codes, and the words looked for inside enum names
	/// </summary>
	public static class AqaraElementCode
	{
		public const string online = "online";
		public const string buttonEvent = "button_event";
		public const string currentPosition = "current_position";
		public const string curtainLevelController = "curtain_level";
		public const string windowOpenSetting = "curtain_operation";
		public const string windowOpenMode = "curtain_status";
		public const string setOpen = "open";
		public const string setClose = "close";
		public const string setStop = "stop";
		public const string windowOpenStop = "pause";
	}
}
