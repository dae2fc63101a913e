/*
 * Thin static wrappers over Convert that turn bytes into Base64 text and back.
 */
using System;

namespace CalleLix.ZALDETOR
{
	public sealed class Base64
	{
		private Base64()
		{
		}

		public static string Encode(byte[] buf)
		{
			return Convert.ToBase64String(buf);
		}

		public static byte[] Decode(string s)
		{
			return Convert.FromBase64String(s);
		}
	}
}
