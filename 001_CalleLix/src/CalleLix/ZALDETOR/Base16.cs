using System;
using System.Text;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Hex text, two upper-case digits per byte.
	/// </summary>
	public sealed class Base16
	{
		private Base16()
		{
		}

		public static string Encode(byte[] buf)
		{
			return Encode(buf, 0, buf.Length, false);
		}

		/// <summary>
		/// With spaced, a space goes between bytes.
		/// </summary>
		public static string Encode(byte[] buf, int offset, int size, bool spaced)
		{
			return Raw.Buf2HexString(buf, offset, size, true, spaced);
		}

		/// <summary>
		/// Either case is accepted. An odd length or a character that is not a hex digit throws
		/// FormatException.
		/// </summary>
		public static byte[] Decode(string s)
		{
			if (s.Length % 2 != 0) throw new FormatException("Base16 text must have an even length");
			byte[] b = new byte[s.Length / 2];
			for (int i = 0; i < b.Length; i++)
			{
				b[i] = (byte)((Digit(s[2 * i]) << 4) | Digit(s[2 * i + 1]));
			}
			return b;
		}

		private static int Digit(char c)
		{
			if (c >= '0' && c <= '9') return c - '0';
			if (c >= 'A' && c <= 'F') return c - 'A' + 10;
			if (c >= 'a' && c <= 'f') return c - 'a' + 10;
			throw new FormatException(string.Format("'{0}' is not a hex digit", c));
		}
	}
}
