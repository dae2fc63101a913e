/*
 * ConnectbackUdp is a vendor message carrying a port and a random 16-byte token, used to check
 * whether a peer can reach us over UDP. The sender builds it with a port, records the token with
 * TrackConnectionbackSends, and sends it. The receiving side calls PhoneHome, which sends a ping
 * header built from the token to our address at that port. When a 16-byte datagram arrives,
 * TrackPossibleConnectionbackReceipts matches it against the recorded tokens, counts a hit and
 * forgets the token.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Crypto;
using CalleLix.ZALDETOR.Caching;

namespace CalleLix.Swapper.P2PStack.VendorMessages
{
	public class ConnectbackUdp: ConnectbackBase
	{
        public static readonly VendorMessage.Identification Id = new VendorMessage.Identification("GTKG", 7, 2);
        /// <summary>
        /// Shared by all instances; maps the token's Base16 text to the port it was sent for, so a
        /// receipt can be reported per port.
        /// </summary>
        private static readonly ICache sendTickCountByGuid = CacheFactory.Create("foo", 60 * 1000);

        class TrackingBreadCrumb
        {
            public int Port;
            public readonly int CreatedAt=Environment.TickCount;
            public TrackingBreadCrumb(int port)
            {
                this.Port = port;
            }
        }

        /// <summary>
        /// The send is asynchronous with no callback, so this returns before anything is sent.
        /// </summary>
        public void PhoneHome(System.Net.Sockets.Socket s, IPAddress ipaddr)
        {
            DescriptorHeader dh = Ping.InstanceNoExtensions().GenerateHeader(Guid, 1);
            byte[] buffer = dh.GetRawData();
            s.BeginSendTo(buffer, 0, buffer.Length, SocketFlags.None, new IPEndPoint(ipaddr, Port), null, null);
        }

        public static VendorMessage CreateProc(DescriptorHeader dh, byte[] bRaw)
        {
            return new ConnectbackUdp(bRaw);
        }

        ConnectbackUdp(byte[] bRaw): base(bRaw)
        {
        }

		/// <summary>
		/// The payload is 2 bytes of port plus 16 bytes of token.
		/// </summary>
		public ConnectbackUdp(int port): base(Id, 2+16)
		{
			this.Port = port;
            this.Guid = Salt.CreateRandomBuf(16);
		}

        /// <summary>
        /// The port sits at bytes 8–9 of the raw buffer and the token at bytes 10–25.
        /// </summary>
        protected override int OffsetPort
        {
            get { return 8; }
        }
        protected override int OffsetGuid
        {
            get { return this.OffsetPort + 2; }
        }


        /// <summary>
        /// The argument is ignored, so the header's descriptor ID is always this message's token.
        /// </summary>
        public override DescriptorHeader GenerateHeader(byte[] DescriptorID)
        {
            return base.GenerateHeader(this.Guid);
        }


        /// <summary>
        /// Only data of exactly 16 bytes is looked up. Because a match removes its entry, a
        /// repeated receipt of the same token returns false the second time.
        /// </summary>
        public static bool TrackPossibleConnectionbackReceipts(IPEndPoint ipepFrom, BufferOffset data)
        {
            if (null != data && 16 == data.size)
            {
                string key=Base16.Encode(data.buffer, data.offset, data.size, false);
                object oTB;
                if (sendTickCountByGuid.Find(key, out oTB))
                {
                    TrackingBreadCrumb tb = (TrackingBreadCrumb)oTB;
                    Payload.Vs.Stats.Increment(string.Format("ConnectbackUdp matching receipts (port={0})", tb.Port));
                    sendTickCountByGuid.Remove(key);
                    return true;
                }
            }
            return false;
        }

        public static void TrackConnectionbackSends(IPEndPoint ipepTo, ConnectbackUdp cu)
        {
            sendTickCountByGuid.Add(Base16.Encode(cu.Guid,0,cu.Guid.Length,false), new TrackingBreadCrumb(cu.Port));
            Payload.Vs.Stats.Increment(string.Format("ConnectbackUdp sends (port={0})", cu.Port));
        }
    }
}
