/*
 * Abstract base for connections whose I/O runs through a SocketSleeve wrapper around a Socket. The
 * sleeve carries a tag holding the connection's wrThis reference, and a single static
 * completion-error handler uses it to find and close the owning connection, so the sleeve's
 * handler does not hold the connection itself. Closing or disposing the connection also closes the
 * sleeve. The remote endpoint is read from the sleeve, falling back to the stored ipepRemote. Once
 * the connection turns Active, a reverse DNS lookup is queued; its callback stores the host name
 * and calls the ResolveRemoteHostCb2 hook.
 */
using System;
using System.Net.Sockets;
using System.Net;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using System.Text;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Net;

namespace CalleLix.Swapper.P2PStack
{
	public abstract class ConnectionSocketSleeve : Connection
	{
		public readonly SocketSleeve ss;
		protected bool RemoteMachineServiceIDFound = false;
		private int RemoteMachineServiceID_p=0;
		protected string RemoteHostName = null;
		protected IPEndPoint ipepRemote = SocketSleeve.Vs.ipepEmpty;
		/// <summary>
		/// Sleeve subtype that only adds the Tag carrying the owning connection's reference.
		/// </summary>
		private class SocketSleeve2 : SocketSleeve
		{
			public readonly object Tag;
			public SocketSleeve2(Socket s, ITraceMini itrace, object tag) : base(s,itrace)
			{
				this.Tag = tag;
			}
		}
		protected ConnectionSocketSleeve(IServent servent, ConnectionList connections, Stats stats, Socket s) : base(servent, connections, stats)
		{
			ss = new SocketSleeve2(s, this, this.wrThis);
			this.m = ss.m;
			ss.CompletionError += new SocketSleeve.CompletionProc(CompletionErrorHandler);
		}
		protected override void DisposeCallout(bool fromDestructor)
		{
			base.DisposeCallout(fromDestructor);
			try { ss.Close(); }
			catch (Exception)
			{ }
		}
		private static SocketSleeve.CompletionProc CompletionErrorHandler = new SocketSleeve.CompletionProc(ss_CompletionError);
		private static void ss_CompletionError(SocketSleeve.Return r)
		{
			// Resolves the owner through the tag; once the connection has been collected the error
			// is ignored.
			ConnectionSocketSleeve cs = ((WeakReference)((SocketSleeve2)r.request.ss).Tag).Target as ConnectionSocketSleeve;
			if (null == cs)
				return;
			// With no exception the text is just "Socket Error"; otherwise the exception is
			// appended.
			string sReason = string.Format(r.ex==null ? "Socket Error" : "Socket Error: {0}", r.ex);
			cs.Close(sReason);
		}
		public override bool Close(string dbgmsg)
		{
			// The sleeve is closed only when the base Close reports that it actually did the
			// closing.
			bool fClosed = base.Close(dbgmsg);
			if (fClosed)
			{
				try
				{
					ss.Close();
				}
				catch (Exception)
				{ }
			}
			return fClosed;
		}
		public override void Maintenance(Connection.MaintenanceFlags flags, int tc)
		{
			base.Maintenance(flags,tc);
			if (null != ss)
				ss.Maintenance(tc);
		}
		public override string RemoteMachineServiceIDReadable
		{
			get
			{
				IPEndPoint ipepRemoteNow = RemoteHost;
				// A null RemoteHost is swapped for the empty endpoint before formatting.
				ipepRemoteNow = (null == ipepRemoteNow) ? SocketSleeve.Vs.ipepEmpty : ipepRemoteNow;
				return Format.Host(RemoteHostName, ipepRemoteNow.Address, ipepRemoteNow.Port, false);
			}
		}
		public override int RemoteMachineID
		{
			get
			{
				return Connection.RemoteMachineIDFromAddr(RemoteHost.Address);
			}
		}

		public override int RemoteMachineServiceID
		{
			get
			{
				// The ID is recomputed on each read until the state reaches Closed or later; from
				// then on the cached value is returned.
				if (!RemoteMachineServiceIDFound)
				{
					RemoteMachineServiceID_p = MachineServiceID.IDFromIPEP(RemoteHost);
					if (this.state >= State.Closed)
						RemoteMachineServiceIDFound = true;
				}
				return RemoteMachineServiceID_p;
			}
		}
		public override IPEndPoint RemoteHost
		{
			get
			{
				IPEndPoint r = ipepRemote;
				// If the sleeve cannot report its peer, the stored ipepRemote is used.
				try { r = ss.RemoteHost; }
				catch (Exception)
				{ r = ipepRemote; }
				return r;
			}
		}
		protected static AsyncCallback resolveRemoteHostCb = new AsyncCallback(ResolveRemoteHostCb);


		protected static void ResolveRemoteHostCb(IAsyncResult ar)
		{
			if (ar.IsCompleted)
			{
				// Finish is called before the connection is looked up, so the DNS queue slot is
				// released even when the connection is gone or the lookup throws.
				InvokeQueueAsyncCall.Vs.iqacDns.Finish();
				WeakReference wr = (WeakReference)ar.AsyncState;
				try
				{
					if (wr.IsAlive)
					{
						ConnectionSocketSleeve c = ((ConnectionSocketSleeve)wr.Target);
						IPHostEntry iphe = Dns.EndResolve(ar);
						// The host name is set before ResolveRemoteHostCb2 runs, so subclass hooks
						// can use it.
						c.RemoteHostName = iphe.HostName;
						c.ResolveRemoteHostCb2();
						Stats.Vs.statsDebug.Increment("ResolveRemoteHostCb Connection ALIVE",1);
					}
					else
						Stats.Vs.statsDebug.Increment("ResolveRemoteHostCb Connection DEAD",1);
				}
				catch (Exception e)
				{
					ExceptionManager.Publish(e);
				}
			}
		}

		protected virtual void ResolveRemoteHostCb2()
		{ }

		protected override void OnStateChanged(Connection.StateChangedEventArgs e)
		{
			base.OnStateChanged(e);
			if (State.Active == this.state)
			{
				IPEndPoint ipep = ss.RemoteHost;
				// The lookup is queued on the shared DNS call queue with only a weak reference, so
				// a pending lookup does not keep the connection alive.
				InvokeQueueAsyncCall.Vs.iqacDns.QueueCall(null, typeof(System.Net.Dns),"BeginResolve", RemoteHost.Address.ToString(), resolveRemoteHostCb, new WeakReference(this));
			}
		}

		#region Trace Routines
		public override string ToStringAVPairs(bool verbose)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(base.ToStringAVPairs(verbose));
			{
				long KBRead = ss.datarateRead.Rate;
				long KBWrite = ss.datarateWrite.Rate;
				// DataRate is written only when either the read or the write rate is nonzero.
				if (0!=KBRead || 0!=KBWrite)
					sb.AppendFormat(" DataRate=\"{0}\"", Format.Ratio(Format.BytesPerSecond(KBRead),Format.BytesPerSecond(KBWrite)));
			}
			return sb.ToString();
		}
		public override string ToStringChildNodes(bool verbose)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(base.ToStringChildNodes(verbose));
			// The sleeve's own trace is nested only in verbose output.
			if (verbose)
			{
				sb.Append(Format.Indent(this.ss));
				sb.Append("\n");
			}
			return sb.ToString();
		}
		#endregion
	}
}
