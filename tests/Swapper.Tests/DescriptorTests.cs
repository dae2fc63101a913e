/*
 * Builds each descriptor, writes its header and payload into one buffer, parses it back and checks
 * that the fields survive. The two RoundTrip overloads carry every test, and both end in the same
 * checks. BuildQueryHit lays out a QueryHit payload byte by byte, and the trailer tests then read
 * that layout both from the raw bytes and through QHDTrailer.
 */
using System;
using System.Collections;
using System.Net;
using System.Text;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Extensions;
using CalleLix.Swapper.P2PStack.VendorMessages;
using CalleLix.ZALDETOR;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>
	/// Gnutella descriptors (003) written to bytes and read back through
	/// GnutellaPacketProcessor.Parse, the path ServentGnutella takes for received packets.
	/// </summary>
	public class DescriptorTests
	{
		/// <summary>
		/// Puts the header bytes and then the payload bytes into one buffer, as they arrive on the
		/// wire. Parse must return exactly one packet, with no exception, whose header type matches
		/// the payload and whose PayloadLength equals the payload's byte count.
		/// </summary>
		private static GnutellaPacketProcessor.Packet RoundTrip(DescriptorHeader dh, Payload p)
		{
			byte[] h = dh.GetRawData();
			byte[] b = p.GetRawData();
			byte[] all = new byte[h.Length + b.Length];
			h.CopyTo(all, 0);
			b.CopyTo(all, h.Length);
			IList packets = GnutellaPacketProcessor.Parse(new BufferOffset(all));
			GnutellaPacketProcessor.Packet packet = (GnutellaPacketProcessor.Packet)Assert.Single(packets);
			Assert.Null(packet.ex);
			Assert.Equal(p.GetDescriptor(), packet.dh.Type);
			Assert.Equal(b.Length, packet.dh.PayloadLength);
			return packet;
		}

		/// <summary>
		/// Takes the header from the payload itself, so the descriptor type and payload length come
		/// from the same object that is checked.
		/// </summary>
		private static GnutellaPacketProcessor.Packet RoundTrip(Payload p)
		{
			return RoundTrip(p.GenerateHeader(), p);
		}

		/// <summary>
		/// Gives a 16-byte id of consecutive values starting at first; Id(100) is 100..115. A
		/// different first gives a different id, and the byte cast wraps past 255.
		/// </summary>
		private static byte[] Id(byte first)
		{
			byte[] id = new byte[16];
			for (int i = 0; i < id.Length; i++)
			{
				id[i] = (byte)(first + i);
			}
			return id;
		}

		private const string Sha1 = "urn:sha1:PLSTHIPQGSSZTS5FJUPAKUZWUGYQYPFB";

		#region Ping, Pong, Push
		[Fact]
		public void PingWithoutExtensionsHasEmptyPayload()
		{
			GnutellaPacketProcessor.Packet packet = RoundTrip(Ping.InstanceNoExtensions());
			Assert.IsType<Ping>(packet.p);
			Assert.Equal(0, packet.dh.PayloadLength);
			Assert.Empty(packet.p.Extensions);
		}

		[Fact]
		public void PongKeepsAddressAndShareCounts()
		{
			Pong pong = new Pong(Pong.PongSource.User, new IPEndPoint(IPAddress.Parse("1.2.3.4"), 6346), 12, 3456, null);
			Pong back = (Pong)RoundTrip(pong).p;
			Assert.Equal(new IPEndPoint(IPAddress.Parse("1.2.3.4"), 6346), back.IPEndPoint);
			Assert.Equal(12, back.NumSharedFiles);
			Assert.Equal(3456, back.NumSharedKBytes);
		}

		[Fact]
		public void PushKeepsServentIdIndexAndAddress()
		{
			Push push = new Push();
			push.ServentId = Id(1);
			push.FileIndex = 77;
			push.IPEndPoint = new IPEndPoint(IPAddress.Parse("10.0.0.9"), 6347);
			Push back = (Push)RoundTrip(push).p;
			Assert.Equal(Id(1), back.ServentId);
			Assert.Equal(77, back.FileIndex);
			Assert.Equal(new IPEndPoint(IPAddress.Parse("10.0.0.9"), 6347), back.IPEndPoint);
		}
		#endregion

		#region Query
		[Fact]
		public void QueryKeepsCriteriaAndGgepUrn()
		{
			Query q = new Query("Free Music", new object[] { ExtensionGGEP.Create(ExtensionDataURN.Create(Sha1), "Query") });
			Query back = (Query)RoundTrip(q).p;
			// The criteria come back lowercased: "Free Music" reads back as "free music".
			Assert.Equal("free music", back.Criteria);
			Assert.Equal(Sha1, back.Urn, true);
			Assert.IsType<ExtensionGGEP>(ExtensionBase.Find(back.Extensions, ExtensionDataURN.ID));
		}

		[Fact]
		public void QueryWithoutExtensionsCarriesTheLegacyUrnFilter()
		{
			// Even a query built with no extensions reads back with a legacy-form URN extension.
			Query back = (Query)RoundTrip(new Query("some words")).p;
			Assert.Equal("some words", back.Criteria);
			Assert.IsType<ExtensionLegacy>(ExtensionBase.Find(back.Extensions, ExtensionDataURN.ID));
		}
		#endregion

		#region QueryHit and its trailer
		private const string Xml = "<audios xmlns=\"http://www.limewire.com/schemas/audio.xsd\"><audio index=\"0\" artist=\"Ann\" /><audio index=\"1\" artist=\"Bob\" /></audios>";

		/// <summary>
		/// One result ("song.mp3", index 7, 12345 bytes) and a trailer made by QHDTrailer with a
		/// GGEP HostName in the private area and the XML block; flags set the way
		/// ServentGnutella.InitTrailer sets them, through QueryHit.Trailer.
		/// </summary>
		private static QueryHit BuildQueryHit()
		{
			byte[] name = Encoding.ASCII.GetBytes("song.mp3");
			BufferOffset ext = ExtensionBase.WriteMany(new IExtension[] { ExtensionGGEP.Create(new ExtensionDataHostName("peer.example"), "QHDPrivate") }, "QHDPrivate");
			QHDTrailer t = new QHDTrailer(ext, QHDTrailer.EncodeXml(Xml));
			// Holds a 4-byte file index, a 4-byte size, the name and two closing bytes: 8 + 8 + 2
			// = 18.
			int resultLength = 8 + name.Length + 2;
			// The first 11 bytes are the hit header, with b[0] the hit count. The one result
			// follows at 11, then the trailer, then the 16-byte servent id at the very end.
			byte[] b = new byte[11 + resultLength + t.Length + 16];
			b[0] = 1;
			ServentGnutella.WriteGnutellaFormattedIPEndPoint(new IPEndPoint(IPAddress.Parse("5.6.7.8"), 6346), b, 3, 1);
			Raw.WriteInt32ToBuf(b, 11, 7);
			Raw.WriteInt32ToBuf(b, 15, 12345);
			name.CopyTo(b, 19);
			// The trailer starts right after the single result, at 11 + 18 = 29.
			t.CopyTo(b, 11 + resultLength);
			Id(100).CopyTo(b, b.Length - 16);
			QueryHit qh = new QueryHit(b);
			// The flags are set through the Trailer view after construction. The layout test reads
			// them from GetRawData, so these sets have to land in the payload bytes.
			QHDTrailer view = qh.Trailer;
			view.VendorCode = "SWAP";
			view.OpenDataFlagPush = Ternary.True;
			view.OpenDataFlagBusy = Ternary.False;
			return qh;
		}

		[Fact]
		public void QueryHitKeepsResultAndServentId()
		{
			QueryHit back = (QueryHit)RoundTrip(BuildQueryHit()).p;
			Assert.Equal(1, back.NumberOfHits);
			QueryHit.Result r = back.GetHits()[0];
			Assert.Equal("song.mp3", r.Name);
			Assert.Equal(12345, r.Size);
			Assert.Equal(7, r.FileIndex);
			Assert.Equal(new IPEndPoint(IPAddress.Parse("5.6.7.8"), 6346), back.IPEndPoint);
			Assert.Equal(Id(100), back.ServentId);
		}

		[Fact]
		public void TrailerVendorCodeAndFlagsFollowTheSpecLayoutAndReadBack()
		{
			QueryHit qh = BuildQueryHit();
			byte[] b = qh.GetRawData();
			// at is the trailer start (29). The 4-byte vendor code sits at at..at+3, and the bytes
			// after it are checked one by one.
			int at = 11 + 8 + "song.mp3".Length + 2;
			// This byte gives the length of the open-data area that follows, which is 4 bytes
			// here.
			Assert.Equal(4, b[at + 4]);
			// flags: push value, busy and GGEP meaningful; flags2: push meaningful, GGEP value.
			Assert.Equal(0x01 | 0x04 | 0x20, b[at + 5]);
			Assert.Equal(0x01 | 0x20, b[at + 6]);
			// The two bytes after the flags hold the encoded XML length.
			Assert.Equal(QHDTrailer.EncodeXml(Xml).Length, Raw.ReadUInt16FromBuf(b, at + 7));
			// The private area, which holds the GGEP HostName block, begins right after the XML
			// length.
			Assert.Equal(0xC3, b[at + 9]);
			// The last trailer byte, just before the 16-byte servent id, is zero.
			Assert.Equal(0, b[b.Length - 17]);
			QHDTrailer t = ((QueryHit)RoundTrip(qh).p).Trailer;
			Assert.Equal("SWAP", t.VendorCode);
			Assert.Equal(Ternary.True, t.OpenDataFlagPush);
			Assert.Equal(Ternary.False, t.OpenDataFlagBusy);
			Assert.Equal(Ternary.True, t.OpenDataFlagGGEP);
			// Upload speed was never set, so neither of its bits is marked meaningful and the
			// value reads as Invalid.
			Assert.Equal(Ternary.Invalid, t.OpenDataFlagUploadSpeed);
		}

		[Fact]
		public void TrailerGivesGgepExtensionsAndXmlPerResult()
		{
			QueryHit back = (QueryHit)RoundTrip(BuildQueryHit()).p;
			Assert.Equal("peer.example", back.HostName);
			// The XML carries two audio entries with indexes 0 and 1, so there are two chunks.
			// Chunk 0 keeps the audios root but only Ann's entry.
			IDictionary chunks = back.Trailer.XmlDataChunksByIndex;
			Assert.Equal(2, chunks.Count);
			string chunk0 = (string)((IList)chunks[0])[0];
			Assert.Contains("Ann", chunk0);
			Assert.DoesNotContain("Bob", chunk0);
			Assert.StartsWith("<audios", chunk0);
		}
		#endregion

		#region Bye
		[Fact]
		public void ByeIsCodeLittleEndianThenZeroTerminatedText()
		{
			Bye bye = new Bye(Bye.Codes.SecurityViolation, "SV");
			// Code 412 is 0x019C, which little-endian gives 0x9C, 0x01. The text and a zero
			// terminator follow.
			Assert.Equal(new byte[] { 0x9C, 0x01, (byte)'S', (byte)'V', 0 }, bye.GetRawData());
			Bye back = (Bye)RoundTrip(bye).p;
			Assert.Equal(412, back.Code);
			Assert.Equal("SV", back.Message);
			// A message without the closing zero still parses to the same text.
			Assert.Equal("SV", new Bye(new byte[] { 0x9C, 0x01, (byte)'S', (byte)'V' }).Message);
		}
		#endregion

		#region Vendor messages
		[Fact]
		public void SupportedListsRegisteredMessages()
		{
			Supported back = (Supported)RoundTrip(new Supported()).p;
			Assert.True(back.IsSupported(PushProxyRequest.Id));
			Assert.True(back.IsSupported(QueryStatusResponse.Id));
			// A known vendor and selector count only at a listed version: LIME 22 version 1 is
			// supported, version 3 is not, and neither is an unknown vendor.
			Assert.True(back.IsSupported(new VendorMessage.Identification("LIME", 22, 1)));
			Assert.False(back.IsSupported(new VendorMessage.Identification("LIME", 22, 3)));
			Assert.False(back.IsSupported(new VendorMessage.Identification("ZZZZ", 5, 1)));
		}

		[Fact]
		public void AVendorMessageTooShortForItsIdentificationIsSkipped()
		{
			// Holds a vendor-message header followed by 3 zero bytes, fewer than an identification
			// needs. Parse drops the packet entirely rather than returning it with ex set.
			byte[] all = new byte[DescriptorHeader.SpecLength + 3];
			new DescriptorHeader(Id(40), DescriptorHeader.PayloadDescriptor.VendorMessage, 3, 1, 0).GetRawData().CopyTo(all, 0);
			Assert.Empty(GnutellaPacketProcessor.Parse(new BufferOffset(all)));
		}

		[Fact]
		public void QueryStatusResponseKeepsQueryIdAndHits()
		{
			GnutellaPacketProcessor.Packet packet = RoundTrip(new QueryStatusResponse(Id(30), 42));
			QueryStatusResponse back = (QueryStatusResponse)packet.p;
			// The query id travels as the header's DescriptorID as well as in the payload.
			Assert.Equal(Id(30), packet.dh.DescriptorID);
			Assert.Equal(Id(30), back.QueryId);
			Assert.Equal(42, back.Hits);
		}

		[Fact]
		public void PushProxyRequestCarriesServentIdAsDescriptorId()
		{
			GnutellaPacketProcessor.Packet packet = RoundTrip(new PushProxyRequest(Id(50)));
			Assert.IsType<PushProxyRequest>(packet.p);
			Assert.Equal(Id(50), packet.dh.DescriptorID);
			// The request is sent with a TTL of 1.
			Assert.Equal(1, packet.dh.TTL);
		}

		[Fact]
		public void PushProxyAcknowledgementKeepsPort()
		{
			PushProxyAcknowledgement back = (PushProxyAcknowledgement)RoundTrip(new PushProxyAcknowledgement(6348)).p;
			Assert.Equal(6348, back.Port);
			// The payload is the 8-byte vendor message identification plus a 6-byte body.
			Assert.Equal(8 + 6, back.GetRawData().Length);
		}

		[Fact]
		public void ConnectbackRedirectUdpCarriesTheConnectbacksGuidInItsHeadersId()
		{
			ConnectbackUdp connectback = new ConnectbackUdp(6349);
			GnutellaPacketProcessor.Packet packet = RoundTrip(new ConnectbackRedirectUdp(connectback, IPAddress.Parse("10.0.0.9")));
			ConnectbackRedirectUdp back = (ConnectbackRedirectUdp)packet.p;
			Assert.Equal(new IPEndPoint(IPAddress.Parse("10.0.0.9"), 6349), back.IPEndPoint);
			// The redirect's header reuses the connectback's Guid as its DescriptorID, and the
			// parsed payload reports that same Guid.
			Assert.Equal(connectback.Guid, packet.dh.DescriptorID);
			Assert.Equal(connectback.Guid, back.Guid);
		}
		#endregion
	}
}
