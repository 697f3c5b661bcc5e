/*
 * A read-only device with numeric readings: temperature, humidity, light level, pressure, battery
 * and a power meter, each with a has-flag that says whether the reading is meaningful.
 */
using System;

namespace SOLNOTEC.BaseClass
{
	/** SOLNOTECSensorDevice **********************************************************/
	/// <summary>
	/// base: sensor
	/// </summary>
	public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
	{
		public bool hasTemperature { get; set; }
		public double temperature { get; set; }
		public bool isCelsius { get; set; } = true;
		public bool hasHumidity { get; set; }
		public long humidity { get; set; }
		public bool hasLightLevel { get; set; }
		public long lightLevel { get; set; }
		public bool hasPressure { get; set; }
		public double pressure { get; set; }
		public string pressureUnits { get; set; } = string.Empty;
		public bool hasBatteryLevel { get; set; }
		public long batteryLevel { get; set; }
		public DateTime lastSeen { get; set; } = DateTime.MinValue;
		public readonly SOLNOTECPowerMeter powerMeter = new SOLNOTECPowerMeter();
	}

	/** SOLNOTECPowerMeter ************************************************************/
	/// <summary>
	/// base: power meter readings of a sensor
	/// </summary>
	public class SOLNOTECPowerMeter
	{
		public bool hasPower, hasEnergy, hasVoltage, hasAmperage;
		public double power, energy, voltage, amperage;
	}
}
