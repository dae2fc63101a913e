/*
 * UDP connect-back request carrying a port at offset 8 and a 16-byte GUID at offset 10. PhoneHome
 * answers it by sending a bare ping header built with that GUID as one datagram to the given
 * address and the stored port. The datagram therefore carries the requested GUID back to its
 * sender.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Crypto;

namespace CalleLix.Swapper.P2PStack.VendorMessages
{
	/// <summary>
	/// Summary description for ConnectbackUDP.
	/// </summary>
	public class ConnectbackUDP : VendorMessage
	{	
		protected sealed class Offsets2
		{
			private Offsets2() {}
			public const int Port=8;
			public const int Guid=10;
		}

		public static readonly Identification Id;
		public static VendorMessage CreateProc(DescriptorHeader dh, byte[] bRaw) {return new ConnectbackUDP(bRaw);}
		private ConnectbackUDP(byte[] bRaw) : base(bRaw) {}
		public ConnectbackUDP(int Port, byte[] Guid) : base(Id,2+16)
		{
			this.Port=Port;
			// A null or empty GUID is replaced with 16 random bytes.
			if (!Stuff.ArrayHasData(Guid)) Guid=Salt.CreateRandomBuf(16);
			this.Guid=Guid;
		}

		public void PhoneHome(Socket s, IPAddress ipaddr)
		{
			DescriptorHeader dh = Ping.InstanceNoExtensions().GenerateHeader(Guid,DescriptorHeader.Layers.LimeWire);
			byte[] buf = dh.GetRawData();
			// No callback is passed, so errors that occur after the send starts are not observed
			// here.
			s.BeginSendTo(buf,0,buf.Length,SocketFlags.None,new IPEndPoint(ipaddr,Port),null,null);
		}

		public int Port 
		{
			get {return Raw.ReadUInt16FromBuf(bRaw,Offsets2.Port);}
			set {Raw.WriteUInt16ToBuf(bRaw,Offsets2.Port,(ushort)value);}
		}

		public byte[] Guid
		{
			get 
			{
				// A message whose payload is not exactly 18 bytes, such as a 2-byte port-only
				// payload, has no GUID and yields null.
				if (PayloadLength==2+16) return Raw.Xerox(bRaw,Offsets2.Guid,16);
				return null;
			}
			set 
			{
				if (value==null || value.Length!=16) throw new ArgumentException("Guid MUST be 16 bytes");
				value.CopyTo(bRaw,Offsets2.Guid);
			}
		}

		public override void PersistAttributeValuePairs(XmlTextWriter w)
		{
			base.PersistAttributeValuePairs (w);
			w.WriteAttributeString("Port",Port.ToString());
			if (Stuff.ArrayHasData(Guid)) w.WriteAttributeString("GUID",Raw.Buf2HexString(Guid,0,16,false,false));
		}
	}
}
