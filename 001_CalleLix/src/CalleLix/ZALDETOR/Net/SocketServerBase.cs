using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR.Net
{
	/// <summary>
	/// Base class that encapsulates a lot of the common functionality of a listening server.
	/// It also provides many hooks for derived classes to help with advanced usage scenarios.
	/// </summary>
	public abstract class SocketServerBase : System.IDisposable
	{
		/// <summary>
		/// Provides DOS oversight.
		/// </summary>
		public class DenialOfService
		{
			/// <summary>
			/// Counts attempts per address in one shared window that resets for all addresses at
			/// once. With the defaults, a count above 15 within 90000 ms blacklists the address for
			/// 600000 ms.
			/// </summary>
			public readonly Stats stats = new Stats();
			public int Period = 90000;
			public int TimesPerPeriod = 15;
			public int Blackout = 600000;
			protected readonly System.Collections.IDictionary Blacklist = new System.Collections.Hashtable();
			protected readonly System.Collections.IDictionary Whitelist = new System.Collections.Hashtable();
			protected int LastReset = 0;

			public bool AllowNonBlacklistedSubnetOrLocalConnections = true;

			/// <summary>
			/// tcExpireAt is an absolute Environment.TickCount value, not a duration. Pass
			/// TickCount plus milliseconds. Check ignores non-positive values.
			/// </summary>
			public void AddToWhitelist(int tcExpireAt, params System.Net.IPAddress[] ipaddrs)
			{
				AddToList(tcExpireAt, ipaddrs, Whitelist);
			}

			public void AddToBlacklist(int tcExpireAt, params System.Net.IPAddress[] ipaddrs)
			{
				AddToList(tcExpireAt, ipaddrs, Blacklist);
			}

			protected static void AddToList(int tcExpireAt, System.Net.IPAddress[] ipaddrs, System.Collections.IDictionary ht)
			{
				foreach (System.Net.IPAddress ipaddr in ipaddrs)
				{
					// Keyed by the string form, so separate IPAddress instances of one address
					// share an entry. Adding again overwrites the expiry.
					ht[ipaddr.ToString()] = tcExpireAt;
				}
			}

			public bool Check(System.Net.IPAddress ipaddr)
			{
				string ID = ipaddr.ToString();
				int now = System.Environment.TickCount;
				// Whitelist first: a live whitelist entry skips the blacklist and the counting
				// entirely.
				int tcExpireAt = (int) Stuff.DictionaryFind(Whitelist, ID, 0);
				if (tcExpireAt > 0)
				{
					if (tcExpireAt < System.Environment.TickCount)
					{
						Whitelist.Remove(ID);
					}
					else
					{
						return true;
					}
				}
				tcExpireAt = (int) Stuff.DictionaryFind(Blacklist, ID, 0);
				// An active ban rejects without counting the attempt.
				if (tcExpireAt > now)
				{
					return false;
				}
				if (tcExpireAt > 0)
				{
					Blacklist.Remove(ID);
				}

				if (unchecked((uint)(now - LastReset)) > Period)
				{
					stats.Clear();
					LastReset = now;
				}
				if (stats.Increment(ID)>TimesPerPeriod)
				{
					// Over the limit, subnet and local addresses are still accepted and not banned
					// while the flag is set.
					if (!AllowNonBlacklistedSubnetOrLocalConnections || !NetworkAdapter.IsAddressInSubnetOrLocal(ipaddr))
					{
						Stuff.HashTableAdd(Blacklist,ID,System.Environment.TickCount+Blackout);
						return false;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Global shared stuff to a pool of servers
		/// </summary>
		public sealed class Vs
		{
			public static AddressMask BannedMasks = null;
			public static Stats stats = new Stats();

			internal const string ConnectionsReceivedFromAnywhere = "Total Connections Received";
			internal const string ConnectionsReceivedFromLocalHost = "LocalHost Connections Received";
			internal const string ConnectionsReceivedFromSubnet = "Subnet Connections Received";
			internal const string ConnectionsReceivedFromInternet = "Internet Connections Received";

			private Vs() {}
		}

		public int ID;
		
		private static int	s_ID = 0;

		/// <summary>
		/// Copies the shared reference at construction. Assigning Vs.BannedMasks later does not
		/// reach servers that already exist.
		/// </summary>
		public AddressMask BannedMasks = Vs.BannedMasks;
		public Stats stats = new Stats(Vs.stats);
		public bool AcceptIncomingFromLocalHostOnly = false;
		protected readonly string TracePrefix;
		protected bool		AcceptIncomingCancelling = false;
		protected bool  ClosingResources = false;
		public SocketServerBase.DenialOfService DOS = null;

		protected System.Net.Sockets.Socket sAccept = null;
		protected System.IAsyncResult arAccept = null;
		protected int PortDesired;
		protected int PortActual_p;

		protected abstract void AccepterBound();
		protected abstract void CancelAcceptIncomingThump();
		protected abstract System.Net.Sockets.Socket CreateAndPrepAcceptingSocket(int Port);

		/// <summary>
		/// Set non-null to be able to accept connections.. null if unable to accept connections
		/// </summary>
		public System.Net.Sockets.Socket TheSocket
		{
			get
			{
				return AcceptIncoming ? sAccept : null;
			}
		}

		public int PortActual
		{
			get {return PortActual_p;}
		}

		public long ConnectionsReceived
		{
			// These literals must match the Vs constants that ShouldAcceptIncoming counts under.
			get {return stats.GetVal("Total Connections Received");}
		}
		
		public long ConnectionsReceivedFromInternet
		{
			get {return stats.GetVal("Internet Connections Received");}
		}

		public long ConnectionsReceivedFromLocalHost
		{
			get {return stats.GetVal("LocalHost Connections Received");}
		}

		public long ConnectionsReceivedFromSubnet
		{
			get {return stats.GetVal("Subnet Connections Received");}
		}

		public virtual bool AcceptIncoming
		{
			get
			{
				return (null!=this.sAccept);
			}
			set
			{
				if (value == this.AcceptIncoming) return;
				System.Net.Sockets.Socket s = null;
				
				if (value)
				{
					if (this.ClosingResources) throw new System.ObjectDisposedException("SocketServer");
					s = null;
					// Reopening tries the port bound before, so it is reused if free. Otherwise it
					// moves up one port per failure until one succeeds or the valid port range runs
					// out, which rethrows the last error. Error 10048, address in
					// use, is skipped without logging.
					int Port = (0!=PortActual ? (PortActual) : PortDesired);
					for ( ; ; Port++)
					{
						try
						{
							s = this.CreateAndPrepAcceptingSocket(Port);
						}
						catch (System.Net.Sockets.SocketException ex)
						{
							if (10048 != ex.ErrorCode) WriteException(ex);
							if (Port >= System.Net.IPEndPoint.MaxPort) throw;
							continue;
						}
						catch (System.Exception ex)
						{
							WriteException(ex);
							if (Port >= System.Net.IPEndPoint.MaxPort) throw;
							continue;
						}
						break;
					}
					// Set before AccepterBound so the derived class sees the bound port.
					this.PortActual_p = Port;
					this.sAccept = s;
					this.AccepterBound();
					this.WriteLine(string.Format("Currently accepting connections on port {0}", this.PortActual));
				}
				else
				{
					this.WriteLine("About to close the door.");
					// Guards against re-entry. The loop then waits up to 16 times 10 ms for the
					// flag to clear, and closes the socket either way.
					if (AcceptIncomingCancelling) return;
					AcceptIncomingCancelling = true;
					try {CancelAcceptIncomingThump();} catch (Exception e) {WriteException(e);}
					System.Threading.Thread.Sleep(0);
					int nSleep = 0;
					while (AcceptIncomingCancelling && nSleep++ < 16)
					{
						System.Threading.Thread.Sleep(10);
					}
					try {sAccept.Close();} catch (Exception) {}
					sAccept = null;
					arAccept = null;
					this.WriteLine(string.Format("No longer accepting connections on port {0}",this.PortActual));
				}
			}
		}

		private EndPointAcceptabilityEventHandler bx;
		/// <summary>
		/// This event occurs right before a connection is supposed to be accepted or rejected.
		/// If you wish to alter the usual acceptance outcome then attach a handler to this
		/// event and set the Acceptance or RejectionReason of the event arguments.
		/// 
		/// As well, the logic for handling rejected connections is a temporary blacklist for IP Addresses
		/// based on the times any connection from an IP occurs.  Also, spontaneous Blacklisting can be
		/// acomplished by calling DOS.AddToBlacklist.  Whitelisted addresses can be added by calling DOS.AddToWhitelist.
		/// </summary>
		public event EndPointAcceptabilityEventHandler TestIncoming
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this.bx += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this.bx -= value;
			}
		}

		/// <summary>
		/// Raise the TestIncoming event for any listeners
		/// </summary>
		/// <param name="e">association info about the event</param>
		protected virtual void OnTestIncoming(EndPointAcceptabilityEventArgs e)
		{
			EndPoint epr = e.Remote;
			// Throws for a non-IP endpoint; ShouldAcceptIncoming catches that and rejects.
			System.Net.IPEndPoint ipr = (System.Net.IPEndPoint) epr;
			bool IsLocal = NetworkAdapter.IsAddressFromLocalHost(ipr.Address);
			// A localhost decision can still be overridden below by the ban and DOS checks, and
			// last by the event handlers.
			if (this.AcceptIncomingFromLocalHostOnly || IsLocal)
			{
				if (IsLocal)
				{
					e.Acceptance = Ternary.True;
				}
				else
				{
					e.RejectionReason = "Incoming IPAddress Rejected - Not LocalHost";
				}
			}
			if (AcceptIncoming)
			{
				if (this.BannedMasks != null && this.BannedMasks.IsHit(ipr.Address) != null)
				{
					e.RejectionReason = "Incoming IPAddress Rejected - Banned";
				}
				else if (this.DOS != null && !this.DOS.Check(ipr.Address))
				{
					e.RejectionReason = "Incoming IPAddress Rejected - DOS";
				}
			}
			else
			{
				e.RejectionReason = "Not configured to accept incoming remote connections";
			}
			if (this.bx != null)
			{
				this.bx(this, e);
			}
		}

		/// <summary>
		/// Central point for evaluating whether an incoming connection should be accepted, given the fact
		/// that a connection occurred.
		/// </summary>
		/// <param name="epr">Remote EndPoint</param>
		/// <param name="epl">Local EndPoint</param>
		/// <returns>TRUE if connection is acceptable</returns>
		protected bool ShouldAcceptIncoming(EndPoint epr, EndPoint epl)
		{
			EndPointAcceptabilityEventArgs e = new EndPointAcceptabilityEventArgs(epr,epl);
			e.TestReason = "Incoming connection.";

			stats.Increment("Incoming Attempts");
			try
			{
				OnTestIncoming(e);
				// No decision after the handlers means accept.
				if (e.Acceptance == Ternary.Invalid) e.Acceptance = Ternary.True;
			}
			catch (Exception ex)
			{
				e.RejectionReason = "Exception happened.  Let's be cautious and reject the attempt";
				ExceptionManager.Publish(ex);
			}
			finally
			{
				stats.Increment(string.Format("Acceptance = {0}",e.Acceptance));
				if (e.Acceptance == Ternary.False) stats.Increment(string.Format("Rejection Reason: {0}",e.RejectionReason));
				string StatCategoryForConnectionsReceipt;
				// LocalHost is tested first because loopback also passes the subnet test.
				if (NetworkAdapter.IsAddressFromLocalHost(e.RemoteIpep.Address))
				{
					StatCategoryForConnectionsReceipt = Vs.ConnectionsReceivedFromLocalHost;
				}
				else if (NetworkAdapter.IsAddressInSubnetOrLocal(e.RemoteIpep.Address))
				{
					StatCategoryForConnectionsReceipt = Vs.ConnectionsReceivedFromSubnet;
				}
				else
				{
					StatCategoryForConnectionsReceipt = Vs.ConnectionsReceivedFromInternet;
				}
				stats.Increment(StatCategoryForConnectionsReceipt);
				stats.Increment(Vs.ConnectionsReceivedFromAnywhere);
			}
			return e.Acceptance == Ternary.True;
		}

		protected SocketServerBase(int PortDesired, bool AcceptIncomingInitial)
		{
			this.ID = System.Threading.Interlocked.Increment(ref s_ID);
			this.TracePrefix = string.Format("{0}#{1:G5} ",this.GetType(), this.ID);
			Vs.stats.Increment("Created");
			this.PortDesired = PortDesired;
			// This runs the abstract socket hooks before the derived constructor body has run.
			// Only the derived field initializers have taken effect.
			this.AcceptIncoming = AcceptIncomingInitial;
		}

		~SocketServerBase()
		{
			Vs.stats.Increment("Destructed");
			// Also closes the listening socket when called from the finalizer.
			this.Dispose(false);
		}

		public void Dispose()
		{
			this.Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!this.ClosingResources)
			{
				this.stats.Increment("CloseResources");
				if (this.AcceptIncoming) this.AcceptIncoming = false;
				// Set after closing, so any later attempt to accept throws
				// ObjectDisposedException.
				this.ClosingResources = true;
			}
			if (disposing)
			{
				System.GC.SuppressFinalize(this);
			}
		}

		public override string ToString()
		{
			return this.TracePrefix;
		}

		public void WriteBlock(string title, string s)
		{
			DebugMessages.WriteBlock(this.TracePrefix+title,s);
		}

		public void WriteLine(string format, params object[] args)
		{
			DebugMessages.WriteLine(this.TracePrefix+format,args);
		}

		public void WriteException(System.Exception ex, string s)
		{
			DebugMessages.WriteException(ex,this.TracePrefix+"\n"+s);
		}
		
		public void WriteException(System.Exception ex)
		{
			DebugMessages.WriteException(ex,this.TracePrefix);
		}


	}
}
