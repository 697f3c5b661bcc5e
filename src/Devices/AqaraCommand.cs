/*
 * Holds one command addressed to a hub device: device id, endpoint, function, code and a JSON
 * value. All are settable and stay null or zero until assigned, and ToString prints them for
 * logging.
 */
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /** AqaraCommand ************************************************************/
    /// <summary>
    /// Aqara: command
    /// </summary>
    public class AqaraCommand
	{
		private string _DeviceId;
		private int _Endpoint;
		private string _Function;
		private string _Code;
		/// <summary>
		/// Held as a JToken, so the value can be a number, string, object or array.
		/// </summary>
		private JToken _Value;

		/// <summary>
		/// AqaraCommand
		/// </summary>
		public AqaraCommand()
        {
        }

		/// <summary>
		/// deviceId
		/// </summary>
		public string deviceId
        {
			get { return _DeviceId; }
			set { _DeviceId = value; }
        }

		/// <summary>
		/// endpoint
		/// </summary>
		public int endpoint
        {
			get { return _Endpoint; }
			set { _Endpoint = value; }
        }

		/// <summary>
		/// function
		/// </summary>
		public string function
        {
			get { return _Function; }
			set { _Function = value; }
        }

		/// <summary>
		/// code
		/// </summary>
		public string code
        {
			get { return _Code; }
			set { _Code = value; }
        }

		/// <summary>
		/// value
		/// </summary>
		public JToken value
        {
			get { return _Value; }
			set { _Value = value; }
        }

		/// <summary>
		/// ToString
		/// </summary>
		public override string ToString()
        {
			// A null value prints as empty; any other value is serialised on one line. For example
			// "command d1.2 f:c->{"a":1}".
			return string.Format("command {0}.{1} {2}:{3}->{4}", deviceId, endpoint, function, code, value == null ? null : value.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
