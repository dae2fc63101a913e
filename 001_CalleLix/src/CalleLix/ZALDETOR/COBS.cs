using System;
using System.IO;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Consistent Overhead Byte Stuffing, as GGEP uses it to keep zero bytes out of extension
	/// data. Each block is a code byte n followed by n-1 non-zero bytes; a code below 0xFF stands
	/// for a zero after its block, except for the last block. No zero delimiter is written.
	/// </summary>
	public sealed class COBS
	{
		private COBS()
		{
		}

		public static BufferOffset Encode(byte[] buf, int offset, int size)
		{
			byte[] o = new byte[size + size / 254 + 1];
			int codeAt = 0, n = 1;
			byte code = 1;
			for (int i = offset; i < offset + size; i++)
			{
				if (buf[i] == 0)
				{
					o[codeAt] = code;
					codeAt = n++;
					code = 1;
				}
				else
				{
					o[n++] = buf[i];
					if (++code == 0xFF)
					{
						o[codeAt] = code;
						codeAt = n++;
						code = 1;
					}
				}
			}
			o[codeAt] = code;
			return new BufferOffset(o, 0, n);
		}

		/// <summary>
		/// A zero code byte or a block running past the end throws InvalidDataException.
		/// </summary>
		public static BufferOffset Decode(byte[] buf, int offset, int size)
		{
			byte[] o = new byte[size];
			int n = 0, i = offset, end = offset + size;
			while (i < end)
			{
				int code = buf[i++];
				if (code == 0 || i + code - 1 > end) throw new InvalidDataException("Bad COBS data");
				Array.Copy(buf, i, o, n, code - 1);
				n += code - 1;
				i += code - 1;
				if (code < 0xFF && i < end)
				{
					o[n++] = 0;
				}
			}
			return new BufferOffset(o, 0, n);
		}
	}
}
