/*
 * HMAC-SHA1 on the framework's HMACSHA1, used to sign push-server requests.
 */
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
	/** CPLLCSHA1 *********************************************************************/
	/// <summary>
	/// support: HMAC-SHA1
	/// </summary>
	public static class CPLLCSHA1
	{
		public static byte[] hmac(byte[] key, byte[] data)
		{
			using (HMACSHA1 h = new HMACSHA1(key))
				return h.ComputeHash(data);
		}
	}
}
