using System;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// A view of size bytes of buffer starting at offset. The bytes are shared, not copied; the
	/// indexes of GetByte, SetByte, GetBytes and IndexOf count from offset.
	/// </summary>
	public class BufferOffset
	{
		public readonly byte[] buffer;
		public int offset;
		public int size;

		public BufferOffset(byte[] buffer, int offset, int size)
		{
			this.buffer = buffer;
			this.offset = offset;
			this.size = size;
		}

		public BufferOffset(byte[] buffer)
			: this(buffer, 0, buffer.Length)
		{
		}

		/// <summary>
		/// A second view of the same bytes; moving or resizing one does not move the other.
		/// </summary>
		public BufferOffset(BufferOffset bo)
			: this(bo.buffer, bo.offset, bo.size)
		{
		}

		/// <summary>
		/// Drops the first n bytes from the view.
		/// </summary>
		public void Advance(int n)
		{
			if (n < 0 || n > size) throw new ArgumentOutOfRangeException("n");
			offset += n;
			size -= n;
		}

		public byte GetByte(int i)
		{
			return buffer[offset + i];
		}

		public void SetByte(int i, byte b)
		{
			buffer[offset + i] = b;
		}

		public void SetByte(int i, int b)
		{
			SetByte(i, (byte)b);
		}

		/// <summary>
		/// A copy of the bytes in the view.
		/// </summary>
		public byte[] GetBytes()
		{
			return Raw.Xerox(buffer, offset, size);
		}

		public byte[] GetBytes(int i, ushort count)
		{
			return Raw.Xerox(buffer, offset + i, count);
		}

		public void CopyTo(byte[] dest, int destOffset)
		{
			Array.Copy(buffer, offset, dest, destOffset, size);
		}

		/// <summary>
		/// The index of the first b in the view, or -1.
		/// </summary>
		public int IndexOf(byte b)
		{
			int i = Array.IndexOf(buffer, b, offset, size);
			return (i < 0) ? -1 : i - offset;
		}
	}
}
