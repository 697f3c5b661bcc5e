/*
 * Carries a weather station's current readings on top of the inherited sensor fields: wind, rain,
 * UV, solar radiation, lightning, battery and elevation, plus a conditions text, a forecast list,
 * an alert list and a list of extra sensors. Most reading groups come with a has-flag that says
 * whether the values are meaningful. The values default to zero, so only the flag tells a zero
 * reading from an absent one. The three lists start empty and can be replaced whole through their
 * setters. ToString uses the flags to print "?" for absent groups.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
	/** SOLNOTECWeatherDevice *********************************************************/
	/// <summary>
	/// weather: device bean
	/// </summary>
	public class SOLNOTECWeatherDevice : SOLNOTECSensorDevice
	{
		/// <summary>
		/// Guards windSpeed, windGust, windLull and windDirection; when false, ToString prints "?"
		/// for the wind group.
		/// </summary>
		private bool _hasWind = false;
		private double _windSpeed = 0.0;
		private double _windGust = 0.0;
		private double _windLull = 0.0;
		private long _windDirection = 0;
		/// <summary>
		/// Guards isRaining, rainRate and rainToday; when false, ToString prints "?" for the rain
		/// group.
		/// </summary>
		private bool _hasRain = false;
		private bool _isRaining = false;
		private double _rainRate = 0.0;
		private double _rainToday = 0.0;
		/// <summary>
		/// Guards uv; nothing in this class reads it.
		/// </summary>
		private bool _hasUV = false;
		private double _uv = 0.0;
		private bool _hasSolarRadiation = false;
		private long _solarRadiation = 0;
		/// <summary>
		/// Guards lightningDistance, lightningCount and lightningTime; lightningTime stays
		/// DateTime.MinValue until it is set.
		/// </summary>
		private bool _hasLightning = false;
		private long _lightningDistance = 0;
		private long _lightningCount = 0;
		private DateTime _lightningTime = DateTime.MinValue;
		/// <summary>
		/// Guards batteryVolts.
		/// </summary>
		private bool _hasBattery = false;
		private double _batteryVolts = 0.0;
		/// <summary>
		/// Set separately from the forecast list; nothing here keeps it in step with
		/// forecast.Count.
		/// </summary>
		private bool _hasForecast = false;
		/// <summary>
		/// DateTime.MinValue until a reading sets it.
		/// </summary>
		private DateTime _updated = DateTime.MinValue;
		/// <summary>
		/// Set separately from the alerts and sensors lists; nothing here ties either flag to
		/// whether its list holds entries.
		/// </summary>
		private bool _hasAlerts = false;
		private bool _hasSensors = false;
		private bool _isStationPressure = false;
		/// <summary>
		/// Guards elevation.
		/// </summary>
		private bool _hasElevation = false;
		private double _elevation = 0.0;

		private string _conditions = string.Empty;
		/// <summary>
		/// The lists are created empty so that Count and enumeration work before any data arrives,
		/// as ToString relies on for forecast.Count.
		/// </summary>
		private List<SOLNOTECWeatherForecast> _forecast = new List<SOLNOTECWeatherForecast>();
		private List<SOLNOTECWeatherAlert> _alerts = new List<SOLNOTECWeatherAlert>();
		private List<SOLNOTECWeatherSensor> _sensors = new List<SOLNOTECWeatherSensor>();

		/// <summary>
		/// SOLNOTECWeatherDevice
		/// </summary>
		public SOLNOTECWeatherDevice()
		{
		}

		/// <summary>
		/// hasWind
		/// </summary>
		public bool hasWind
		{
			get { return _hasWind; }
			set { _hasWind = value; }
		}

		/// <summary>
		/// windSpeed
		/// </summary>
		public double windSpeed
		{
			get { return _windSpeed; }
			set { _windSpeed = value; }
		}

		/// <summary>
		/// windGust
		/// </summary>
		public double windGust
		{
			get { return _windGust; }
			set { _windGust = value; }
		}

		/// <summary>
		/// windLull
		/// </summary>
		public double windLull
		{
			get { return _windLull; }
			set { _windLull = value; }
		}

		/// <summary>
		/// windDirection
		/// </summary>
		public long windDirection
		{
			get { return _windDirection; }
			set { _windDirection = value; }
		}

		/// <summary>
		/// hasRain
		/// </summary>
		public bool hasRain
		{
			get { return _hasRain; }
			set { _hasRain = value; }
		}

		/// <summary>
		/// isRaining
		/// </summary>
		public bool isRaining
		{
			get { return _isRaining; }
			set { _isRaining = value; }
		}

		/// <summary>
		/// rainRate
		/// </summary>
		public double rainRate
		{
			get { return _rainRate; }
			set { _rainRate = value; }
		}

		/// <summary>
		/// rainToday
		/// </summary>
		public double rainToday
		{
			get { return _rainToday; }
			set { _rainToday = value; }
		}

		/// <summary>
		/// hasUV
		/// </summary>
		public bool hasUV
		{
			get { return _hasUV; }
			set { _hasUV = value; }
		}

		/// <summary>
		/// uv
		/// </summary>
		public double uv
		{
			get { return _uv; }
			set { _uv = value; }
		}

		/// <summary>
		/// hasSolarRadiation
		/// </summary>
		public bool hasSolarRadiation
		{
			get { return _hasSolarRadiation; }
			set { _hasSolarRadiation = value; }
		}

		/// <summary>
		/// solarRadiation
		/// </summary>
		public long solarRadiation
		{
			get { return _solarRadiation; }
			set { _solarRadiation = value; }
		}

		/// <summary>
		/// hasLightning
		/// </summary>
		public bool hasLightning
		{
			get { return _hasLightning; }
			set { _hasLightning = value; }
		}

		/// <summary>
		/// lightningDistance
		/// </summary>
		public long lightningDistance
		{
			get { return _lightningDistance; }
			set { _lightningDistance = value; }
		}

		/// <summary>
		/// lightningCount
		/// </summary>
		public long lightningCount
		{
			get { return _lightningCount; }
			set { _lightningCount = value; }
		}

		/// <summary>
		/// lightningTime
		/// </summary>
		public DateTime lightningTime
		{
			get { return _lightningTime; }
			set { _lightningTime = value; }
		}

		/// <summary>
		/// hasBattery
		/// </summary>
		public bool hasBattery
		{
			get { return _hasBattery; }
			set { _hasBattery = value; }
		}

		/// <summary>
		/// batteryVolts
		/// </summary>
		public double batteryVolts
		{
			get { return _batteryVolts; }
			set { _batteryVolts = value; }
		}

		/// <summary>
		/// hasForecast
		/// </summary>
		public bool hasForecast
		{
			get { return _hasForecast; }
			set { _hasForecast = value; }
		}

		/// <summary>
		/// conditions
		/// </summary>
		public string conditions
		{
			get { return _conditions; }
			set { _conditions = value; }
		}

		/// <summary>
		/// forecast
		/// </summary>
		public List<SOLNOTECWeatherForecast> forecast
		{
			get { return _forecast; }
			// Stores the caller's list by reference, so later changes to that list show through
			// this property.
			set { _forecast = value; }
		}

		/// <summary>
		/// updated
		/// </summary>
		public DateTime updated
		{
			get { return _updated; }
			set { _updated = value; }
		}

		/// <summary>
		/// hasAlerts
		/// </summary>
		public bool hasAlerts
		{
			get { return _hasAlerts; }
			set { _hasAlerts = value; }
		}

		/// <summary>
		/// alerts
		/// </summary>
		public List<SOLNOTECWeatherAlert> alerts
		{
			get { return _alerts; }
			set { _alerts = value; }
		}

		/// <summary>
		/// hasSensors
		/// </summary>
		public bool hasSensors
		{
			get { return _hasSensors; }
			set { _hasSensors = value; }
		}

		/// <summary>
		/// sensors
		/// </summary>
		public List<SOLNOTECWeatherSensor> sensors
		{
			get { return _sensors; }
			set { _sensors = value; }
		}

		/// <summary>
		/// isStationPressure
		/// </summary>
		public bool isStationPressure
		{
			get { return _isStationPressure; }
			set { _isStationPressure = value; }
		}

		/// <summary>
		/// hasElevation
		/// </summary>
		public bool hasElevation
		{
			get { return _hasElevation; }
			set { _hasElevation = value; }
		}

		/// <summary>
		/// elevation
		/// </summary>
		public double elevation
		{
			get { return _elevation; }
			set { _elevation = value; }
		}

		/// <summary>
		/// ToString
		/// </summary>
		public override string ToString()
		{
			// For example temperature 21.5, humidity 60, wind 3.2/5.1 from 270, raining with 1.2
			// today, 2 strikes at 3 and 5 forecasts give "device: id "name"
			// 21.5/60/3.2+5.1-270.0/True+1.2/2*3.0/5f". isRaining prints as True or False, and
			// windDirection and lightningDistance are whole numbers printed with one decimal.
			return "device: " + ID + " \"" + Name + "\" " + (hasTemperature ? string.Format("{0}", temperature) : "?") + "/" + (hasHumidity ? string.Format("{0}", humidity) : "?") + "/" + (hasWind ? string.Format("{0:F1}+{1:F1}-{2:F1}", windSpeed, windGust, windDirection) : "?") + "/" + (hasRain ? string.Format("{0:F1}+{1:F1}", isRaining, rainToday) : "?") + "/" + string.Format("{0}/{1}f", (hasLightning ? string.Format("{0:F0}*{1:F1}", lightningCount, lightningDistance) : "?"), forecast.Count);
		}
	}
}
