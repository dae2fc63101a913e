using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;

namespace CalleLix.ZALDETOR.Net
{
	public sealed partial class IcmpManager
	{
		/// <summary>
		/// An explicit static constructor keeps the runtime from making Instance early (Mono does
		/// so when it compiles a method that names it), so a failing constructor surfaces only
		/// where Instance is first read, inside that caller's try/catch.
		/// </summary>
		static IcmpManager()
		{
		}

		/// <summary>
		/// Opens a raw ICMP socket and starts receiving. A raw socket needs administrator rights
		/// (root or CAP_NET_RAW outside Windows); without them the SocketException goes to the
		/// caller (so Instance fails to initialize and each caller's try/catch decides). A socket
		/// that opens but cannot start receiving leaves Error true.
		/// </summary>
		private IcmpManager()
		{
			try
			{
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
			}
			catch (Exception)
			{
				// Without a socket there is nothing for the finalizer's Dispose to close.
				GC.SuppressFinalize(this);
				throw;
			}
			IncomingDataBuffer = new byte[65536];
			ArgsByCode = Hashtable.Synchronized(new Hashtable());
			EndPointFrom = new IPEndPoint(IPAddress.Any, 0);
			IncomingEndPoint = EndPointFrom;
			try
			{
				socket.Bind(EndPointFrom);
				socket.BeginReceiveFrom(IncomingDataBuffer, 0, IncomingDataBuffer.Length, SocketFlags.None, ref IncomingEndPoint, new AsyncCallback(ReceiveCallback), 0);
			}
			catch (Exception)
			{
				error = true;
			}
		}

		public partial class PingResultEventArgs
		{
			/// <summary>
			/// Delivers the result once: the first call sets TimedOut and Time (from creation to
			/// now) and queues the callback; later calls (a reply after a timeout, or a timeout
			/// after a reply) do nothing. A timed-out request is also dropped from the pending
			/// requests, so a late reply finds nothing.
			/// </summary>
			internal void Reply(bool timedOut)
			{
				if (0 != Interlocked.Exchange(ref ReplySent, 1)) return;
				EndTime = Environment.TickCount;
				TimedOut = timedOut;
				Time = TimeSpan.FromMilliseconds(EndTime - tcCreated);
				if (timedOut)
				{
					IDictionary pending = Instance.ArgsByCode;
					lock (pending.SyncRoot)
					{
						foreach (DictionaryEntry de in pending)
						{
							if (de.Value == this)
							{
								pending.Remove(de.Key);
								break;
							}
						}
					}
				}
				iqac.QueueUserWorkItem(new WaitCallback(Reply2), null);
			}
		}
	}
}
