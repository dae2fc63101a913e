/*
 * Service ping vendor message with an empty payload: CreateProc wraps received bytes, and the
 * public constructor builds an outgoing message.
 */
namespace CalleLix.Swapper.P2PStack.VendorMessages
{
	/// <summary>
	/// Summary description for ServicePing.
	/// </summary>
	public class ServicePing : VendorMessage
	{
		public static readonly Identification Id;
		public static VendorMessage CreateProc(DescriptorHeader dh, byte[] bRaw) {return new ServicePing(bRaw);}
		private ServicePing(byte[] bRaw) : base(bRaw){}
		public ServicePing() : base(Id,0){}
	}
}
