/*
 * Shared helpers for the device adapters: establish fills a device's identity fields from its hub
 * state, available works out whether it can be reached, and nameOf builds display names. establish
 * is meant for construction and available for each refresh.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    /** AqaraDevice ************************************************************/
    /// <summary>
    /// Aqara: shared device helpers
    /// </summary>
    public static class AqaraDevice
	{
		/// <summary>
		/// establish
		/// </summary>
		public static void establish(SOLNOTECBaseDevice device, SOLNOTECAqara owner, AqaraState state, int endpoint, string suffix = null)
		{
			// For example Did "abc" with suffix "2" gives ID "abc:2"; without a suffix the ID is
			// the Did alone.
			device.ID = suffix == null ? state.Did : state.Did + ":" + suffix;
			// An empty state name falls back to the model.
			device.Name = state.Name == string.Empty ? state.Model : state.Name;
			device.Address = owner.Address;
			device.Manufacturer = "Aqara";
			device.Model = state.Model;
			device.FirmwareVersion = state.Firmware;
            device.hasPolling = false;
        }

		/// <summary>
		/// available
		/// </summary>
		public static void available(SOLNOTECBaseDevice device, SOLNOTECAqara owner, AqaraState state)
        {
			bool? online = state.getBool(AqaraElementCode.online, 0);
			// A device is available only when the hub and the device are both online and the
			// online element is not false; a missing element counts as true.
			device.isAvailable = owner.isOnline && state.isOnline && (online == null || online.Value);
		}

		/// <summary>
		/// nameOf
		/// </summary>
		public static string nameOf(AqaraState state, string suffix)
        {
			string n = state.Name == string.Empty ? state.Model : state.Name;
			// For example suffix "Left" gives "Name: Left"; a null or empty suffix gives the name
			// alone.
			return (!string.IsNullOrEmpty(suffix)) ? n + ": " + suffix : n;
		}
	}
}
