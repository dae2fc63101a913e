using System;
using System.IO;

namespace CalleLix.ZALDETOR.Streams
{
	/// <summary>
	/// Helpers that copy, read and skip stream bytes. Reads start at the stream's current
	/// position, and no helper closes a stream it is given.
	/// </summary>
	public static class StreamStuff
	{
		private const int CopyBufferSize = 16384;

		/// <summary>
		/// The rest of the stream as an array.
		/// </summary>
		public static byte[] ToArray(Stream st)
		{
			return ToArray(st, long.MaxValue);
		}

		/// <summary>
		/// Throws when the stream holds more than MaxSize bytes.
		/// </summary>
		public static byte[] ToArray(Stream st, long MaxSize)
		{
			MemoryStream ms = new MemoryStream();
			byte[] buf = new byte[CopyBufferSize];
			int n;
			while ((n = st.Read(buf, 0, buf.Length)) > 0)
			{
				if (ms.Length + n > MaxSize)
				{
					throw new ZaldetorException(string.Format("The stream holds more than {0} bytes", MaxSize));
				}
				ms.Write(buf, 0, n);
			}
			return ms.ToArray();
		}

		public static Stream Create(byte[] buf, bool writable)
		{
			return Create(buf, 0, buf.Length, writable);
		}

		/// <summary>
		/// A stream over the bytes themselves, not a copy; position 0 is buf[offset].
		/// </summary>
		public static Stream Create(byte[] buf, int offset, int count, bool writable)
		{
			return new MemoryStream(buf, offset, count, writable);
		}

		/// <summary>
		/// Copies the rest of src into dst.
		/// </summary>
		public static void Write(this Stream dst, Stream src)
		{
			byte[] buf = new byte[CopyBufferSize];
			int n;
			while ((n = src.Read(buf, 0, buf.Length)) > 0)
			{
				dst.Write(buf, 0, n);
			}
		}

		/// <summary>
		/// Copies exactly len bytes; throws EndOfStreamException when src ends first.
		/// </summary>
		public static void Write(Stream dst, Stream src, long len)
		{
			byte[] buf = new byte[CopyBufferSize];
			while (len > 0)
			{
				int n = src.Read(buf, 0, (int)Math.Min(buf.Length, len));
				if (n <= 0) throw new EndOfStreamException();
				dst.Write(buf, 0, n);
				len -= n;
			}
		}

		/// <summary>
		/// Exactly len bytes; throws EndOfStreamException when the stream ends first.
		/// </summary>
		public static byte[] Read(Stream st, int len)
		{
			byte[] buf = new byte[len];
			int got = 0;
			while (got < len)
			{
				int n = st.Read(buf, got, len - got);
				if (n <= 0) throw new EndOfStreamException();
				got += n;
			}
			return buf;
		}

		/// <summary>
		/// Skips len bytes, reading them where the stream can not seek.
		/// </summary>
		public static void Advance(Stream st, int len)
		{
			if (st.CanSeek)
			{
				st.Seek(len, SeekOrigin.Current);
				return;
			}
			Write(Stream.Null, st, len);
		}
	}
}
