/*
 * Runs one shared Gnutella "connection" over the servent's UDP socket and, when present, its
 * multicast socket, rather than over one peer link. The constructor subscribes IncomingData to
 * both sockets; each datagram is split into Gnutella packets and dispatched by payload type.
 * Queries are answered by the servent and relayed to active peers. Pings get the servent's own
 * pong, and out-of-band hit offers get an acknowledgement, both sent back on the socket the
 * datagram arrived on. Each query's descriptor ID is stored with the sender's endpoint, so that
 * SendPacket(spi) can later route a reply for that descriptor back over UDP to that endpoint.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Net;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Net;
using CalleLix.Swapper.P2PStack.VendorMessages;

namespace CalleLix.Swapper.P2PStack
{
	public class ConnectionGnutellaGuess : Connection, IConnectionGnutella
	{
		protected readonly ServentGnutella serventGnutella;
		/// <summary>
		/// Sends go through the servent manager's shared UDP server socket, never a socket owned by
		/// this object.
		/// </summary>
		protected Socket s
		{
			get
			{
				return serventManager.ServerUdp.TheSocket;
			}
		}

		[FieldApplicatorField("Message")]
		public override string Message
		{
			get
			{
				return "GUESS";
			}
		}
		/// <summary>
		/// With no single remote peer, the machine and service IDs are both 0 and the readable ID
		/// is a wildcard.
		/// </summary>
		public override int RemoteMachineID
		{
			get
			{
				return 0;
			}
		}
		public override int RemoteMachineServiceID
		{
			get
			{
				return 0;
			}
		}
		public override string RemoteMachineServiceIDReadable
		{
			get
			{
				return "*.*";
			}
		}

		/// <summary>
		/// Never closes anything: the request is only logged and false is returned, so the shared
		/// UDP listener stays subscribed.
		/// </summary>
		public override bool Close(string dbgmsg)
		{
			WriteLine(string.Format("Wanted to close the ConnectionGnutellaGuess: {0}",dbgmsg));
			return false;
		}
		public int RelayHeaderDelta=-1;
		/// <summary>
		/// Per-connection cache mapping descriptor IDs to this connection plus the sender's
		/// endpoint; it is filled by incoming queries and read by SendPacket(spi).
		/// </summary>
		protected readonly DescriptorIdList DescriptorIdCache = new DescriptorIdList();
		public ConnectionGnutellaGuess(ServentGnutella serventGnutella, Stats statsServent) : base(serventGnutella, serventGnutella.connections, new Stats(statsServent))
		{
			this.type = Type.Gnutella;
			this.origin = Origin.Out;
			this.serventGnutella = serventGnutella;
			this.ActiveConnection=true;
			this.serventManager.ServerUdp.IncomingData += new SocketServerUdp.IncomingDataEventHandler(IncomingData);
			if (null!=serventManager.ServerMulticast)
				this.serventManager.ServerMulticast.IncomingData += new SocketServerUdp.IncomingDataEventHandler(IncomingData);
		}
		protected void IncomingData(object sender, SocketServerUdp.IncomingDataEventArgs args)
		{
			if (null == args)
				throw new ArgumentNullException("args");
			// An empty datagram is ignored, and so is one that connect-back tracking claims as a
			// receipt.
			if (0==args.boData.size)
				return;
			if (VendorMessages.ConnectbackUdp.TrackPossibleConnectionbackReceipts((IPEndPoint)args.ep, args.boData))
				return;

			IPEndPoint	epPeerTarget = (IPEndPoint)args.ep;
			BufferOffset boData = args.boData;
			SocketServerUdp	ssu = (SocketServerUdp)sender;
			// Multicast only when the datagram came from the multicast server and that server is
			// not also the plain UDP server.
			bool IsMulticast = ssu==serventManager.ServerMulticast && ssu!=serventManager.ServerUdp;

			int tc = Environment.TickCount;
			IList alPackets = GnutellaPacketProcessor.Parse(boData);
			stats.Increment("UDP Incoming Packets", alPackets.Count, tc);

			for (int iPacket=0; iPacket<alPackets.Count; ++iPacket)
			{
				GnutellaPacketProcessor.Packet dgp = (GnutellaPacketProcessor.Packet)alPackets[iPacket];
				// A packet that failed to parse ends handling of the whole datagram, so later
				// packets in it are not processed.
				if (null != dgp.ex)
					return;
				GnutellaPacketProcessor.Packet dgpReturn = null;
				Connection cOriginator = serventGnutella.DescriptorIdCache.FindOriginator(dgp.dh.DescriptorIDBasePtr);

				if (dgp.p is Query)
				{
					// Recording the sender's endpoint first lets a hit for this query be routed
					// back through SendPacket(spi).
					DescriptorIdCache.Add(dgp.dh.DescriptorIDBasePtr,this,epPeerTarget);
					// The last flag is true only for a multicast query with Hops+TTL == 1, e.g.
					// Hops 0 and TTL 1 as first sent.
					serventGnutella.ReceivedQuery(this, dgp.dh, dgp.p.GetRawData(), cOriginator, RelayHeaderDelta, IsMulticast && dgp.dh.Hops+dgp.dh.TTL==1);
					DescriptorHeader dhRelay = dgp.dh.RelayHeader(RelayHeaderDelta);
					if (null != dhRelay && serventGnutella.IsUltraPeer)
					{
						// Relayed queries get TTL 1, so they reach only the directly connected
						// active peers and go no further.
						dhRelay.TTL = 1;
						serventGnutella.SendDataToActivePeers(dhRelay, dgp.p, this, false);
					}
				}
				else if (dgp.p is Ping)
				{
					Pong	p = serventGnutella.GetMyPong(IsMulticast);
					DescriptorHeader dh = p.GenerateReturnHeader(dgp.dh);
					dgpReturn = new GnutellaPacketProcessor.Packet(dh, p);
				}
				else if (dgp.p is QueryHit)
				{
					serventGnutella.ReceivedQueryHit(this, dgp.dh, dgp.p.GetRawData(), cOriginator, RelayHeaderDelta);
				}
				else if (dgp.p is OobQueryHitAvailable)
				{
					serventGnutella.TraceTransmittingData(epPeerTarget, csThis, dgp.dh, dgp.p, false, cOriginator);
					OobQueryHitAvailable oha = (OobQueryHitAvailable)VendorMessage.Create(dgp.dh, dgp.p.GetRawData());
					// The acknowledged count is capped at 255 to fit in a byte, e.g. a HitCount of
					// 300 becomes 255.
					OobQueryHitAck ack = new OobQueryHitAck(oha.QueryId, (byte)Math.Min(255, oha.HitCount));
					// The sender's address is whitelisted in the UDP DOS filter, with the
					// servent's configured expiration.
					serventManager.ServerUdp.DOS.AddToWhitelist(ServentGnutella.Vs.WhitelistExpiration, epPeerTarget.Address);
					dgpReturn = new GnutellaPacketProcessor.Packet(ack.GenerateReturnHeader(dgp.dh), ack);
				}
				else if (dgp.p is VendorMessage)
				{
					serventGnutella.ReceivedVendorMessage(this, dgp.dh, dgp.p.GetRawData(), cOriginator);
				}
				else if (dgp.p is Pong)
				{
					serventGnutella.ReceivedPong(this, dgp.dh, (Pong)dgp.p);
				}
				if (null != dgpReturn)
				{
					serventGnutella.TraceTransmittingData(epPeerTarget, csThis, dgpReturn.dh, dgpReturn.p, true, this);
					byte[] bRet = dgpReturn.ToArray();
					// Replies leave through the same socket the request came in on (UDP or
					// multicast), sent asynchronously without a completion callback.
					ssu.TheSocket.BeginSendTo(bRet, 0, bRet.Length, SocketFlags.None, epPeerTarget, null, null);
				}
			}
		}
		public void Flush()
		{
		}

		/// <summary>
		/// The stats counter is bumped only after BeginSendTo starts without throwing; a
		/// SocketException gives null instead of the packet info.
		/// </summary>
		public SendPacketInfo SendPacket(SendPacketInfo spi, EndPoint ep)
		{
			try
			{
				s.BeginSendTo(spi.bAll, 0, spi.bAllLength, SocketFlags.None, ep, null, null);
				stats.Increment(spi.sStat, 1, spi.tcCreated);
				return spi;
			}
			catch (SocketException)
			{
				return null;
			}
		}

		/// <summary>
		/// Returns null unless the descriptor ID was recorded by an earlier incoming query with
		/// both an originating connection and an EndPoint.
		/// </summary>
		public SendPacketInfo SendPacket(SendPacketInfo spi)
		{
			object o;
			Connection c = DescriptorIdCache.FindOriginator(spi.dh.DescriptorIDBasePtr, out o);
			EndPoint ep = o as EndPoint;
			if (null == ep)
				return null;
			if (null == c)
				return null;
			return SendPacket(spi, ep);
		}
	}
}
