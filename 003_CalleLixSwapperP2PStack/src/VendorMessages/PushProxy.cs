using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.VendorMessages
{
	/// <summary>
	/// Push Proxy Request: a leaf asks its ultrapeer to act as its push proxy. There is no
	/// payload; the descriptor ID is the leaf's servent ID.
	/// </summary>
	public class PushProxyRequest : VendorMessage
	{
		public static readonly VendorMessage.Identification Id = new VendorMessage.Identification("LIME", 21, 1);

		private readonly byte[] serventId;

		public static VendorMessage CreateProc(DescriptorHeader dh, byte[] bRaw)
		{
			return new PushProxyRequest(dh, bRaw);
		}

		PushProxyRequest(DescriptorHeader dh, byte[] bRaw) : base(bRaw)
		{
			this.serventId = dh.DescriptorID;
		}

		public PushProxyRequest(byte[] serventId) : base(Id, 0)
		{
			this.serventId = serventId;
		}

		public override DescriptorHeader GenerateHeader(byte[] DescriptorID)
		{
			return base.GenerateHeader(serventId);
		}

		public override void PersistAttributeValuePairs(System.Xml.XmlTextWriter w)
		{
			base.PersistAttributeValuePairs(w);
			w.WriteAttributeString("ServentId", Base16.Encode(serventId));
		}
	}

	/// <summary>
	/// Push Proxy Acknowledgement, version 2: the proxy's 4-byte address and 2-byte port. It is
	/// sent back under the request's descriptor ID. The address is written as zero: the leaf takes
	/// the address of the connection it arrived on.
	/// </summary>
	public class PushProxyAcknowledgement : VendorMessage
	{
		public static readonly VendorMessage.Identification Id = new VendorMessage.Identification("LIME", 22, 2);

		protected const int SpecLength = 14;

		protected sealed class Offsets2
		{
			public const int Addr = 8;
			public const int Port = 12;
			private Offsets2() { }
		}

		public static VendorMessage CreateProc(DescriptorHeader dh, byte[] bRaw)
		{
			return new PushProxyAcknowledgement(bRaw);
		}

		PushProxyAcknowledgement(byte[] bRaw) : base(bRaw)
		{
		}

		public PushProxyAcknowledgement(int port) : base(Id, SpecLength - VendorMessage.SpecLengthMin)
		{
			Raw.WriteUInt16ToBuf(bRaw, Offsets2.Port, (ushort)port);
		}

		public int Port
		{
			get { return Raw.ReadUInt16FromBuf(bRaw, Offsets2.Port); }
		}

		protected override bool Validate2()
		{
			return base.Validate2() && bRaw.Length >= SpecLength;
		}

		public override void PersistAttributeValuePairs(System.Xml.XmlTextWriter w)
		{
			base.PersistAttributeValuePairs(w);
			w.WriteAttributeString("Port", Port.ToString());
		}
	}
}
