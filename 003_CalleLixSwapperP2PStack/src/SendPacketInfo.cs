/*
 * Bundles an outgoing descriptor header and payload with their serialized bytes, plus values
 * worked out once for statistics and routing checks.
 */
using System;

namespace CalleLix.Swapper.P2PStack
{
	public class SendPacketInfo
	{
		public readonly DescriptorHeader.PayloadDescriptor dht;
		public readonly byte Hops;
		public readonly System.Collections.ICollection XORWords;
		public readonly bool ggeppingpongpush;
		public readonly string sStat;

		public readonly int bAllLength;
		public readonly byte[] bAll;
		public readonly DescriptorHeader dh;
		public readonly Payload p;
		public readonly int tcCreated = Environment.TickCount;

		public SendPacketInfo(DescriptorHeader dh, Payload p, byte[] bAll, int bAllLength)
		{
			this.Hops = dh.Hops;
			this.dht = dh.Type;
			this.sStat = ServentBase.IOStrings.Create(dht, false);
			// bAllLength is taken as given rather than read from bAll.Length.
			this.bAllLength = bAllLength;
			this.bAll = bAll;
			this.dh = dh;
			this.p = p;
			// True only for Ping, Pong or Push payloads that carry at least one extension.
			ggeppingpongpush =
				((DescriptorHeader.PayloadDescriptor.Ping == dht)
				|| (DescriptorHeader.PayloadDescriptor.Pong == dht)
				|| (DescriptorHeader.PayloadDescriptor.Push == dht))
				&& p.Extensions.Count > 0;
			if (DescriptorHeader.PayloadDescriptor.Query == dht)
			{
				Query q = (Query)p;
				// Left null for XPath queries and for every non-Query type.
				XORWords = q.IsXPathQuery?null:q.XORWords;
			}
		}
		public SendPacketInfo(DescriptorHeader dh, Payload p) : this(dh, p, new byte[dh.Length + p.Length], dh.Length + p.Length)
		{
			// The base constructor runs first and sizes the buffer; the header goes at offset 0
			// and the payload follows it, so a 5-byte header and 10-byte payload give 15 bytes
			// with the payload at offset 5.
			dh.GetRawData().CopyTo(bAll, 0);
			p.GetRawData().CopyTo(bAll, dh.Length);
		}
	}
}
