/*
 * Keeps a lock-guarded list of connections and runs a process-wide maintenance loop over every
 * such list. Each instance registers itself by weak reference in a static synchronized registry,
 * so the registry does not keep lists alive. The first registration starts a single background
 * pump thread. Every PumpSleep milliseconds that thread calls Maintenance on each connection of
 * each live list. Reads take a reader lock and writes a writer lock. ToList snapshots are cached
 * per type and are discarded by every Add and Remove.
 */
using System;
using System.Collections;
using System.Threading;
using System.Net.Sockets;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using System.Text;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Net;

namespace CalleLix.Swapper.P2PStack
{
	public class ConnectionList
	{
		/// <summary>
		/// Static registry of WeakReference entries, one per constructed ConnectionList; its Added
		/// event is what starts the pump.
		/// </summary>
		private static ArrayList ConnectionLists;
		public static int PumpSleep=1000;
		/// <summary>
		/// Stands in for a null type as the cache key, since a Hashtable cannot hold a null key.
		/// </summary>
		private static Type KeyTypeNull = typeof(int);

		private ReaderWriterLock rwl = new ReaderWriterLock();
		private readonly ArrayList a = new ArrayList();
		/// <summary>
		/// Snapshots keyed by Type: the same instance goes to every caller until the next Add or
		/// Remove, so a change one caller makes to it is seen by the others.
		/// </summary>
		private readonly Hashtable ToListCache = new Hashtable();

		static ConnectionList()
		{
			ArrayListWithEvents alwe = new ArrayListWithEvents(typeof(WeakReference));
			alwe.Added += new Stuff.CollectionEventHandler(a_Added);
			ConnectionLists = ArrayList.Synchronized(alwe);
		}

		public ConnectionList()
		{
			ConnectionLists.Add(new WeakReference(this, false));
		}

		public IList ToList(Type type)
		{
			return ToList(type, false);
		}
		public IList ToList(bool Fresh)
		{
			return ToList(null,Fresh);
		}
		/// <summary>
		/// Unless Fresh is set, a cached snapshot is returned when there is one; otherwise ToList2
		/// builds one and tries to cache it.
		/// </summary>
		public IList ToList(Type type, bool Fresh)
		{
			if (null==type) type = KeyTypeNull;
			if (!Fresh)
			{
				object o = Stuff.DictionaryFind(ToListCache,type,null);
				if (null != o)
					return (IList)o;
			}
			return ToList2(type);
		}

		protected IList ToList2(Type type)
		{
			IList o = null;
			rwl.AcquireReaderLock(-1);
			int seq = rwl.WriterSeqNum;
			try
			{
				// Without a type the snapshot is a Connection[] array copy; with a type it is an
				// ArrayList of connections of exactly that type or a subclass of it.
				if (null==type || KeyTypeNull==type)
				{
					Connection[] carr = new Connection[a.Count];
					a.CopyTo(carr,0);
					o = carr;
					//Just a step to make sure we don't get a messed up list
				}
				else
				{
					o = new ArrayList(a.Count);
					for (int i=0,m=a.Count; i<m; i++)
					{
						Connection c = (Connection)a[i];
						Type ctype = c.GetType();
						if (ctype==type || ctype.IsSubclassOf(type))
							((ArrayList)o).Add(c);
					}
				}
				// The reader lock is upgraded only to store the result; UpgradeToWriterLock may
				// let other writers run first, so the list is stored only if no writer ran since it was built:
				// the upgrade itself is the only write counted since (Mono's AnyWritersSince counts it too).
				LockCookie lc = rwl.UpgradeToWriterLock(-1);
				// E.g. seq is 10 when the snapshot is built: if no other writer ran, the upgrade
				// makes it 11 and the result is cached; if an Add slipped in first it is 12 and
				// the result is returned uncached.
				if (rwl.WriterSeqNum == seq + 1)
					Stuff.HashTableAdd(ToListCache, type, o);
				rwl.DowngradeFromWriterLock(ref lc);
			}
			finally
			{ rwl.ReleaseReaderLock(); }
			return o;
		}
		public int CountActive()
		{
			int a,b;
			CountType(Connection.Type.Any, Connection.State.Active,0,out a, out b);
			return a;
		}
		public void CountActive(Connection c, out int ctype, out int caddr)
		{
			CountType(c.type, Connection.State.Active, c.RemoteMachineID, out ctype, out caddr);
		}
		public int CountType(Connection.Type type)
		{
			int a,b;
			CountType(type, Connection.State.Any, 0, out a, out b);
			return a;
		}
		/// <summary>
		/// ctype counts connections matching type and state, with Any as a wildcard for either.
		/// caddr counts those among them whose RemoteMachineID equals the argument; a connection
		/// whose RemoteMachineID throws still counts in ctype.
		/// </summary>
		public void CountType(Connection.Type type, Connection.State state, int RemoteMachineID, out int ctype, out int caddr)
		{
			ctype=caddr=0;
			rwl.AcquireReaderLock(-1);
			try
			{
				for (int i=0,m=a.Count; i<m; i++)
				{
					Connection c = (Connection)a[i];
					if (Connection.Type.Any == type || c.type == type)
					{
						if (Connection.State.Any == state || c.state == state)
						{
							ctype++;
							try
							{
								if (c.RemoteMachineID == RemoteMachineID)
									caddr++;
							}
							catch (Exception)
							{ }
						}
					}
				}
			}
			finally
			{ rwl.ReleaseReaderLock(); }
		}

		public int Count
		{
			get
			{
				// Read without taking the lock.
				return a.Count;
			}
		}

		public void Add(Connection c)
		{
			rwl.AcquireWriterLock(-1);
			try
			{
				a.Add(c);
				ToListCache.Clear();
			}
			finally
			{ rwl.ReleaseWriterLock(); }
		}

		public void Remove(Connection c)
		{
			rwl.AcquireWriterLock(-1);
			try
			{
				a.Remove(c);
				ToListCache.Clear();
			}
			finally
			{ rwl.ReleaseWriterLock(); }
		}

		/// <summary>
		/// Returns the first connection whose service ID matches, or null; a connection whose ID
		/// getter throws is skipped.
		/// </summary>
		internal Connection FindByRemoteMachineServiceID(int RemoteMachineServiceID)
		{
			Connection ret = null;
			rwl.AcquireReaderLock(-1);
			try
			{
				foreach (Connection c in a)
				{
					try
					{
						if (RemoteMachineServiceID == c.RemoteMachineServiceID)
						{
							ret = c;
							break;
						}
					}
					catch (System.Exception)
					{ }
				}
			}
			finally
			{ rwl.ReleaseReaderLock(); }
			return ret;
		}

		public override string ToString()
		{
			return ToString(false);
		}
		/// <summary>
		/// Tallies connections per state into a temporary Stats, working from the cached snapshot
		/// rather than the live list.
		/// </summary>
		public string ToString(bool ShowConnections)
		{
			Stats lstats = new Stats(null);
			IList connections = this.ToList(null);
			StringBuilder sb = new StringBuilder();
			sb.Append("<ConnectionList");
			sb.AppendFormat(" Count=\"{0}\">\n", connections.Count);
			foreach (Connection c in connections)
			{
				lstats.Increment(string.Format("{0}",c.state),1);
				if (ShowConnections)
					sb.AppendFormat("\t{0}\n",c.ToString(false));
			}
			if (lstats.Count>0) sb.Append(Format.Indent(lstats));
			sb.Append("\n</ConnectionList>");
			return sb.ToString();
		}

		private static Thread tPump;
		private static void a_Added(object sender, Stuff.CollectionEventArgs e)
		{
			lock(ConnectionLists)
			{
				// The lock and null check keep to one pump thread, and since tPump is never reset,
				// later lists reuse it.
				if (null != tPump) return;
				tPump = Stuff.ThreadCreate(new ThreadStart(Pump), "ConnectionList Pump", true, true);
			}
		}

		private static void Pump()
		{
			while (true)
			{
				try
				{
					int tc = Environment.TickCount;
					// Dead weak references are skipped, not removed from the registry.
					for (int i=ConnectionLists.Count-1; i>=0; i--)
					{
						WeakReference wr = (WeakReference)ConnectionLists[i];
						if (wr.IsAlive)
						{
							ConnectionList cl = (ConnectionList)wr.Target;
							if (null != cl)
							{
								// Maintenance runs on a snapshot, so it holds no list lock and Add
								// or Remove calls made during maintenance do not disturb the loop.
								IList l = cl.ToList((Type)null);
								const Connection.MaintenanceFlags f = 0;
								for (int j=0,m=l.Count; j<m; j++)
								{
									Connection c = (Connection)l[j];
									try
									{
										c.Maintenance(f, tc);
									}
									catch (Exception)
									{
										// A connection whose maintenance throws is closed; the
										// outer catch publishes any other error so the pump loop
										// keeps running.
										c.Close("Exception during pump");
									}
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					ExceptionManager.Publish(e);
				}
				Thread.Sleep(PumpSleep);
			}
		}
	}

}
