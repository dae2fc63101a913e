/*
 * Sends ICMP echo requests and matches replies to the callers that sent them. Send registers a
 * PingResultEventArgs in ArgsByCode under a key built from the target address, identifier and
 * sequence number, writes the packet to the socket and schedules SendTimedOut on the timer thread.
 * ReceiveCallback reads each datagram, skips the leading header and passes it to IncomingData,
 * which parses it, checks the checksum and, for a known key, removes the entry and reports a
 * reply. The timer path reports a timeout through the same Reply method.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CalleLix.ZALDETOR.Net
{
	public sealed partial class IcmpManager :IDisposable
	{
		/// <summary>
		/// Minimum IPv4 header length; ReceiveCallback skips this many bytes so parsing starts at
		/// the ICMP type byte.
		/// </summary>
		private const int InternetHeaderLength = 20;
		/// <summary>
		/// Only its QueueLength is used here, recorded as a maximum statistic after each Send.
		/// </summary>
		private static readonly InvokeQueueAsyncCall iqac = new InvokeQueueAsyncCall(2);
		public static readonly IcmpManager Instance = new IcmpManager();		

		private readonly Socket		     socket;
		private readonly byte[]				IncomingDataBuffer;
		private readonly System.Net.IPEndPoint		EndPointFrom;
		private EndPoint		  IncomingEndPoint;
		private bool					     error;
		private int						     disposed;
		private readonly IDictionary		ArgsByCode;
		public System.TimeSpan						DefaultTimeout;

		public bool																	Error
		{
			get
			{
				return error;
			}
		}

		#region IDispose
		~IcmpManager()
		{
			Dispose ();
		}

		public void Dispose ()
		{
			// Only the call that raises the counter to 1, whether from user code or the finalizer,
			// closes the socket and suppresses finalization.
			if (Interlocked.Increment (ref this.disposed) != 1)
			{
				return;
			}
			this.socket.Close ();
			GC.SuppressFinalize (this);
		}
		#endregion
		#region ICMP
		#region InnerClasses
		public class IcmpPacket
		{
			#region Enumerations
			public enum PacketType :byte
			{
				TimestampRequest         = 13,
				TimestampReply           = 14,
				InformationRequest       = 15,
				InformationReply         = 16,
				EchoRequest              = 8,
				EchoReply                = 0,
				Redirect                 = 5,
				SourceQuench             = 4,
				ParameterProblem         = 12,
				TimeExceeded             = 11,
				DestinationUnreachable   = 3,
			}
			#endregion

			#region Fields
			/// <summary>
			/// Seeded from the low 16 bits of TickCount and incremented for each echo request; as a
			/// ushort it wraps from 0xFFFF to 0.
			/// </summary>
			private static ushort EchoRequestSequenceVal = (ushort)(Environment.TickCount & 0xffff);
			public PacketType         Type;
			public byte					      SubCode;
			public ushort					    CheckSum;
			public ushort					    Identifier;
			public ushort					    SequenceNumber;
			public byte[]  				    Payload;
			#endregion			
			#region Constructors
			public IcmpPacket()
			{
			}
			#endregion

			public static IcmpPacket CreateEchoRequest(String message)
			{
				return CreateEchoRequest(Raw.String2Buf(message), -1);
			}

			public static IcmpPacket CreateEchoRequest()
			{
				return CreateEchoRequest(null, -1);
			}

			/// <summary>
			/// The whole payload is filled with random bytes and the message then overwrites its
			/// start, leaving saltLen random bytes after it. A 4-byte message with the default salt
			/// of 32 gives a 36-byte payload and a 44-byte packet. The checksum is computed last,
			/// once every other field is set.
			/// </summary>
			public static IcmpPacket CreateEchoRequest(byte[] message, int saltLen)
			{
				if (null==message) message = Stuff.Empty.byteArrayEmpty;
				if (-1==saltLen) saltLen = 32;
				IcmpPacket e = new IcmpPacket();
				e.Type       = PacketType.EchoRequest;
				e.Payload    = new byte[saltLen+message.Length];
				Stuff.random.NextBytes (e.Payload);
				message.CopyTo(e.Payload, 0);
				e.Identifier = (ushort)Stuff.random.Next(0xffff);
				e.SequenceNumber = EchoRequestSequenceVal++;
				e.CheckSum = e.CalculateChecksum();
				return e;
			}

			/// <summary>
			/// Byte positions within the 8-byte ICMP header; the payload starts right after it.
			/// </summary>
			sealed class Offsets
			{
				public const int Type       =0;
				public const int SubCode    =1;
				public const int CheckSum   =2;
				public const int Identifier =4;
				public const int SequenceNumber =6;
				public const int Payload=8;
				private Offsets() {}
			}
			/// <summary>
			/// Any exception, such as a buffer shorter than the header, makes this return null.
			/// CheckSum is kept in the byte order it was read, matching how ToArray writes it,
			/// while identifier and sequence number are converted between network and host order.
			/// </summary>
			public static IcmpPacket Create(BufferOffset bo)
			{
				try
				{
					IcmpPacket e = new IcmpPacket();
					e.Type           = (PacketType)bo.GetByte(Offsets.Type);
					e.SubCode        = bo.GetByte(Offsets.SubCode);
					e.CheckSum       = (ushort)BitConverter.ToInt16(bo.buffer, bo.offset+Offsets.CheckSum);
					e.Identifier     = (ushort)IPAddress.HostToNetworkOrder(BitConverter.ToInt16(bo.buffer, bo.offset+Offsets.Identifier));
					e.SequenceNumber = (ushort)IPAddress.HostToNetworkOrder(BitConverter.ToInt16(bo.buffer, bo.offset+Offsets.SequenceNumber));
					e.Payload        = Raw.Xerox(bo.buffer, bo.offset+Offsets.Payload,bo.size-Offsets.Payload);
					return e;
				}
				catch(Exception)
				{
					return null;
				}
			}

			public byte[] ToArray()
			{
				byte[] buf = new byte[Offsets.Payload+Payload.Length];
				buf[Offsets.Type] = (byte)Type;
				buf[Offsets.SubCode] = SubCode;
				BitConverter.GetBytes(CheckSum).CopyTo(buf,Offsets.CheckSum);
				BitConverter.GetBytes(IPAddress.NetworkToHostOrder((Int16)Identifier)).CopyTo(buf, Offsets.Identifier);
				BitConverter.GetBytes(IPAddress.NetworkToHostOrder((Int16)SequenceNumber)).CopyTo(buf, Offsets.SequenceNumber);
				Payload.CopyTo(buf, Offsets.Payload);
				return buf;
			}

			/// <summary>
			/// Ones'-complement sum of the serialized packet as 16-bit words with the checksum
			/// field zeroed, so the value is the same before or after CheckSum is set. A trailing
			/// odd byte counts as a word of its own. Carries are folded back: a Total of 0x12345
			/// becomes 0x1 + 0x2345 = 0x2346, and the result is its complement, 0xDCB9.
			/// </summary>
			public UInt16 CalculateChecksum()
			{
				byte[] b = this.ToArray();
				b[Offsets.CheckSum]=0;
				b[Offsets.CheckSum+1]=0;
				int Total = 0;
				for (int i=0; i<b.Length; i+=2)
				{
					UInt16 w = (i+1 < b.Length) ? BitConverter.ToUInt16(b,i) : (UInt16)b[i];
					Total += w;
				}		
				Total = (Total >> 16) + (Total & 0xffff);
				Total += (Total >> 16);
				return (ushort)~Total;
			}

			/// <summary>
			/// Send rejects packets for which this is false, and IncomingData drops such replies.
			/// </summary>
			public bool																IsValid
			{
				get
				{
					UInt16 w = this.CalculateChecksum();
					return this.CheckSum==w;
				}
			}

			public String							CreateKey(IPAddress addr)
			{
				return String.Format("{0}:{1}:{2}", addr, Identifier, SequenceNumber);
			}
		}

		public delegate void								PingResultDelegate (PingResultEventArgs args);
		public partial class PingResultEventArgs :EventArgs
		{
			private readonly int tcCreated = Environment.TickCount;
			private int ReplySent;
			private int EndTime;
			internal PingResultDelegate cp;
			public System.TimeSpan Timeout;
			public System.Net.IPAddress Host;
			public System.TimeSpan Time;
			public bool TimedOut;
			public object UserData;
			internal System.Net.EndPoint ep = new System.Net.IPEndPoint(IPAddress.Any, 0);

			public PingResultEventArgs()
			{

			}

			private void Reply2(object state)
			{
				this.cp(this);
			}

			public override string ToString()
			{
				return SimplePersist.ToString(this, true, "Host", "Time", "TimedOut", "Timeout", "UserData");
			}
		}
		#endregion


		private static int		TestPingReplies=0;
		private static int		TestsTimedOut=0;
		private static void TestPingResult(PingResultEventArgs args)
		{
			++TestPingReplies;
			TestsTimedOut += args.TimedOut ? 1 : 0;
			DebugMessages.WriteLine(args);
		}

		/// <summary>
		/// Runs only in DEBUG builds. Sends ten echo requests round-robin over three resolved hosts
		/// with a one-second timeout, waits a second, and throws unless all ten callbacks ran with
		/// at most one timeout.
		/// </summary>
		[global::System.Diagnostics.Conditional("DEBUG")]
		public static void	Test()
		{
			System.Net.IPAddress[] hosts = new System.Net.IPAddress[3];
			hosts[0] = System.Net.Dns.Resolve("www.microsoft.com").AddressList[0];
			hosts[1] = System.Net.Dns.Resolve("www.yahoo.com").AddressList[0];
			hosts[2] = System.Net.Dns.Resolve("www.mit.edu").AddressList[0];
			int tcCount=10;
			for (int i=0; i<tcCount; i++)
			{
				Instance.Send(
					IcmpPacket.CreateEchoRequest()
					, hosts[i%hosts.Length]
					, new System.TimeSpan(0,0,0,1)
					, new PingResultDelegate(TestPingResult)
					, i
				);
			}
			Thread.Sleep (1000);
			if (tcCount != TestPingReplies || TestsTimedOut>1)
			{
				throw new TestCodeException(String.Format("Only got {0}/{1} ping replies.  {2} requests timed out", TestPingReplies, tcCount, TestsTimedOut));
			}
		}

		/// <summary>
		/// 
		/// Here's how it currently works.
		/// 
		/// You Send an IcmpPacket to an IpAddress along with a delegate for the interesting events (PingResultDelegate), a timeout value, and an object that holds additional, optional state
		/// To save extra storage, likely insignificant in the modern, cheap memory world, the 
		///   ICMP 'identifier' field is my 'id'
		///  AND the 'seqnum' field is a sequence that increases with each request
		///  
		/// When we receive a response,
		///   we test the checksum to see if it is actually legit (not spoofed, or screwy, or something)
		///   we check to see if we've seen this same message (by identifier and sequence) before.   You really are not supposed to receive the same echo reply twice 
		///   After the message passes those tests, we send it to the caller with the supplied delegate
		///   
		///   
		/// Every time we send an ICMP, we retain information about the callback, etc.
		/// We do not have a periodic cycle to "poll" if we've timed out yet.
		/// Instead, we 
		///   set a timer to invoke SendTimedOut when the timeout value we were given occurs and then
		///   WAIT (not blocking, os OK) for the ICMP response
		/// </summary>
		public void Send(IcmpPacket packet, IPAddress serverAddress, System.TimeSpan timeout, PingResultDelegate cp, object userData)
		{
			// All arguments are checked before anything is registered, so a rejected call leaves
			// ArgsByCode unchanged.
			if (null==packet) throw new ArgumentNullException("packet");
			if (!packet.IsValid) throw new ArgumentException("packet.IsValid");
			if (null==cp) throw new ArgumentNullException("cp");
			if (!Stuff.IsIpAddressInitialized(serverAddress)) throw new ArgumentOutOfRangeException("serverAddress");

			
			System.Net.IPEndPoint ep;
			PingResultEventArgs o = new PingResultEventArgs();
			ep = new System.Net.IPEndPoint(serverAddress, 0);
			o.ep      = ep;
			o.Host    = serverAddress;
			o.UserData = userData;
			o.Timeout  = timeout;
			o.cp       = cp;

			// Registered before SendTo so that a reply arriving at once can find its entry.
			ArgsByCode[packet.CreateKey(ep.Address)] = o;
			byte[] data = packet.ToArray();
			try
			{
				if (data.Length != socket.SendTo (data, ep))
				{
					throw new ZaldetorException("Was unable to send the expected amount of data");
				}
				// The timeout is armed only after a complete send; if SendTo throws or sends too
				// few bytes, the catch reports a timed-out result at once instead.
				TimerThread.BasicTimerThread.Add(new TimerCallback(this.SendTimedOut), o, (int) o.Timeout.TotalMilliseconds);
			}
			catch(Exception e)
			{
				Stats.Vs.statsDebug.Increment("ICMP Echo with exceptions during send.");
				o.Reply (true);
			}
			Stats.Vs.statsDebug.Increment("ICMP Echo Requests");
			Stats.Vs.statsDebug.Max ("max queue len", iqac.QueueLength);
		}


		private void SendTimedOut(object state)
		{
			Stats.Vs.statsDebug.Increment("ICMP Echo Requests B");
			PingResultEventArgs o = (PingResultEventArgs)state;
			o.Reply (true);
		}

		private void ReceiveCallback(System.IAsyncResult ar)
		{
			try
			{
				int size = this.socket.EndReceiveFrom(ar, ref IncomingEndPoint);
				SocketServerUdp.IncomingDataEventArgs args = new SocketServerUdp.IncomingDataEventArgs(IncomingEndPoint,new BufferOffset(IncomingDataBuffer, 0, size));
				// Moves past InternetHeaderLength so boData begins at the ICMP header.
				args.boData.Advance (InternetHeaderLength);
				this.IncomingData (this, args);
			}
			catch(Exception)
			{
			}
			// A receive is posted again whether or not this datagram was handled; if posting
			// fails, Error becomes true and no further replies are read.
			try
			{
				this.socket.BeginReceiveFrom(IncomingDataBuffer, 0, IncomingDataBuffer.Length, SocketFlags.None, ref this.IncomingEndPoint,new System.AsyncCallback(ReceiveCallback), 0);
		}
			catch(Exception)
			{
				this.error=true;
			}
		}

		private void IncomingData(object sender ,SocketServerUdp.IncomingDataEventArgs args)
		{
			Stats.Vs.statsDebug.Increment("ICMP Echo Requests C");
			IcmpPacket p = IcmpPacket.Create (args.boData);
			if (!p.IsValid)
			{
				return;
			}
			// Uses the sender's address from the datagram, so a reply matches only if it comes
			// from the address the request went to and carries the same identifier and sequence
			// number.
			String key = p.CreateKey(((System.Net.IPEndPoint)args.ep).Address);
			if (this.ArgsByCode.Contains(key))
			{
				PingResultEventArgs o = (PingResultEventArgs)this.ArgsByCode[key];
				// Removing the entry before Reply means a second reply with the same key is
				// ignored.
				this.ArgsByCode.Remove (key);
				o.Reply(false);
			}
		}


	#endregion
	}
}
