/*
 * Holds one forecast entry: a date, a conditions text, an icon name, the high and low values and a
 * precipitation chance. Strings start empty, numbers start at zero and the date starts at
 * DateTime.MinValue. ToString formats these fields for logging.
 */
using System;

namespace SOLNOTEC.BaseClass
{
	/** SOLNOTECWeatherForecast *******************************************************/
	/// <summary>
	/// weather: forecast bean
	/// </summary>
	public class SOLNOTECWeatherForecast
	{
		private DateTime _date = DateTime.MinValue;
		private string _conditions = string.Empty;
		private string _icon = string.Empty;
		private double _high = 0.0;
		private double _low = 0.0;
		/// <summary>
		/// A whole number; ToString prints it with a percent sign.
		/// </summary>
		private long _precipChance = 0;

		/// <summary>
		/// SOLNOTECWeatherForecast
		/// </summary>
		public SOLNOTECWeatherForecast()
		{
		}

		/// <summary>
		/// date
		/// </summary>
		public DateTime date
		{
			get { return _date; }
			set { _date = value; }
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
		/// icon
		/// </summary>
		public string icon
		{
			get { return _icon; }
			set { _icon = value; }
		}

		/// <summary>
		/// high
		/// </summary>
		public double high
		{
			get { return _high; }
			set { _high = value; }
		}

		/// <summary>
		/// low
		/// </summary>
		public double low
		{
			get { return _low; }
			set { _low = value; }
		}

		/// <summary>
		/// precipChance
		/// </summary>
		public long precipChance
		{
			get { return _precipChance; }
			set { _precipChance = value; }
		}

		/// <summary>
		/// ToString
		/// </summary>
		public override string ToString()
		{
			// HH:mm:ss prints only the time of day, not the calendar date. For example 14:00 with
			// "rain", high 18.46, low 9 and chance 40 gives "14:00:00 rain* 18.5/9.0 40%".
			return string.Format("{0:HH:mm:ss} {1}* {2:F1}/{3:F1} {4}%", date, conditions, high, low, precipChance);
		}
	}
}
