/*
 * Tells a development build from a release build.
 */
namespace SOLNOTEC.License
{
	/** SOLNOTECLicenseFiles **********************************************************/
	/// <summary>
	/// license: build kind
	/// </summary>
	public static class SOLNOTECLicenseFiles
	{
		/// <summary>
		/// True in a Debug build, false in Release.
		/// </summary>
		public static bool isDevelopment()
		{
#if DEBUG
			return true;
#else
			return false;
#endif
		}
	}
}
