/*
 * Holds one weather alert as plain settable properties: an identifier, an event name, a headline,
 * a severity and a start and end time. Text fields start as empty strings and times as
 * DateTime.MinValue, so an alert that was never filled in reads as blank rather than null.
 * ToString joins the name, severity and the two times for logging.
 */
using System;

namespace SOLNOTEC.BaseClass
{
	/** SOLNOTECWeatherAlert **********************************************************/
	/// <summary>
	/// weather: alert bean
	/// </summary>
	public class SOLNOTECWeatherAlert
	{
		private string _id = string.Empty;
		private string _eventName = string.Empty;
		private string _headline = string.Empty;
		private string _severity = string.Empty;
		/// <summary>
		/// DateTime.MinValue stands for a time that was never set, and ToString prints it as it is.
		/// </summary>
		private DateTime _start = DateTime.MinValue;
		private DateTime _end = DateTime.MinValue;

		/// <summary>
		/// SOLNOTECWeatherAlert
		/// </summary>
		public SOLNOTECWeatherAlert()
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
		/// eventName
		/// </summary>
		public string eventName
		{
			get { return _eventName; }
			set { _eventName = value; }
		}

		/// <summary>
		/// headline
		/// </summary>
		public string headline
		{
			get { return _headline; }
			set { _headline = value; }
		}

		/// <summary>
		/// severity
		/// </summary>
		public string severity
		{
			get { return _severity; }
			set { _severity = value; }
		}

		/// <summary>
		/// start
		/// </summary>
		public DateTime start
		{
			get { return _start; }
			set { _start = value; }
		}

		/// <summary>
		/// end
		/// </summary>
		public DateTime end
		{
			get { return _end; }
			set { _end = value; }
		}

		/// <summary>
		/// ToString
		/// </summary>
		public override string ToString()
		{
			// Leaves out id and headline; for example event "Flood Watch" with severity "Moderate"
			// prints as "Flood Watch (Moderate) <start> - <end>".
			return string.Format("{0} ({1}) {2} - {3}", eventName, severity, start, end);
		}
	}
}
