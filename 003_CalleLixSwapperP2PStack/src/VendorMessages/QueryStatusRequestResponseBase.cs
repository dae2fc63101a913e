/*
 * QueryStatusRequestResponseBase holds the 16-byte query ID for a vendor message and uses it as
 * the descriptor ID of any header it generates. The ID also appears in the XML attributes as
 * Base16 text.
 */
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.VendorMessages
{
    public abstract class QueryStatusRequestResponseBase : VendorMessage
    {
        private byte[] queryId;
        protected QueryStatusRequestResponseBase(DescriptorHeader dh, byte[] bRaw) : base(bRaw)
        {
            // This assignment goes through the validating setter, so a header whose descriptor ID
            // is not 16 bytes makes parsing throw.
            this.QueryId = dh.DescriptorID;
        }
        protected QueryStatusRequestResponseBase(VendorMessage.Identification id, int payloadLength, byte[] queryId)
            : base(id, payloadLength)
        {
            // This writes the field directly, so the 16-byte check in the setter does not run
            // here.
            this.queryId = queryId;
        }

        public byte[] QueryId
        {
            get { return queryId; }
            set 
            {
                if (value == null || value.Length != 16) { throw new P2PStackException("Invalid QueryId"); }
                queryId = value; }
        }

        public override DescriptorHeader GenerateHeader(byte[] DescriptorID)
        {
            // The DescriptorID argument is ignored, so the header always carries the query ID.
            return base.GenerateHeader(QueryId);
        }

        public override void PersistAttributeValuePairs(System.Xml.XmlTextWriter w)
        {
            base.PersistAttributeValuePairs(w);
            w.WriteAttributeString("QueryDescriptorId", Base16.Encode(this.QueryId));
        }
    }
}
