/*
 * Service pong vendor message that advertises a servent's id, address, remoting channel ports,
 * Gnutella port and well-known remoting service names. Fixed fields sit at set offsets and are
 * followed by a tail of zero-terminated strings: the service URIs, then the user agent, the
 * remoting application name and the display name. Each tail offset is derived from the lengths of
 * the strings before it, so the tail must be written in that order.
 */
using System;
using System.Collections;
using System.Net;
using System.Xml;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Net;
using CalleLix.ZALDETOR.Remoting;
using CalleLix.ZALDETOR.Xml;

namespace CalleLix.Swapper.P2PStack.VendorMessages
{
	public class ServicePong : VendorMessage
	{
		protected sealed class Offsets2
		{
			private Offsets2() {}
			public const int ServentId=8;
			public const int Address=24;
			public const int PortTcp=32;
			public const int PortHttp=36;
			public const int PortGnutella=40;
			public const int ServiceCount=44;
			public const int Service0=46;
		}

		public static readonly Identification Id;
		public static VendorMessage CreateProc(DescriptorHeader dh, byte[] bRaw) {return new ServicePong(bRaw);}

		public static ServicePong Create(ServentManager sm)
		{
			// A missing tcp or http channel gives port 0, which GetServicePrefixAndPort treats as
			// absent. The friendly name is used when it is set, and the host name otherwise.
			IDictionary reg = RemotingServices.ChannelPortsByType;
			return new ServicePong(sm.ServentId,sm.ServentAddressForMulticast,
				(int)Stuff.DictionaryFind(reg,"tcp",0),(int)Stuff.DictionaryFind(reg,"http",0),
				sm.serv.PortActual, 
				Core.Instance.AppSettings.UserAgent,
				(Stuff.StringHasData(sm.FriendlyName)?sm.FriendlyName:sm.HostName),
				RemotingServices.RegisteredWellKnownServiceUris);
		}

		/// <summary>
		/// Each of these offsets reads the preceding string, so it is valid only once the earlier
		/// strings are in place. For example, URIs "a" and "bc" put the user agent at 46+2+3=51.
		/// </summary>
		protected int OffsetName {get {return OffsetApplicationName+1+this.ApplicationName.Length;}}
		protected int OffsetApplicationName {get {return OffsetUserAgent+1+this.UserAgent.Length;}}
		protected int OffsetUserAgent {get {return Offsets2.Service0+StringCollectionLength(this.ServiceUris);}}

		private ServicePong(byte[] bRaw) : base(bRaw) {}
		/// <summary>
		/// Counts each string plus one terminator byte, so an empty collection gives 0.
		/// </summary>
		private static int StringCollectionLength(ICollection col)
		{
			int c = 0;
			foreach (string s in col) c+=s.Length+1;
			return c;
		}

		public ServicePong(byte[] ServentId, IPAddress Address, int PortTcp, int PortHttp, int PortGnutella, string UserAgent, string Name, string[] ServiceUris)
			: base(Id,-1)
		{
			// Sizes the payload as the fixed fields plus the bytes of each string and its
			// terminator. A null application name adds no bytes of its own.
			ConstructBuffer(38+StringCollectionLength(ServiceUris)
				+(System.Runtime.Remoting.RemotingConfiguration.ApplicationName==null?0:System.Runtime.Remoting.RemotingConfiguration.ApplicationName.Length)
				+1+UserAgent.Length
				+1+Name.Length
				+1
				);

			this.ServentId=ServentId;
			this.Address=Address;
			this.PortTcp=PortTcp;
			this.PortHttp=PortHttp;
			this.PortGnutella=PortGnutella;
			// ServiceCount is set before the URIs because every later offset re-reads the URI list
			// through ServiceCount.
			ServiceCount=(ushort)ServiceUris.Length;
			this.ServiceUris=ServiceUris;
			// These three copies must run in this order, because each offset is derived from the
			// string written just before it.
			Raw.String2Buf(UserAgent).CopyTo(bRaw,OffsetUserAgent);
			if (System.Runtime.Remoting.RemotingConfiguration.ApplicationName!=null) 
			Raw.String2Buf(System.Runtime.Remoting.RemotingConfiguration.ApplicationName).CopyTo(bRaw,OffsetApplicationName);
			Raw.String2Buf(Name).CopyTo(bRaw,OffsetName);
		}


		public override void PersistAttributeValuePairs(XmlTextWriter w)
		{
			base.PersistAttributeValuePairs (w);
			w.WriteAttributeString("PortTcp",PortTcp.ToString());
			w.WriteAttributeString("PortHttp",PortHttp.ToString());
			w.WriteAttributeString("PortGnutella",PortGnutella.ToString());
			w.WriteAttributeString("Address",Address.ToString());
			w.WriteAttributeString("ServentId",Raw.Buf2HexString(ServentId,0,16,false,false));
			w.WriteAttributeString("UserAgent",UserAgent);
			w.WriteAttributeString("Name",Name);
			w.WriteAttributeString("ApplicationName",ApplicationName);
			w.WriteAttributeString("ServiceCount",ServiceCount.ToString());
		}

		public override void PersistChildNodes(XmlTextWriter w)
		{
			base.PersistChildNodes (w);
			// Each service yields both a tcp and an http URL, even when one of the two ports is 0.
			foreach (string uri in this.ServiceUris)
			{
				w.WriteStartElement("Service");
				w.WriteAttributeString("UrlTcp",String.Format("tcp://{0}:{1}/{2}",Address,PortTcp,uri));
				w.WriteAttributeString("UrlHttp",String.Format("http://{0}:{1}/{2}",Address,PortHttp,uri));
				w.WriteEndElement();
			}
		}


		#region Properties
		public byte[] ServentId
		{
			get 
			{
				byte[] ret = new byte[16];
				Array.Copy(bRaw,Offsets2.ServentId,ret,0,16);
				return ret;
			}
			// Rejects anything that is not 16 bytes long, and a null value throws from the length
			// check.
			set {if (16!=(value.Length)) throw new ArgumentOutOfRangeException("the length of this field must be 16"); value.CopyTo(bRaw,Offsets2.ServentId);}
		}

		public string UserAgent { get {return Raw.Buf2AsciiSZ(bRaw,OffsetUserAgent,1024);} }
		public string Name { get {return Raw.Buf2AsciiSZ(bRaw,OffsetName,1024);} }
		public string ApplicationName { get {return Raw.Buf2AsciiSZ(bRaw,OffsetApplicationName,1024);} }
		public string[] ServiceUris
		{
			get 
			{
				// Walks the tail from Service0, moving past each string and its terminator. For
				// example, "ab" then "c" start at 46 and 49.
				string[] ret = new string[ServiceCount];
				int k = Offsets2.Service0;
				for (int i = 0; i < ret.Length; i++)
				{
					ret[i]=Raw.Buf2AsciiSZ(bRaw,k,1024);
					k+=ret[i].Length+1;
				}
				return ret;
			}
			set 
			{
				int k = Offsets2.Service0;
				foreach (string s in value)
				{
					byte[] buf = Raw.String2Buf(s);
					buf.CopyTo(bRaw,k);
					bRaw[k+buf.Length]=0;
					k+=buf.Length+1;
				}
			}
		}
		public ushort ServiceCount
		{
			get {return Raw.ReadUInt16FromBuf(bRaw,Offsets2.ServiceCount);}
			set {Raw.WriteUInt16ToBuf(bRaw,Offsets2.ServiceCount,value);}
		}

		public int PortTcp
		{
			get {return Raw.ReadInt32FromBuf(bRaw,Offsets2.PortTcp);}
			set {Raw.WriteInt32ToBuf(bRaw,Offsets2.PortTcp,value);}
		}
		public int PortHttp
		{
			get {return Raw.ReadInt32FromBuf(bRaw,Offsets2.PortHttp);}
			set {Raw.WriteInt32ToBuf(bRaw,Offsets2.PortHttp,value);}
		}
		public int PortGnutella
		{
			get {return Raw.ReadInt32FromBuf(bRaw,Offsets2.PortGnutella);}
			set {Raw.WriteInt32ToBuf(bRaw,Offsets2.PortGnutella,value);}
		}

		public IPAddress Address
		{
			// The address is stored as eight bytes taken from IPAddress.Address, which throws for
			// IPv6 addresses, so only IPv4 can be advertised.
			get {return new IPAddress(Raw.ReadInt64FromBuf(bRaw,Offsets2.Address));}
			set {Raw.WriteInt64ToBuf(bRaw,Offsets2.Address,value.Address);}
		}

		/// <summary>
		/// Prefers tcp over http. When neither port is set, it returns false with port 0 and an
		/// empty prefix.
		/// </summary>
		protected bool GetServicePrefixAndPort(out string prefix, out int port)
		{
			prefix="";
			port=0;
			if (this.PortTcp!=0) {port=this.PortTcp;prefix="tcp";}
			else if (this.PortHttp!=0) {port=this.PortHttp;prefix="http";}
			return port!=0;
		}

		public string CreateUrlForUri(string Uri, IPAddress Addr)
		{
			string prefix; int port;
			if (GetServicePrefixAndPort(out prefix, out port) && new ArrayList(ServiceUris).Contains(Uri))
			{
				if (Addr==null) Addr = Address;
				return String.Format("{0}://{1}:{2}/{3}",prefix,Addr,port,Uri);
			}
			return null;
		}

		/// <summary>
		/// Targets the remoting application name instead of a service URI, with the same port
		/// choice and the same address fallback.
		/// </summary>
		public string CreateUrlForClientActivatedObject(IPAddress Addr)
		{
			string prefix; int port;
			if (GetServicePrefixAndPort(out prefix, out port))
			{
				if (Addr==null) Addr = Address;
				return String.Format("{0}://{1}:{2}/{3}",prefix,Addr,port,ApplicationName);
			}
			return null;
		}
		#endregion
	}
}
