/*
 * Connect-back request whose only payload is a two-byte TCP port. PhoneHome puts a connection to
 * that port on the given address onto a static queue shared by all instances. A worker then
 * connects, sends four fixed bytes and closes the socket. Nothing is read back or reported to the
 * caller.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.VendorMessages
{
	/// <summary>
	/// Summary description for ConnectbackTCP.
	/// </summary>
	public class ConnectbackTCP : VendorMessage
	{
		public static readonly Identification Id;
		public static VendorMessage CreateProc(DescriptorHeader dh, byte[] bRaw) {return new ConnectbackTCP(bRaw);}
		private ConnectbackTCP(byte[] bRaw) : base(bRaw) {}
		/// <summary>
		/// The payload is two bytes, and the port is stored as an unsigned 16-bit value at offset
		/// 8, so values above 65535 are truncated.
		/// </summary>
		public ConnectbackTCP(int Port) : base(Id,2) {this.Port=Port;}

		public int Port 
		{
			get {return Raw.ReadUInt16FromBuf(bRaw,8);}
			set {Raw.WriteUInt16ToBuf(bRaw,8,(ushort)value);}
		}

		protected static readonly InvokeQueueAsyncCall iqac = new InvokeQueueAsyncCall(4,10,2,0);
		/// <summary>
		/// Connect proc
		/// </summary>
		protected static readonly WaitCallback wcConnect = new WaitCallback(Connect);
		
		/// <summary>
		/// Attempt to connect with the far end passing on this vm
		/// </summary>
		public void PhoneHome(IPAddress ipaddr)
		{
			iqac.QueueUserWorkItem(wcConnect,new IPEndPoint(ipaddr,Port),true);
		}

		private static readonly byte[] BufNN=new byte[] {0xff,0xff,0xff,0xff};
		/// <summary>
		/// Runs on a queue worker. A connect or send failure throws out of this method after the
		/// finally block has closed the socket.
		/// </summary>
		protected static void Connect(object state)
		{
			IPEndPoint ipe=(IPEndPoint)state;
			Socket client = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
			try
			{
				client.Connect(ipe);
				client.Send(BufNN,0,BufNN.Length,SocketFlags.None);
			}
			finally
			{
				client.Close();
			}
		}

		public override void PersistAttributeValuePairs(XmlTextWriter w)
		{
			base.PersistAttributeValuePairs (w);
			w.WriteAttributeString("Port",Port.ToString());
		}
	}
}
