using System;
using System.Collections;
using System.IO;

namespace CalleLix.ZALDETOR.Streams
{
	/// <summary>
	/// A read-only stream that reads its chunks one after another, as if they were one stream.
	/// Chunks are byte arrays, buffer views or other streams; nothing is copied until it is read.
	/// </summary>
	public class ChunkyStream : Stream
	{
		/// <summary>
		/// One piece of the stream. Length is what is left to read, or -1 when unknown.
		/// </summary>
		public interface IChunk
		{
			int Read(byte[] buffer, int offset, int count);
			long Length { get; }
			void Close();
		}

		public class ChunkBufferOffset : IChunk
		{
			private readonly byte[] buffer;
			private int offset;
			private readonly int end;

			public ChunkBufferOffset(byte[] buffer)
				: this(new BufferOffset(buffer))
			{
			}

			/// <summary>
			/// Takes the view as it is now; moving bo later does not move the chunk.
			/// </summary>
			public ChunkBufferOffset(BufferOffset bo)
			{
				this.buffer = bo.buffer;
				this.offset = bo.offset;
				this.end = bo.offset + bo.size;
			}

			public int Read(byte[] buffer, int offset, int count)
			{
				int n = Math.Min(count, end - this.offset);
				Array.Copy(this.buffer, this.offset, buffer, offset, n);
				this.offset += n;
				return n;
			}

			public long Length
			{
				get { return end - offset; }
			}

			public void Close()
			{
			}
		}

		/// <summary>
		/// The rest of a stream, or only its next len bytes.
		/// </summary>
		public class ChunkStream : IChunk
		{
			private readonly Stream st;
			private long left;

			public ChunkStream(Stream st)
				: this(st, -1)
			{
			}

			public ChunkStream(Stream st, long len)
			{
				this.st = st;
				this.left = len;
			}

			public int Read(byte[] buffer, int offset, int count)
			{
				if (left == 0) return 0;
				int n = st.Read(buffer, offset, left < 0 ? count : (int)Math.Min(count, left));
				if (left > 0) left -= n;
				return n;
			}

			public long Length
			{
				get
				{
					if (left >= 0) return left;
					return st.CanSeek ? st.Length - st.Position : -1;
				}
			}

			public void Close()
			{
				st.Close();
			}
		}

		private readonly ArrayList chunks = new ArrayList();
		private int iChunk = 0;
		private long position = 0;
		private long lengthLimit = -1;
		private bool lockdown = false;

		/// <summary>
		/// Each item is a byte[] or an IChunk.
		/// </summary>
		public ChunkyStream(params object[] items)
		{
			foreach (object o in items)
			{
				if (o is byte[])
				{
					Append(new ChunkBufferOffset((byte[])o));
				}
				else if (o is IChunk)
				{
					Append((IChunk)o);
				}
				else
				{
					throw new ArgumentException(string.Format("ChunkyStream can not hold a {0}", o == null ? "null" : o.GetType().ToString()));
				}
			}
		}

		/// <summary>
		/// Once true, no more chunks may be appended.
		/// </summary>
		public bool Lockdown
		{
			get { return lockdown; }
			set { lockdown = value; }
		}

		public void Append(IChunk chunk)
		{
			if (lockdown) throw new NotNowException("The ChunkyStream is locked down");
			chunks.Add(chunk);
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		/// <summary>
		/// Bytes read so far plus what the chunks still hold, capped by SetLength.
		/// </summary>
		public override long Length
		{
			get
			{
				if (lengthLimit >= 0) return lengthLimit;
				long len = position;
				for (int i = iChunk; i < chunks.Count; i++)
				{
					long l = ((IChunk)chunks[i]).Length;
					if (l < 0) throw new NotSupportedException("A chunk of unknown length");
					len += l;
				}
				return len;
			}
		}

		public override long Position
		{
			get { return position; }
			set { throw new NotSupportedException("ChunkyStream does not support setting Position."); }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (lengthLimit >= 0) count = (int)Math.Min(count, lengthLimit - position);
			int total = 0;
			while (count > 0 && iChunk < chunks.Count)
			{
				int n = ((IChunk)chunks[iChunk]).Read(buffer, offset, count);
				if (n <= 0)
				{
					iChunk++;
					continue;
				}
				offset += n;
				count -= n;
				total += n;
			}
			position += total;
			return total;
		}

		/// <summary>
		/// Reading stops at value bytes from the start.
		/// </summary>
		public override void SetLength(long value)
		{
			lengthLimit = value;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException("ChunkyStream does not support Seek.");
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException("ChunkyStream does not support Write.");
		}

		public override void Flush()
		{
		}

		/// <summary>
		/// Closes every chunk, so streams handed in as chunks are closed with this one.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				foreach (IChunk c in chunks)
				{
					c.Close();
				}
				chunks.Clear();
			}
			base.Dispose(disposing);
		}
	}
}
