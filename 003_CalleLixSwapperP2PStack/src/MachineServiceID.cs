/*
 * Maps a network endpoint to an integer ID by passing it to HashCodes.GetHashCode; the
 * address-and-port overload builds the endpoint first.
 */
using System.Net;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack
{
	public sealed class MachineServiceID
	{
		private MachineServiceID(){}

		public static int IDFromIPEP(IPEndPoint ipep)
		{
			return HashCodes.GetHashCode(ipep);
		}
		public static int IDFromAddrPort(IPAddress addr, int Port)
		{
			return IDFromIPEP(new IPEndPoint(addr, Port));
		}
	}
}
