/*
 * Holds a Pong payload: a 14-byte fixed block (port, IPv4 address, shared file count, shared
 * kilobytes) followed by optional extensions. The typed properties read and write straight through
 * to bRaw, and the endpoint is also cached in a field. Alongside the wire data the object keeps
 * local bookkeeping: where it came from, connect attempt and success counts, and a last-touched
 * tick count. PongList uses that bookkeeping to merge duplicates and to rank candidates.
 * Validation rejects unset addresses, ports 0 and 80, and very large file counts.
 */
using System;
using System.Collections;
using System.Net;
using System.Text;

using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.Extensions;

namespace CalleLix.Swapper.P2PStack
{
    public class Pong : Payload
    {
        /// <summary>
        /// Byte offsets into bRaw. The port takes 2 bytes and the address 4, and each count takes 4
        /// bytes, so extensions begin at 14, which equals SpecLength.
        /// </summary>
        protected sealed class Offsets
        {
            public const int Port = 0;
            public const int Addr = 2;
            public const int NumSharedFiles = 6;
            public const int NumSharedKBytes = 10;
            public const int Extensions = 14;
            private Offsets() { }
        }
        public const int SpecLength = 14;
        public static long TotalCreated;
        public enum PongSource
        {
            Incoming,
            Us,
            GnutellaPong,
            GnutellaConnectionHeader,
            GWebCache,
            User,
            PersistantCache,
        }
        /// <summary>
        /// Local metadata, not part of the wire bytes. PongList ranks pongs by this value.
        /// </summary>
        public PongSource Source;

        protected override ICollection ExtensionsGet()
        {
            // Only bytes past the 14-byte fixed block are parsed as extensions, so a body of
            // exactly SpecLength has none.
            if (bRaw.Length > Pong.SpecLength)
            {
                BufferOffset bo = new BufferOffset(bRaw);
                bo.Advance(Pong.SpecLength);
                return ExtensionBase.LoadMany(bo, "Pong");
            }
            else return Stuff.Empty.listEmpty;
        }

        public override string ToString()
        {
            System.Text.StringBuilder sb = new StringBuilder();
            sb.Append("<Pong");
            sb.AppendFormat(" Source=\"{0}\"", Source);
            sb.AppendFormat(" NumSharedFiles=\"{0}\" NumSharedKBytes=\"{1}\" ", NumSharedFiles, NumSharedKBytes);
            sb.AppendFormat(" EndPoint=\"{0}\"", Format.Host(this.IPEndPoint));
            sb.AppendFormat(" ConnectAttempts=\"{0}\"", ConnectAttempts);
            if(Extensions.Count>0)
            {
                sb.Append(">\n");
                sb.Append(Format.Indent(ExtensionBase.PrintMany(Extensions)));
                sb.Append("\n</Pong>");
            }
            else
            {
                sb.Append(" />");
            }
            return sb.ToString();
        }

        public int NumSharedFiles
        {
            get { return Raw.ReadInt32FromBuf(bRaw, Offsets.NumSharedFiles); }
            set { Raw.WriteInt32ToBuf(bRaw, Offsets.NumSharedFiles, value); }
        }

        public int NumSharedKBytes
        {
            get { return Raw.ReadInt32FromBuf(bRaw, Offsets.NumSharedKBytes); }
            set { Raw.WriteInt32ToBuf(bRaw, Offsets.NumSharedKBytes, value); }
        }

        /// <summary>
        /// Connection bookkeeping kept outside bRaw. Merge adds these counts together and takes the
        /// later tick values.
        /// </summary>
        public int tcConnectAttempt = 0;
        public int ConnectAttempts = 0;
        public int ConnectSuccesses = 0;

        /// <summary>
        /// Set once, at construction, to the current TickCount. PongList sorts on it when trimming
        /// and gives extra points when it is under a minute old.
        /// </summary>
        public int tcTouched = Environment.TickCount;

        private IPEndPoint ipEndPoint = null;

        public IPEndPoint IPEndPoint
        {
            get
            {
                // The endpoint is decoded from bRaw on first read only. Writing bRaw directly
                // afterwards would not refresh this cached value.
                if (null == ipEndPoint)
                {
                    ipEndPoint = ServentGnutella.ReadGnutellaFormattedIPEndPoint(bRaw, Offsets.Addr, Offsets.Port);
                }
                return ipEndPoint;
            }
            set
            {
                ipEndPoint = value;
                // The setter updates the cache and the buffer together, so later reads agree with
                // the bytes.
                ServentGnutella.WriteGnutellaFormattedIPEndPoint(value, bRaw, Offsets.Addr, Offsets.Port);
            }
        }

        public override DescriptorHeader.PayloadDescriptor GetDescriptor()
        {
            return DescriptorHeader.PayloadDescriptor.Pong;
        }

        public static readonly Pong[] NoPongs = new Pong[0];

        public Pong(PongSource source, byte[] bRaw)
        {
            System.Threading.Interlocked.Increment(ref TotalCreated);
            // The caller's array is kept by reference, not copied, so the numeric setters write
            // into that same array.
            this.bRaw = bRaw;
            this.Source = source;
        }

        string vendorCode;
        internal string VendorCode
        {
            get
            {
                if (null == this.vendorCode)
                {
                    ExtensionDataVC edvc = (ExtensionDataVC)ExtensionBase.FindData(this.Extensions, ExtensionDataVC.ID);
                    // The lookup runs once. A pong without the vendor extension caches "????", so
                    // later calls skip the search.
                    this.vendorCode = null == edvc ? "????" : edvc.VendorCode;
                }
                return this.vendorCode;
            }
        }

        public Pong(PongSource source, IPAddress Addr, int Port, int NumSharedFiles, int NumSharedKBytes, BufferOffset boExtensions) :
            this(source, new IPEndPoint(Addr, Port), NumSharedFiles, NumSharedKBytes, boExtensions)
        {
        }

        public Pong(PongSource source, IPEndPoint ipep, int NumSharedFiles, int NumSharedKBytes, BufferOffset boExtensions)
        {
            System.Threading.Interlocked.Increment(ref TotalCreated);
            // The buffer is sized for the fixed block plus any extension bytes. The extensions are
            // copied in at offset 14 before the fixed fields are filled.
            this.bRaw = new byte[Pong.SpecLength + (null == boExtensions ? 0 : boExtensions.size)];
            if (null != boExtensions) boExtensions.CopyTo(this.bRaw, Pong.SpecLength);
            this.IPEndPoint = ipep;
            this.NumSharedFiles = NumSharedFiles;
            this.NumSharedKBytes = NumSharedKBytes;
            this.Source = source;
        }

        protected override bool Validate2()
        {
            // Port 0 and port 80 are both rejected, and so is an address that Stuff reports as
            // uninitialised. A file count of 0x3FFFFFFF or more also fails.
            int p = IPEndPoint.Port;
            return
Stuff.IsIpAddressInitialized(IPEndPoint.Address) &&
0 != p && 80 != p &&
NumSharedFiles < 0x3FFFFFFF &&
 base.Validate2();
        }

        internal void Merge(Pong p)
        {
            // Merging a pong with itself would double its counters, so that case is skipped.
            if (p != this)
            {
                // Source and the share counts come from whichever pong has the later tcCreated.
                // Attempt and success counts are summed, and tick values keep the maximum.
                if (p.tcCreated > this.tcCreated)
                {
                    Source = p.Source;
                    NumSharedFiles = p.NumSharedFiles;
                    NumSharedKBytes = p.NumSharedKBytes;
                }

                ConnectSuccesses += p.ConnectSuccesses;
                tcConnectAttempt = Math.Max(tcConnectAttempt, p.tcConnectAttempt);
                this.tcTouched = Math.Max(this.tcTouched, p.tcTouched);
                ConnectAttempts += p.ConnectAttempts;
            }
        }

        public string HostName
        {
            get { return ZALDETOR.Format.Host(this.IPEndPoint); }
        }

        public int MachineServiceID()
        {
            // This is the key PongList uses to detect duplicate hosts.
            return global::CalleLix.Swapper.P2PStack.MachineServiceID.IDFromIPEP(IPEndPoint);
        }
    }
}
