/*
 * OobQueryHitAck and OobQueryHitAvailable are vendor messages tied to a query through the base
 * class's 16-byte QueryId. Each has a one-byte payload at raw byte 8 and is valid only at a total
 * length of 9. In an OobQueryHitAck that byte is the number of packets requested. In an
 * OobQueryHitAvailable it is the number of hits on offer. Parsed messages take their QueryId from
 * the header's descriptor ID, and built ones take it from the caller.
 */
using System;

using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.VendorMessages
{
    public class OobQueryHitAck : QueryStatusRequestResponseBase
    {
        protected const int SpecLength = 9;

        public static readonly VendorMessage.Identification Id = new VendorMessage.Identification("LIME", 11, 1);

        public override void PersistAttributeValuePairs(System.Xml.XmlTextWriter w)
        {
            base.PersistAttributeValuePairs(w);
            w.WriteAttributeString("PacketsRequested", this.PacketsRequested.ToString());
        }
        
        public static VendorMessage CreateProc(DescriptorHeader dh, byte[] bRaw)
        {
            // Parsed messages need the header because the query ID comes from its DescriptorID,
            // not from the payload.
            return new OobQueryHitAck(dh, bRaw);
        }
        OobQueryHitAck(DescriptorHeader dh, byte[] bRaw) : base(dh, bRaw)
        { }
        public OobQueryHitAck(byte[] QueryId, byte packetsRequested)
            : base(Id, 1, QueryId)
        {
            this.PacketsRequested = packetsRequested;
        }

        protected override bool Validate2() { return base.Validate2() && this.bRaw.Length == SpecLength; }

        protected sealed class Offsets2
        {
            public const int PacketsRequested = 8;

            private Offsets2() { }
        }

        public byte PacketsRequested
        {
            get { return this.bRaw[Offsets2.PacketsRequested]; }
            set { this.bRaw[Offsets2.PacketsRequested] = value; }
        }
    }

    public class OobQueryHitAvailable : QueryStatusRequestResponseBase
    {
        public const bool OobQueryHitsOn = true;
        protected const int SpecLength = 9;

        public static readonly VendorMessage.Identification Id = new VendorMessage.Identification("LIME", 12, 1);

        public override void PersistAttributeValuePairs(System.Xml.XmlTextWriter w)
        {
            base.PersistAttributeValuePairs(w);
            w.WriteAttributeString("HitCount", this.HitCount.ToString());
        }

        public static VendorMessage CreateProc(DescriptorHeader dh, byte[] bRaw)
        {
            return new OobQueryHitAvailable(dh, bRaw);
        }

        OobQueryHitAvailable(DescriptorHeader dh, byte[] bRaw)
            : base(dh, bRaw)
        {
        }
        /// <summary>
        /// The hit count is stored in a single byte, so it passes through the clamping setter
        /// below.
        /// </summary>
        public OobQueryHitAvailable(byte[] QueryId, int hitCount)
            : base(Id, 1, QueryId)
        {
            this.HitCount = hitCount;
        }

        protected override bool Validate2() { return base.Validate2() && this.bRaw.Length == SpecLength; }

        protected sealed class Offsets2
        {
            public const int HitCount = 8;

            private Offsets2() { }
        }

        public int HitCount
        {
            get { return this.bRaw[Offsets2.HitCount]; }
            // Counts above 255 are cut to 255; for example, 300 is stored as 255. Math.Min does
            // not raise a negative value, so -1 reaches the unchecked byte cast and is stored as
            // 255.
            set { this.bRaw[Offsets2.HitCount] = (byte) Math.Min(255,value); }
        }
    }
}
