/*
 * The base of every device the driver presents: identity, the availability and capability flags,
 * the console and exception callbacks, and the trait codes and endpoint types that the Aqara
 * device classes read unqualified through their base chain.
 */
using System;

namespace SOLNOTEC.BaseClass
{
	/** SOLNOTECBaseDevice ************************************************************/
	/// <summary>
	/// base: device
	/// </summary>
	public class SOLNOTECBaseDevice
	{
		public const string TRAIT_ON = "on_off";
		public const string TRAIT_ENDPOINT_NAME = "endpoint_name";
		public const string TRAIT_LIGHT_ON = "light_on";
		public const string TRAIT_BRIGHTNESS = "brightness";
		public const string TRAIT_COLOR_TEMP = "color_temperature";
		public const string TRAIT_HUE = "hue";
		public const string TRAIT_SATURATION = "saturation";
		public const string TRAIT_MOTION_STATE = "motion_state";
		public const string TRAIT_OCCUPANCY_STATUS = "occupancy_status";
		public const string TRAIT_ALARMING_ALARM = "alarming_alarm";
		public const string TRAIT_PRESENCE = "presence";
		public const string TRAIT_IDLE_STATE = "idle_state";
		public const string TRAIT_HUMIDITY = "humidity";
		public const string TRAIT_ILLUMINANCE = "illuminance";
		public const string TRAIT_PRESSURE = "pressure";
		/// <summary>
		/// These are the power meter codes; the amperage code is the word "current".
		/// </summary>
		public const string TRAIT_ELECTRICAL_MEASUREMENT_POWER = "power";
		public const string TRAIT_EM_ENERGY = "energy";
		public const string TRAIT_EM_VOLTAGE = "voltage";
		public const string TRAIT_EM_AMPERAGE = "current";
		public const string TRAIT_POWER_BATTERY = "battery";
		public const string TYPE_OUTLET = "outlet";

		/// <summary>
		/// Identity strings start empty rather than null, so they can be compared and joined
		/// without null checks.
		/// </summary>
		public string ID { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public string Address { get; set; } = string.Empty;
		public string Manufacturer { get; set; } = string.Empty;
		public string Model { get; set; } = string.Empty;
		public string FirmwareVersion { get; set; } = string.Empty;
		public string URL { get; set; } = string.Empty;
		public bool hasPolling { get; set; }
		public bool isAvailable { get; set; }
		public bool isInitialized { get; set; }
		public bool isReadOnly { get; set; }
		public bool hasTransition { get; set; }
		public bool isOn { get; set; }
		/// <summary>
		/// These are plain fields, null until assigned. SOLNOTECAqara.link sets both on each device
		/// it makes, and its setConsole later replaces onConsole on every device of the last link.
		/// </summary>
		public Action<string> onConsole;
		public Action<string, Exception> onException;
	}

	/** SOLNOTECRange *****************************************************************/
	/// <summary>
	/// base: a whole-number range
	/// </summary>
	public class SOLNOTECRange
	{
		/// <summary>
		/// Nothing keeps min at or below max; a light's cct range starts as 2700 to 6500.
		/// </summary>
		public long min;
		public long max;
	}

	/// <summary>
	/// Covers and relays share this enum: a cover starts stopped and a relay starts open.
	/// </summary>
	public enum SOLNOTECMoveState { stopped, opening, closing, open, closed }
	public enum SOLNOTECCoverCat { curtain, rollershade }
	/// <summary>
	/// The trailing underscore is needed because switch is a C# keyword.
	/// </summary>
	public enum SOLNOTECSwitchCat { switch_, outlet }
	public enum SOLNOTECLightMode { cct, hsv }
	public enum SOLNOTECWeatherSensorKind { temperature, humidity, soil, leak, lightning }
}
