using System;
using System.Text;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// RFC 4648 Base32 (A-Z, 2-7) without padding, as in Gnutella URNs: a 20-byte sha1 gives 32
	/// characters.
	/// </summary>
	public sealed class Base32
	{
		private Base32()
		{
		}

		private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

		public static string Encode(byte[] buf)
		{
			StringBuilder sb = new StringBuilder((buf.Length * 8 + 4) / 5);
			int bits = 0, acc = 0;
			foreach (byte b in buf)
			{
				acc = (acc << 8) | b;
				bits += 8;
				while (bits >= 5)
				{
					bits -= 5;
					sb.Append(Alphabet[(acc >> bits) & 31]);
				}
			}
			// The last character carries the remaining bits, padded with zero bits on the right.
			if (bits > 0)
			{
				sb.Append(Alphabet[(acc << (5 - bits)) & 31]);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Either case is accepted and trailing '=' padding is ignored. Leftover bits that do not
		/// make a whole byte are dropped. Any other character throws FormatException.
		/// </summary>
		public static byte[] Decode(string s)
		{
			s = s.TrimEnd('=');
			byte[] b = new byte[s.Length * 5 / 8];
			int bits = 0, acc = 0, n = 0;
			foreach (char c in s)
			{
				int v = Alphabet.IndexOf(char.ToUpperInvariant(c));
				if (v < 0) throw new FormatException(string.Format("'{0}' is not a Base32 character", c));
				acc = (acc << 5) | v;
				bits += 5;
				if (bits >= 8)
				{
					bits -= 8;
					b[n++] = (byte)(acc >> bits);
				}
			}
			return b;
		}
	}
}
