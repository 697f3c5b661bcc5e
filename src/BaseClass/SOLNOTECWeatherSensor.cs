/*
 * Holds one extra sensor reported by a weather station: its id, name, kind, whether it is present,
 * and its temperature, humidity, a general value and a wet flag. All fields are plain settable
 * properties. Humidity starts at -1 while the other numbers start at zero. ToString prints the
 * sensor in one line, marking absent sensors.
 */
namespace SOLNOTEC.BaseClass
{
	/** SOLNOTECWeatherSensor *********************************************************/
	/// <summary>
	/// weather: sensor bean
	/// </summary>
	public class SOLNOTECWeatherSensor
	{
		private string _id = string.Empty;
		private string _name = string.Empty;
		/// <summary>
		/// Zero cast to the enum type; it need not match a named member.
		/// </summary>
		private SOLNOTECWeatherSensorKind _kind = 0;
		private bool _isPresent = false;
		private double _temperature = 0.0;
		/// <summary>
		/// Starts at -1, unlike the zero defaults of the other numbers, so an unset humidity can be
		/// told from a 0% reading.
		/// </summary>
		private long _humidity = -1;
		private double _value = 0.0;
		private bool _isWet = false;

		/// <summary>
		/// SOLNOTECWeatherSensor
		/// </summary>
		public SOLNOTECWeatherSensor()
		{
		}

		/// <summary>
		/// ID
		/// </summary>
		public string id
		{
			get { return _id; }
			set { _id = value; }
		}

		/// <summary>
		/// name
		/// </summary>
		public string name
		{
			get { return _name; }
			set { _name = value; }
		}

		/// <summary>
		/// kind
		/// </summary>
		public SOLNOTECWeatherSensorKind kind
		{
			get { return _kind; }
			set { _kind = value; }
		}

		/// <summary>
		/// isPresent
		/// </summary>
		public bool isPresent
		{
			get { return _isPresent; }
			set { _isPresent = value; }
		}

		/// <summary>
		/// temperature
		/// </summary>
		public double temperature
		{
			get { return _temperature; }
			set { _temperature = value; }
		}

		/// <summary>
		/// humidity
		/// </summary>
		public long humidity
		{
			get { return _humidity; }
			set { _humidity = value; }
		}

		/// <summary>
		/// value
		/// </summary>
		public double value
		{
			get { return _value; }
			set { _value = value; }
		}

		/// <summary>
		/// isWet
		/// </summary>
		public bool isWet
		{
			get { return _isWet; }
			set { _isWet = value; }
		}

		/// <summary>
		/// ToString
		/// </summary>
		public override string ToString()
		{
			// Appends " missing" only when isPresent is false and prints kind by its enum name.
			// For example "( s1 "Pool" <kind> missing 24.5°/-1%|0|False )" for a sensor with no
			// humidity set.
			return string.Format("( {0} \"{1}\" {2}{3} {4}°/{5}%|{6}|{7} )", id, name, kind, isPresent ? string.Empty : " missing", temperature, humidity, value, isWet);
		}
	}
}
