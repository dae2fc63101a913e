using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CalleLix.Swapper.P2PStack;
using CalleLix.ZALDETOR;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>
	/// Compression (003) as a compressed Gnutella link uses it: ConnectionGnutellaGnet wraps the
	/// outgoing stream in DeflateStream(st, false, true) and the incoming one in
	/// InflateStream(st, false); QRP patches go through Compression.Compress / Deflate.
	/// </summary>
	public class CompressionTests
	{
		private static byte[] Descriptor(Payload p)
		{
			byte[] h = p.GenerateHeader().GetRawData();
			byte[] b = p.GetRawData();
			byte[] all = new byte[h.Length + b.Length];
			h.CopyTo(all, 0);
			b.CopyTo(all, h.Length);
			return all;
		}

		private static byte[] ReadExactly(Stream s, int count)
		{
			byte[] buf = new byte[count];
			int got = 0;
			while (got < count)
			{
				int n = s.Read(buf, got, count - got);
				if (n == 0)
					throw new EndOfStreamException();
				got += n;
			}
			return buf;
		}

		/// <summary>
		/// Letters at random compress poorly, so the big descriptor takes several 1024-byte reads
		/// of compressed input and more than one 8192-byte window of output.
		/// </summary>
		private static string RandomText(int length)
		{
			Random r = new Random(7);
			StringBuilder sb = new StringBuilder(length);
			for (int i = 0; i < length; i++)
				sb.Append((char)('a' + r.Next(26)));
			return sb.ToString();
		}

		[Fact]
		public async Task CompressedLinkDeliversEachDescriptorAsItIsWritten()
		{
			byte[][] descriptors =
			{
				Descriptor(Ping.InstanceNoExtensions()),
				Descriptor(new Query("free music")),
				Descriptor(new Pong(Pong.PongSource.User, new IPEndPoint(IPAddress.Parse("1.2.3.4"), 6346), 12, 3456, null)),
				Descriptor(new Bye(Bye.Codes.NormalShutdown, RandomText(20000))),
				Descriptor(new Query("last one")),
			};
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				using (TcpClient client = new TcpClient())
				{
					client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
					using (TcpClient server = listener.AcceptTcpClient())
					{
						Compression.DeflateStream stOut = new Compression.DeflateStream(client.GetStream(), false, true);
						Compression.InflateStream stIn = new Compression.InflateStream(server.GetStream(), false);
						foreach (byte[] d in descriptors)
						{
							stOut.Write(d, 0, d.Length);
							// The link stays open: each descriptor must come out whole before the
							// next is sent, which only the sync flush after each write allows.
							Task<byte[]> read = Task.Run(() => ReadExactly(stIn, d.Length));
							Assert.True(read == await Task.WhenAny(read, Task.Delay(10000)), "a written descriptor did not come out of the inflating side");
							Assert.Equal(d, await read);
						}
					}
				}
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public void DeflateRejectsCorruptOrOversizedInput()
		{
			byte[] raw = Encoding.ASCII.GetBytes(RandomText(5000));
			byte[] z = Compression.Compress(raw);
			Assert.Equal(raw, Compression.Deflate(z));

			// A damaged Adler-32 trailer is a decompression error, not silent data.
			byte[] corrupt = (byte[])z.Clone();
			corrupt[corrupt.Length - 1] ^= 0xFF;
			Assert.ThrowsAny<P2PStackException>(() => Compression.Deflate(corrupt));

			// Route passes a cap on the inflated size; more than that is refused.
			Assert.Throws<ZaldetorException>(() => Compression.Deflate(z, 0, z.Length, raw.Length - 1));
		}
	}
}
