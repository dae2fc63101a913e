/*
 * Wraps a stream and forwards every member straight to it, so it can go anywhere a Stream is
 * expected. Only completed reads, from Read or from EndRead, are routed through Traced. Traced may
 * log the count and always hands the value back unchanged, so callers see exactly what BaseStream
 * returned. Writes, seeks, length and the capability flags carry no tracing.
 */
using System;
using System.IO;

namespace CalleLix.ZALDETOR.Streams
{
	/// <summary>
	/// Passes everything to BaseStream. While Vs.TraceReads is on, each finished read is written
	/// to the debug log with its byte count.
	/// </summary>
	public class SpyStream : Stream
	{
		public sealed class Vs
		{
			private Vs() {}
			/// <summary>
			/// One static switch for every SpyStream in the process; it is read on each completed
			/// read, so turning it on takes effect for the next read.
			/// </summary>
			public static bool TraceReads = false;
		}

		public readonly Stream BaseStream;
		public readonly string Name;

		public SpyStream(Stream BaseStream, string Name)
		{
			this.BaseStream = BaseStream;
			this.Name = Name;
		}

		private int Traced(int n)
		{
			if (Vs.TraceReads)
			{
				DebugMessages.WriteLine("SpyStream {0} just read {1} bytes", Name, n);
			}
			return n;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return Traced(BaseStream.Read(buffer, offset, count));
		}

		/// <summary>
		/// Not traced here; the byte count is known only at EndRead, so an async read is logged
		/// once.
		/// </summary>
		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			return BaseStream.BeginRead(buffer, offset, count, callback, state);
		}

		public override int EndRead(IAsyncResult asyncResult)
		{
			return Traced(BaseStream.EndRead(asyncResult));
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			BaseStream.Write(buffer, offset, count);
		}

		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			return BaseStream.BeginWrite(buffer, offset, count, callback, state);
		}

		public override void EndWrite(IAsyncResult asyncResult)
		{
			BaseStream.EndWrite(asyncResult);
		}

		public override bool CanRead
		{
			get { return BaseStream.CanRead; }
		}

		public override bool CanSeek
		{
			get { return BaseStream.CanSeek; }
		}

		public override bool CanWrite
		{
			get { return BaseStream.CanWrite; }
		}

		public override long Length
		{
			get { return BaseStream.Length; }
		}

		public override long Position
		{
			get { return BaseStream.Position; }
			set { BaseStream.Position = value; }
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return BaseStream.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			BaseStream.SetLength(value);
		}

		public override void Flush()
		{
			BaseStream.Flush();
		}

		/// <summary>
		/// Disposing the wrapper also closes BaseStream, so the caller must not go on using the
		/// wrapped stream after this.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				BaseStream.Close();
			}
			base.Dispose(disposing);
		}
	}
}
