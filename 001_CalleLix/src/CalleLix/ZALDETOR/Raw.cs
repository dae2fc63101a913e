using System;
using System.Collections;
using System.Text;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Byte buffer helpers. Numbers are read and written little-endian, the byte order of most
	/// Gnutella fields (payload length, ports, counts). An IPv4 address kept as the int of
	/// Stuff.IPAddress2Int comes out in network order when written with WriteInt32ToBuf.
	/// Text without an explicit encoding is UTF-8.
	/// </summary>
	public sealed class Raw
	{
		private Raw()
		{
		}

		private static readonly Encoding TextEncoding = new UTF8Encoding(false);

		#region Numbers
		public static int SwapEndianInt32(int i)
		{
			uint u = (uint)i;
			return (int)((u >> 24) | ((u >> 8) & 0xFF00) | ((u << 8) & 0xFF0000) | (u << 24));
		}

		public static byte[] Num2Buf(int i)
		{
			byte[] b = new byte[4];
			WriteInt32ToBuf(b, 0, i);
			return b;
		}

		public static byte[] Num2Buf(long l)
		{
			byte[] b = new byte[8];
			for (int i = 0; i < 8; i++)
			{
				b[i] = (byte)(l >> (8 * i));
			}
			return b;
		}

		public static short ReadInt16FromBuf(byte[] buf, int offset)
		{
			return (short)(buf[offset] | (buf[offset + 1] << 8));
		}

		public static ushort ReadUInt16FromBuf(byte[] buf, int offset)
		{
			return (ushort)(buf[offset] | (buf[offset + 1] << 8));
		}

		public static int ReadInt32FromBuf(byte[] buf, int offset)
		{
			return buf[offset] | (buf[offset + 1] << 8) | (buf[offset + 2] << 16) | (buf[offset + 3] << 24);
		}

		public static long ReadInt64FromBuf(byte[] buf, int offset)
		{
			return (uint)ReadInt32FromBuf(buf, offset) | ((long)ReadInt32FromBuf(buf, offset + 4) << 32);
		}

		public static void WriteInt16ToBuf(byte[] buf, int offset, short value)
		{
			buf[offset] = (byte)value;
			buf[offset + 1] = (byte)(value >> 8);
		}

		public static void WriteUInt16ToBuf(byte[] buf, int offset, ushort value)
		{
			WriteInt16ToBuf(buf, offset, (short)value);
		}

		public static void WriteInt32ToBuf(byte[] buf, int offset, int value)
		{
			buf[offset] = (byte)value;
			buf[offset + 1] = (byte)(value >> 8);
			buf[offset + 2] = (byte)(value >> 16);
			buf[offset + 3] = (byte)(value >> 24);
		}

		public static ushort GetLoWord(uint u)
		{
			return (ushort)(u & 0xFFFF);
		}

		public static ushort GetHiWord(uint u)
		{
			return (ushort)(u >> 16);
		}

		/// <summary>
		/// The high nibble as a signed 4-bit value (-8..7), as QRP patch entries of 4 bits use.
		/// </summary>
		public static int GetHiSNibble(byte b)
		{
			return ((sbyte)b) >> 4;
		}

		/// <summary>
		/// The low nibble as a signed 4-bit value (-8..7).
		/// </summary>
		public static int GetLoSNibble(byte b)
		{
			return ((sbyte)(b << 4)) >> 4;
		}

		/// <summary>
		/// hi goes to the high nibble, lo to the low nibble.
		/// </summary>
		public static byte MakeByte(byte hi, byte lo)
		{
			return (byte)((hi << 4) | (lo & 0x0F));
		}

		/// <summary>
		/// XOR of the little-endian 32-bit words in the section; a short last word is padded with
		/// zeros. This is the first step of the QRP keyword hash.
		/// </summary>
		public static uint XORBytes(byte[] buf, int offset, int size)
		{
			uint x = 0;
			for (int i = 0; i < size; i++)
			{
				x ^= (uint)buf[offset + i] << (8 * (i & 3));
			}
			return x;
		}

		public static uint XORBytes(byte[] buf)
		{
			return XORBytes(buf, 0, buf.Length);
		}
		#endregion

		#region Buffers
		public static byte[] Xerox(byte[] buf)
		{
			return Xerox(buf, 0, buf.Length);
		}

		public static byte[] Xerox(byte[] buf, int offset, int size)
		{
			byte[] b = new byte[size];
			Array.Copy(buf, offset, b, 0, size);
			return b;
		}

		public static byte[] BufListJoin(ICollection bufs)
		{
			int len = 0;
			foreach (byte[] b in bufs)
			{
				len += b.Length;
			}
			byte[] ret = new byte[len];
			len = 0;
			foreach (byte[] b in bufs)
			{
				b.CopyTo(ret, len);
				len += b.Length;
			}
			return ret;
		}

		/// <summary>
		/// Returns a new buffer in which the size bytes at offset are replaced by replacement.
		/// </summary>
		public static byte[] BufReplaceSection(byte[] buf, int offset, int size, byte[] replacement)
		{
			byte[] ret = new byte[buf.Length - size + replacement.Length];
			Array.Copy(buf, 0, ret, 0, offset);
			replacement.CopyTo(ret, offset);
			Array.Copy(buf, offset + size, ret, offset + replacement.Length, buf.Length - offset - size);
			return ret;
		}
		#endregion

		#region Text
		public static byte[] String2Buf(string s)
		{
			return TextEncoding.GetBytes(s);
		}

		public static string Buf2String(byte[] buf)
		{
			return Buf2String(buf, 0, buf.Length);
		}

		/// <summary>
		/// A size running past the end of the buffer is cut to the bytes there are.
		/// </summary>
		public static string Buf2String(byte[] buf, int offset, int size)
		{
			return Buf2String(buf, offset, size, (Encoding)null);
		}

		public static string Buf2String(byte[] buf, int offset, int size, Encoding e)
		{
			return (e ?? TextEncoding).GetString(buf, offset, Math.Min(size, buf.Length - offset));
		}

		/// <summary>
		/// A null decoder decodes as UTF-8.
		/// </summary>
		public static string Buf2String(byte[] buf, Decoder d)
		{
			return Buf2String(buf, 0, buf.Length, d);
		}

		public static string Buf2String(byte[] buf, int offset, int size, Decoder d)
		{
			if (d == null)
			{
				return Buf2String(buf, offset, size);
			}
			size = Math.Min(size, buf.Length - offset);
			char[] chars = new char[d.GetCharCount(buf, offset, size, true)];
			int n = d.GetChars(buf, offset, size, chars, 0, true);
			return new string(chars, 0, n);
		}

		/// <summary>
		/// The ASCII text from offset up to the first zero byte or the end of the buffer.
		/// </summary>
		public static string Buf2AsciiSZ(byte[] buf, int offset)
		{
			int end = offset;
			while (end < buf.Length && buf[end] != 0)
			{
				end++;
			}
			return (end > offset) ? Encoding.ASCII.GetString(buf, offset, end - offset) : string.Empty;
		}

		public static string Buf2ASCIIString(byte[] buf)
		{
			return Buf2ASCIIString(buf, 0, buf.Length, false, false);
		}

		public static string Buf2ASCIIString(byte[] buf, bool hexUnprintable)
		{
			return Buf2ASCIIString(buf, 0, buf.Length, hexUnprintable, false);
		}

		/// <summary>
		/// Printable ASCII bytes as themselves; other bytes as '.', or as [XX] when hexUnprintable.
		/// CR, LF and TAB are kept only when keepWhitespace.
		/// </summary>
		public static string Buf2ASCIIString(byte[] buf, long offset, long size, bool hexUnprintable, bool keepWhitespace)
		{
			StringBuilder sb = new StringBuilder((int)size);
			for (long i = offset; i < offset + size; i++)
			{
				byte b = buf[i];
				if (b >= 0x20 && b < 0x7F)
				{
					sb.Append((char)b);
				}
				else if (keepWhitespace && (b == '\r' || b == '\n' || b == '\t'))
				{
					sb.Append((char)b);
				}
				else if (hexUnprintable)
				{
					sb.AppendFormat("[{0:X2}]", b);
				}
				else
				{
					sb.Append('.');
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// The bytes of a hex dump as Network Monitor copies it, one line per 16 bytes:
		/// "00000010  47 4E 55 54 45 4C 4C 41  GNUTELLA". On each line a leading offset (hex digits
		/// longer than a byte, with or without "0x" and ':') is skipped, then the two-digit hex
		/// tokens are read, at most 16, up to the first other token (the ASCII column).
		/// </summary>
		public static byte[] NetmonText2Buf(string text)
		{
			ArrayList bytes = new ArrayList();
			foreach (string line in text.Split('\n'))
			{
				string[] tokens = line.Split(new char[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
				int i = 0;
				if (tokens.Length > 0)
				{
					string first = tokens[0].TrimEnd(':');
					if (first.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) first = first.Substring(2);
					if (first.Length > 2 && IsHex(first)) i = 1;
				}
				for (int n = 0; i < tokens.Length && n < 16; i++, n++)
				{
					if (tokens[i].Length != 2 || !IsHex(tokens[i])) break;
					bytes.Add(Convert.ToByte(tokens[i], 16));
				}
			}
			return (byte[])bytes.ToArray(typeof(byte));
		}

		private static bool IsHex(string s)
		{
			foreach (char c in s)
			{
				if (!Uri.IsHexDigit(c)) return false;
			}
			return true;
		}

		public static string Buf2HexString(byte[] buf, bool upperCase, bool spaced)
		{
			return Buf2HexString(buf, 0, buf.Length, upperCase, spaced);
		}

		/// <summary>
		/// Two hex digits per byte, with a space between bytes when spaced.
		/// </summary>
		public static string Buf2HexString(byte[] buf, int offset, int size, bool upperCase, bool spaced)
		{
			string fmt = upperCase ? "{0:X2}" : "{0:x2}";
			StringBuilder sb = new StringBuilder(size * 3);
			for (int i = 0; i < size; i++)
			{
				if (spaced && i > 0)
				{
					sb.Append(' ');
				}
				sb.AppendFormat(fmt, buf[offset + i]);
			}
			return sb.ToString();
		}
		#endregion
	}
}
