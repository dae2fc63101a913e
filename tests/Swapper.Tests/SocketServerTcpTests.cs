/*
 * Starts a SocketServerTcp on a free port, connects a loopback TcpClient, writes a greeting and
 * checks where the server sends it. The callback runs on another thread. The first test therefore
 * waits on a ManualResetEvent before reading what the callback captured, and the second counts
 * calls with Interlocked. A greeting that matches must reach the callback with its handshake's
 * user data, the full greeting bytes and a socket that still carries data both ways. A greeting
 * that matches no prefix must end in a closed connection with no callback.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CalleLix.ZALDETOR.Net;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>
	/// SocketServerTcp (001) reads a new connection's greeting through SocketSleeve and hands the
	/// open socket, with the greeting bytes, to the handshake whose prefix matched.
	/// </summary>
	public class SocketServerTcpTests
	{
		[Fact]
		public void HandsAcceptedLoopbackConnectionToMatchingHandshake()
		{
			ManualResetEvent handed = new ManualResetEvent(false);
			Socket sHanded = null;
			object udHanded = null;
			byte[] bufHanded = null;
			// Values are stored before Set, so the test thread sees them once WaitOne returns.
			SocketServerTcp.Handshake.Callback cb = delegate(Socket s, object UserData, byte[] buf)
			{
				sHanded = s;
				udHanded = UserData;
				bufHanded = buf;
				handed.Set();
			};
			// Both handshakes share one callback, so only the user data shows which prefix
			// matched; the greeting starts with "HELLO ", so "hello" is expected.
			SocketServerTcp.Handshake[] handshakes = new SocketServerTcp.Handshake[]
			{
				new SocketServerTcp.Handshake(cb, "other", true, "NOPE ", 1000, new Regex("\r\n\r\n")),
				new SocketServerTcp.Handshake(cb, "hello", true, "HELLO ", 1000, new Regex("\r\n\r\n")),
			};
			// PortActual gives the port the client must connect to.
			using (SocketServerTcp server = new SocketServerTcp(StartQuitOptionsTests.FreePort(), handshakes, 3000, true))
			using (TcpClient client = new TcpClient())
			{
				client.Connect(IPAddress.Loopback, server.PortActual);
				NetworkStream ns = client.GetStream();
				byte[] greeting = Encoding.ASCII.GetBytes("HELLO there\r\nA: b\r\n\r\n");
				ns.Write(greeting, 0, greeting.Length);

				// The ten-second bound makes a lost hand-off fail the test instead of hanging it.
				Assert.True(handed.WaitOne(10000), "the consumer was never handed the connection");
				Assert.Equal("hello", udHanded);
				// The buffer holds the whole greeting, up to and including the blank line the
				// regex looks for.
				Assert.Equal("HELLO there\r\nA: b\r\n\r\n", Encoding.ASCII.GetString(bufHanded));

				// The handed socket is open and joined to the client both ways.
				using (sHanded)
				{
					// Timeouts on both ends stop a broken link from blocking the test forever.
					sHanded.ReceiveTimeout = 5000;
					client.ReceiveTimeout = 5000;
					sHanded.Send(Encoding.ASCII.GetBytes("ok"));
					byte[] b = new byte[2];
					Assert.Equal(2, ns.Read(b, 0, 2));
					Assert.Equal("ok", Encoding.ASCII.GetString(b));
					ns.Write(Encoding.ASCII.GetBytes("x"), 0, 1);
					Assert.Equal(1, sHanded.Receive(b, 0, 1, SocketFlags.None));
					Assert.Equal((byte)'x', b[0]);
				}
			}
		}

		[Fact]
		public void ClosesConnectionWhoseGreetingMatchesNoHandshake()
		{
			int calls = 0;
			SocketServerTcp.Handshake.Callback cb = delegate(Socket s, object UserData, byte[] buf)
			{
				Interlocked.Increment(ref calls);
			};
			SocketServerTcp.Handshake[] handshakes = new SocketServerTcp.Handshake[]
			{
				new SocketServerTcp.Handshake(cb, null, true, "HELLO ", 1000, new Regex("\r\n\r\n")),
			};
			using (SocketServerTcp server = new SocketServerTcp(StartQuitOptionsTests.FreePort(), handshakes, 3000, true))
			using (TcpClient client = new TcpClient())
			{
				client.Connect(IPAddress.Loopback, server.PortActual);
				client.ReceiveTimeout = 10000;
				NetworkStream ns = client.GetStream();
				// This greeting does not start with "HELLO ", so no handshake matches it.
				byte[] greeting = Encoding.ASCII.GetBytes("BYE!!! now\r\n\r\n");
				ns.Write(greeting, 0, greeting.Length);
				// The server closes its end, so the client reads the end of the stream.
				Assert.Equal(0, ns.Read(new byte[16], 0, 16));
				Assert.Equal(0, calls);
			}
		}
	}
}
