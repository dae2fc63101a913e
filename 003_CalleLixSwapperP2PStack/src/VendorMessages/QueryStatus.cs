using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.VendorMessages
{
	/// <summary>
	/// Query Status Request: an ultrapeer asks a leaf how many hits it has kept for the query
	/// whose ID is the descriptor ID. There is no payload.
	/// </summary>
	public class QueryStatusRequest : QueryStatusRequestResponseBase
	{
		public static readonly VendorMessage.Identification Id = new VendorMessage.Identification("BEAR", 11, 1);

		public static VendorMessage CreateProc(DescriptorHeader dh, byte[] bRaw)
		{
			return new QueryStatusRequest(dh, bRaw);
		}

		QueryStatusRequest(DescriptorHeader dh, byte[] bRaw) : base(dh, bRaw)
		{
		}
	}

	/// <summary>
	/// Query Status Response: the 2-byte little-endian number of hits kept for the query; 0xFFFF
	/// (-1) asks that the query be stopped.
	/// </summary>
	public class QueryStatusResponse : QueryStatusRequestResponseBase
	{
		public static readonly VendorMessage.Identification Id = new VendorMessage.Identification("BEAR", 12, 1);

		protected const int SpecLength = 10;

		protected sealed class Offsets2
		{
			public const int Hits = 8;
			private Offsets2() { }
		}

		public static VendorMessage CreateProc(DescriptorHeader dh, byte[] bRaw)
		{
			return new QueryStatusResponse(dh, bRaw);
		}

		QueryStatusResponse(DescriptorHeader dh, byte[] bRaw) : base(dh, bRaw)
		{
		}

		public QueryStatusResponse(byte[] queryId, short hits) : base(Id, SpecLength - VendorMessage.SpecLengthMin, queryId)
		{
			Raw.WriteInt16ToBuf(bRaw, Offsets2.Hits, hits);
		}

		public short Hits
		{
			get { return Raw.ReadInt16FromBuf(bRaw, Offsets2.Hits); }
		}

		protected override bool Validate2()
		{
			return base.Validate2() && bRaw.Length >= SpecLength;
		}

		public override void PersistAttributeValuePairs(System.Xml.XmlTextWriter w)
		{
			base.PersistAttributeValuePairs(w);
			w.WriteAttributeString("Hits", Hits.ToString());
		}
	}
}
