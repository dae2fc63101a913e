using System;

namespace CalleLix.Swapper.P2PStack.TransferStuff
{
	/// <summary>
	/// One alternate location of a transfer learnt from the download mesh (X-Alt and
	/// X-Gnutella-Alternate-Location headers): the uri of the file at that host, when it was
	/// learnt, and whether it turned out bad. Bad locations are passed on as X-NAlt.
	/// </summary>
	public class Mesh
	{
		public readonly string uri;
		public readonly DateTime dt;

		private bool Bad_p = false;
		public bool Bad
		{
			get
			{
				return Bad_p;
			}
			set
			{
				Bad_p = value;
			}
		}

		public Mesh(string uri, DateTime dt)
		{
			if (uri == null) throw new ArgumentNullException("uri");
			this.uri = uri;
			this.dt = dt;
		}
	}
}
