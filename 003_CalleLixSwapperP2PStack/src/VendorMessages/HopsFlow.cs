/*
 * HopsFlow is a vendor message whose one-byte payload is a maximum hop count. The count is read
 * and written in place at raw byte 8.
 */
namespace CalleLix.Swapper.P2PStack.VendorMessages
{
    public class HopsFlow : VendorMessage
    {
        protected const int SpecLength = 9;

        public static readonly VendorMessage.Identification Id = new VendorMessage.Identification("BEAR", 4, 1);

        public override void PersistAttributeValuePairs(System.Xml.XmlTextWriter w)
        {
            base.PersistAttributeValuePairs(w);
            w.WriteAttributeString("MaxHops", this.MaxHops.ToString());
        }

        public static VendorMessage CreateProc(DescriptorHeader dh, byte[] bRaw)
        {
            return new HopsFlow(bRaw);
        }

        HopsFlow(byte[] bRaw) : base(bRaw)
        { }

        public HopsFlow()
            : base(HopsFlow.Id, 1)
        { }

        /// <summary>
        /// A valid message is exactly 9 bytes: 8 bytes before the payload plus the one hop-count
        /// byte.
        /// </summary>
        protected override bool Validate2() { return base.Validate2() && this.bRaw.Length == SpecLength; }

        protected sealed class Offsets2
        {
            public const int MaxHops = 8;

            private Offsets2() { }
        };

        public byte MaxHops { get { return this.bRaw[Offsets2.MaxHops]; } set { this.bRaw[Offsets2.MaxHops] = value; } }
    }
}
