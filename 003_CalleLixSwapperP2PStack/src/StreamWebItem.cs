using System;
using System.IO;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.P2PStack
{
	/// <summary>
	/// A body held in memory that the web server can answer with, as often as it is asked. A
	/// stream given is read to its end and closed at once; its bytes decide the size, since a
	/// length counted in characters can differ from the byte count.
	/// </summary>
	public class StreamWebItem : IWebItem
	{
		private readonly byte[] data;
		private readonly string contentType;
		private readonly string[] urns;

		public StreamWebItem(byte[] data, long size, string contentType)
			: this(data, size, contentType, null)
		{
		}

		/// <summary>
		/// The first size bytes of data are the body.
		/// </summary>
		public StreamWebItem(byte[] data, long size, string contentType, string[] urns)
		{
			if (data == null) throw new ArgumentNullException("data");
			if (size < data.Length)
			{
				byte[] b = new byte[size];
				Array.Copy(data, b, size);
				data = b;
			}
			this.data = data;
			this.contentType = contentType;
			this.urns = urns;
		}

		public StreamWebItem(Stream stream, long size, string contentType)
			: this(stream, size, contentType, null)
		{
		}

		public StreamWebItem(Stream stream, long size, string contentType, string[] urns)
			: this(ReadToEnd(stream), long.MaxValue, contentType, urns)
		{
		}

		private static byte[] ReadToEnd(Stream stream)
		{
			if (stream == null) throw new ArgumentNullException("stream");
			using (stream)
			{
				MemoryStream ms = new MemoryStream();
				stream.CopyTo(ms);
				return ms.ToArray();
			}
		}

		public Stream GetStream(long offset)
		{
			return new MemoryStream(data, (int)offset, data.Length - (int)offset, false);
		}

		public long Size { get { return data.Length; } }
		public string ContentType { get { return contentType; } }
		public string[] Urns { get { return urns; } }
		public DateTime LastModified { get { return DateTime.MinValue; } }
	}

	public partial class ServentWebserver
	{
		/// <summary>
		/// The same item under the name written inside the web server's scope.
		/// </summary>
		public class StreamWebItem : global::CalleLix.Swapper.P2PStack.StreamWebItem
		{
			public StreamWebItem(byte[] data, long size, string contentType)
				: base(data, size, contentType)
			{
			}

			public StreamWebItem(byte[] data, long size, string contentType, string[] urns)
				: base(data, size, contentType, urns)
			{
			}

			public StreamWebItem(Stream stream, long size, string contentType)
				: base(stream, size, contentType)
			{
			}

			public StreamWebItem(Stream stream, long size, string contentType, string[] urns)
				: base(stream, size, contentType, urns)
			{
			}
		}
	}
}
