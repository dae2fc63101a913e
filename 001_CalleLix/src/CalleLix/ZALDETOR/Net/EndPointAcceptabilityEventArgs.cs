/*
 * Carries the endpoints of a connection attempt, their IPEndPoint views, a reason for the test and
 * a three-state verdict that starts Invalid, letting handlers accept or reject before the caller
 * decides.
 */
using System.Net;

namespace CalleLix.ZALDETOR.Net
{
	/// <summary>
	/// IPEndPoint and some annexes
	/// </summary>
	public class EndPointAcceptabilityEventArgs : EndPoint
	{
		public string TestReason;
		public readonly EndPoint Remote;
		public readonly System.Net.IPEndPoint RemoteIpep;
		public readonly EndPoint Local;
		public readonly System.Net.IPEndPoint LocalIpep;
		private string RejectionReason_p;
		
		/// <summary>
		/// Setting this sets the acceptance to false if not null
		/// </summary>
		public string RejectionReason
		{
			get {return this.RejectionReason_p;}
			set
			{
				this.RejectionReason_p = value;
				// A reason that Stuff.StringHasData reports as having data rejects; any other
				// value sets True, so clearing the reason re-accepts.
				this.Acceptance = Stuff.StringHasData(value) ? Ternary.False : Ternary.True;
			}
		}
		public Ternary Acceptance = Ternary.Invalid;

		public EndPointAcceptabilityEventArgs(EndPoint remote)
			: this(remote, null)
		{
		}

		public EndPointAcceptabilityEventArgs(EndPoint remote, EndPoint local)
		{
			this.Remote = remote;
			this.Local = local;
			this.RemoteIpep = remote as System.Net.IPEndPoint;
			this.LocalIpep = local as System.Net.IPEndPoint;
		}
	}
}
