/*
 * Splits a byte stream into a list of Gnutella packets, each a descriptor header paired with a
 * payload object chosen by the header's type. A BufferOffset is wrapped as a one-chunk
 * ChunkyStream, so both inputs go through the same stream parser. That parser reads a fixed-length
 * header, checks its payload length, reads exactly that many bytes and builds the matching
 * payload, repeating until the stream ends between packets. Any exception stops parsing and is
 * appended as an exception-only packet, so callers get every packet parsed before the failure plus
 * the error as the last item.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Streams;

namespace CalleLix.Swapper.P2PStack
{
    public sealed class GnutellaPacketProcessor
    {
        private GnutellaPacketProcessor()
        {
        }

        /// <summary>
        /// Holds either a header and payload pair or, when parsing failed, only the exception; the
        /// fields not used are null.
        /// </summary>
        public class Packet
        {
            public readonly DescriptorHeader dh;
            public readonly Payload p;
            public readonly Exception ex;

            /// <summary>
            /// Copies the header bytes and then the payload bytes into one new array, so a header
            /// of H bytes and a payload of L bytes give H+L bytes with the payload starting at
            /// index H; only usable on header-and-payload packets.
            /// </summary>
            public byte[] ToArray()
            {
                var r = new byte[dh.GetRawData().Length + p.GetRawData().Length];
                dh.GetRawData().CopyTo(r, 0);
                p.GetRawData().CopyTo(r, dh.GetRawData().Length);
                return r;
            }

            public Packet(DescriptorHeader dh, Payload p)
            {
                this.dh = dh;
                this.p = p;
                this.ex = null;
            }

            public Packet(Exception ex)
            {
                this.ex = ex;
                this.dh = null;
                this.p = null;
            }
        }

        /// <summary>
        /// Gives the same result as the Stream overload.
        /// </summary>
        public static IList Parse(BufferOffset bo)
        {
            var chunks = new ChunkyStream.IChunk[1];
            chunks[0] = new ChunkyStream.ChunkBufferOffset(bo);
            var cs = new ChunkyStream(chunks);
            return Parse((System.IO.Stream)cs);
        }

        /// <summary>
        /// Reads until buf is full or the stream ends, and answers how many bytes came.
        /// </summary>
        private static int ReadUntilFull(System.IO.Stream st, byte[] buf)
        {
            int cnt = 0;
            while (cnt < buf.Length)
            {
                int n = st.Read(buf, cnt, buf.Length - cnt);
                if (n <= 0) break;
                cnt += n;
            }
            return cnt;
        }

        public static IList Parse(System.IO.Stream st)
        {
            var packet_list = new ArrayList();
            try
            {
                while (true)
                {
                    byte[] dh_bytes = new byte[DescriptorHeader.SpecLength];
                    {
                        int cnt = ReadUntilFull(st, dh_bytes);
                        if (cnt == 0) return packet_list; // EOS
                        // Reads go on until the header is whole, so only an end of stream inside
                        // it is reported as incomplete.
                        if (dh_bytes.Length != cnt) throw new P2PStackException("Incomplete Descriptor Header");
                    }
                    var dh = new DescriptorHeader(dh_bytes, false);
                    var pll = dh.PayloadLength;
                    // Checking the length before allocating keeps a corrupt header from requesting
                    // a negative or oversized array.
                    if (pll < 0 || pll > ConnectionGnutellaGnet.Vs.PayloadLengthMax) throw new P2PStackException(string.Format("Invalid payload length = {0}", pll));
                    byte[] p_bytes = new byte[pll];
                    {
                        int cnt = ReadUntilFull(st, p_bytes);
                        // With a zero length nothing is read, and cnt 0 equals the array length,
                        // so empty payloads pass.
                        if (p_bytes.Length != cnt) throw new P2PStackException("Incomplete Packet");
                    }
                    Payload p = null;
                    switch (dh.Type)
                    {
                        case DescriptorHeader.PayloadDescriptor.Ping: p = new Ping(p_bytes); break;
                        case DescriptorHeader.PayloadDescriptor.Pong: p = new Pong(Pong.PongSource.GnutellaPong, p_bytes); break;
                        case DescriptorHeader.PayloadDescriptor.Query: p = new Query(p_bytes); break;
                        case DescriptorHeader.PayloadDescriptor.QueryHit: p = new QueryHit(p_bytes); break;
                        case DescriptorHeader.PayloadDescriptor.Bye: p = new Bye(p_bytes); break;
                        case DescriptorHeader.PayloadDescriptor.Route: p = new Route(p_bytes); break;
                        case DescriptorHeader.PayloadDescriptor.Push: p = new Push(p_bytes); break;
                        // Vendor messages also receive the header, unlike the other payload types.
                        case DescriptorHeader.PayloadDescriptor.VendorMessage: p = VendorMessages.VendorMessage.Create(dh, p_bytes); break;
                        default: throw new P2PStackException("Unknown packet type");
                    }
                    // Only VendorMessage.Create can yield null here; that packet is dropped and
                    // parsing goes on with the next header.
                    if (p == null) continue;
                    if (!p.Validate()) throw new P2PStackException("Failure validating packet");
                    packet_list.Add(new Packet(dh, p));
                }
            }
            catch (Exception e)
            {
                // Errors from the stream, the checks above or the payload constructors all end
                // here as the final entry.
                packet_list.Add(new Packet(e));
                return packet_list;
            }
        }
    }
}
