using System;
using System.Collections;
using System.Net;
using System.Threading;

using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.Extensions;

namespace CalleLix.Swapper.P2PStack.TransferStuff
{
	/// <summary>
	/// One remote source of a transfer: the uri the file is fetched from, what the source said about
	/// it (name, size, file index, vendor, servent id, push route), how often it was tried, and the
	/// spans downloaded from it. A hit made for an upload (ConnectionWebserver) stands for the peer
	/// that fetches from us and is not in the transfer's HitList.
	/// </summary>
	public class Hit
	{
		/// <summary>
		/// Valid hits are tried; a Killed hit is never tried again. Good and Ok are other names of
		/// Valid.
		/// </summary>
		public enum State
		{
			Valid,
			Killed,
			Good = Valid,
			Ok = Valid,
		}

		private static readonly IPEndPoint[] NoProxies = new IPEndPoint[0];

		public Transfer transfer;
		public State state = State.Valid;
		public string Name;
		public long Size = -1;
		/// <summary>
		/// -1 when the source gave no index.
		/// </summary>
		public int FileIndex = -1;
		public string VendorCode;
		/// <summary>
		/// The user agent the source answered with.
		/// </summary>
		public string Server;
		/// <summary>
		/// The source is firewalled and can only be reached by a push (through PushProxies when it
		/// named some).
		/// </summary>
		public bool Push;
		public IPEndPoint[] PushProxies = NoProxies;
		public byte[] ServentID;
		public DateTime dtDiscovered = DateTime.UtcNow;
		/// <summary>
		/// Time (UTC) of the last attempt on this source.
		/// </summary>
		public DateTime LastAction = DateTime.MinValue;
		public int tcLastConnectAttempt;
		public int tcEarliestPossibleRetryAttempt;
		public int AttemptsPush;
		public readonly ArrayList SpanList = new ArrayList();
		/// <summary>
		/// The download-mesh entry this hit was made from, or null.
		/// </summary>
		internal Mesh mesh;
		private readonly object proxyLock = new object();

		public Hit()
		{
		}

		/// <summary>
		/// A hit for a peer that downloads the transfer from us; the uri names the peer.
		/// </summary>
		public Hit(Transfer transfer, string userAgent, IPEndPoint remote)
		{
			if (transfer == null) throw new ArgumentNullException("transfer");
			if (remote == null) throw new ArgumentNullException("remote");
			this.transfer = transfer;
			this.Server = userAgent;
			this.Name = transfer.Name;
			this.Size = transfer.Size;
			this.uri_s = new UriBuilder(Uri.UriSchemeHttp, remote.Address.ToString(), remote.Port).Uri.ToString();
		}

		#region uri
		private string uri_s_p;
		private Uri uri_p;
		public string uri_s
		{
			get
			{
				return uri_s_p;
			}
			set
			{
				uri_s_p = value;
				uri_p = null;
			}
		}

		public Uri uri
		{
			get
			{
				Uri u = uri_p;
				if (u == null && uri_s_p != null)
				{
					u = new Uri(uri_s_p);
					uri_p = u;
				}
				return u;
			}
		}

		public bool IsSameServer(Hit hit)
		{
			if (hit == null) return false;
			Uri u1 = this.uri;
			Uri u2 = hit.uri;
			if (u1 == null || u2 == null) return false;
			return u1.Port == u2.Port && 0 == string.Compare(u1.Host, u2.Host, true);
		}

		/// <summary>
		/// The same number ConnectionDownload reports for the remote machine: the address hash for
		/// an IP host, otherwise the hash of the host name.
		/// </summary>
		public int RemoteMachineID
		{
			get
			{
				IPAddress a;
				if (IPAddress.TryParse(uri.Host, out a)) return Connection.RemoteMachineIDFromAddr(a);
				return uri.Host.ToLowerInvariant().GetHashCode();
			}
		}

		public string RemoteMachineServiceIDReadable
		{
			get
			{
				return Format.Host(uri.Host, Stuff.Empty.addrZero, uri.Port, false);
			}
		}
		#endregion

		public string[] Urns
		{
			get
			{
				return transfer != null ? transfer.Urns : Stuff.Empty.StringArray;
			}
		}

		#region Errors
		private string ErrorMessage_p;
		/// <summary>
		/// Set by a failed attempt; NewAttempt clears it.
		/// </summary>
		public string ErrorMessage
		{
			get
			{
				return ErrorMessage_p;
			}
			set
			{
				ErrorMessage_p = value;
			}
		}

		public bool Error
		{
			get
			{
				return State.Valid != state || null != ErrorMessage_p;
			}
		}

		/// <summary>
		/// A location learnt from the download mesh that never answered and never gave data is
		/// killed, when DownloadMesh.Vs.KillIfNoWebResponse is on, and its mesh entry marked bad.
		/// </summary>
		public void KillIfMeshedAndHasntConnected()
		{
			if (mesh == null || !DownloadMesh.Vs.KillIfNoWebResponse || BytesDownloaded > 0) return;
			state = State.Killed;
			ErrorMessage = DownloadMesh.Vs.KilledBecauseNoWebResponse;
			mesh.Bad = true;
		}
		#endregion

		#region Attempts
		private int Attempts_p;
		private int AttemptsThisSession_p;

		/// <summary>
		/// Attempts over all sessions; AttemptsThisSession counts since the program started.
		/// </summary>
		public int Attempts
		{
			get
			{
				return Attempts_p;
			}
		}

		public int Attempts_FORSERIALIZATION_ONLY
		{
			set
			{
				Attempts_p = value;
			}
		}

		public int AttemptsThisSession
		{
			get
			{
				return AttemptsThisSession_p;
			}
		}

		/// <summary>
		/// Called when a request to the source starts: counts it (for the transfer too), clears the
		/// last error and stamps the attempt time.
		/// </summary>
		public void NewAttempt()
		{
			Interlocked.Increment(ref Attempts_p);
			Interlocked.Increment(ref AttemptsThisSession_p);
			if (transfer != null) Interlocked.Increment(ref transfer.attemptsThisSession);
			ErrorMessage = null;
			tcLastConnectAttempt = Environment.TickCount;
			LastAction = DateTime.UtcNow;
		}
		#endregion

		#region Spans
		public Span[] Spans
		{
			get
			{
				lock (SpanList.SyncRoot)
				{
					return (Span[])SpanList.ToArray(typeof(Span));
				}
			}
		}

		public int ActiveSpans
		{
			get
			{
				int n = 0;
				foreach (Span s in Spans) n += s.Active ? 1 : 0;
				return n;
			}
		}

		/// <summary>
		/// Bytes from this source that are still good (spans without a failed check).
		/// </summary>
		public long BytesDownloaded
		{
			get
			{
				long n = 0;
				foreach (Span s in Spans) n += s.Error ? 0 : s.bytesProcessed;
				return n;
			}
		}

		/// <summary>
		/// All bytes this source delivered, good or not.
		/// </summary>
		public long bytesProcessed
		{
			get
			{
				long n = 0;
				foreach (Span s in Spans) n += s.bytesProcessed;
				return n;
			}
		}
		#endregion

		#region Push proxies
		/// <summary>
		/// Asks each push proxy of the source to send it a push naming local; a proxy that refuses
		/// is dropped from PushProxies.
		/// </summary>
		public void PushProxiesQueueRequests(IPEndPoint local)
		{
			if (local == null) throw new ArgumentNullException("local");
			if (ServentID == null) return;
			foreach (IPEndPoint proxy in PushProxies)
			{
				ExtensionDataPush.PushProxyRequestArgs a = new ExtensionDataPush.PushProxyRequestArgs();
				a.ServentId = ServentID;
				a.LocalHost = local;
				a.RemoteHost = proxy;
				a.UserData = this;
				a.result = new ExtensionDataPush.PushProxyResultDelegate(PushProxyResult);
				ExtensionDataPush.QueueRequest(a);
			}
		}

		private void PushProxyResult(ExtensionDataPush.PushProxyResultArgs e)
		{
			if (e.Good) return;
			lock (proxyLock)
			{
				ArrayList l = new ArrayList(PushProxies);
				l.Remove(e.req.RemoteHost);
				PushProxies = (IPEndPoint[])l.ToArray(typeof(IPEndPoint));
			}
		}
		#endregion
	}
}
