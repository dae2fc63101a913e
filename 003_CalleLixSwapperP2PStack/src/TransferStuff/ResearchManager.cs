/*
 * Periodically asks pending transfers to search for more sources, and re-sends a recent query when
 * a Gnutella connection becomes active. Run must be called once: it hooks the connection state
 * event of each ServentBase and starts a timer that first fires after two minutes, then every
 * StudyInterval. On each tick, FindMoreSources decides for each pending transfer whether to call
 * ResearchNow, based on its attempt count, good source count and last attempt time.
 */
namespace CalleLix.Swapper.P2PStack.TransferStuff
{
	using System;
	using System.Runtime.Serialization.Formatters.Binary;
	using System.Collections;
	using System.Collections.Specialized;
	using System.Threading;

	using CalleLix.ZALDETOR;
	using static CalleLix.ZALDETOR.SimpleEvent;

	using CalleLix.Swapper.P2PStack;

	using Streams=CalleLix.ZALDETOR.Streams;
	using Microsoft.ApplicationBlocks.ExceptionManagement;

	public class ResearchManager
	{
		/// <summary>
		/// Tick count when the class was initialised; repeat searches are held back during the
		/// first TicksBadInitial milliseconds after it.
		/// </summary>
		private static readonly int tcNever = Environment.TickCount;

		public sealed class Vs
		{
			public static int TicksNormalSubsequent=7200000;
			public static int TicksNormalInitial=420000;
			public static int TicksBadSubsequent=1800000;
			public static int TicksBadInitial=120000;
			public static int StudyInterval=180000;
			public static bool AutoResearchEnabled=true;
			public class NewConnection
			{
				public static byte QueryTTL=DescriptorHeader.TTLInitial;
				public static int TicksBeforeQueryTooOld=180000;
			}

			private Vs() {}
		}

		protected readonly ServentManager serventManager;
		protected System.Threading.Timer timer;
		public bool AutoResearchEnabled=Vs.AutoResearchEnabled;
		private readonly IDictionary FindSourcesTicksByTransferHashCode=new HybridDictionary();
		private bool RunCalled=false;

		public ResearchManager(ServentManager serventManager)
		{
			if (serventManager==null) throw new ArgumentNullException("serventManager");
			this.serventManager=serventManager;
		}

		private void ConnectionStateChange(object sender, SimpleEventArgs e)
		{
			ConnectionGnutellaGnet cc=e.state as ConnectionGnutellaGnet;
			if (cc==null || !cc.ActiveConnection) return;
			// The query is sent 30 seconds later, through a weak reference so the pending callback
			// does not keep the connection alive.
			ServentBase.TimerThread.Add(QueueContinuingSearch, cc.wrThis, 30000);
		}

		private void QueueContinuingSearch(object state)
		{
			WeakReference wr=(WeakReference)state;
			if (!wr.IsAlive) return;
			ConnectionGnutellaGnet cc=wr.Target as ConnectionGnutellaGnet;
			if (cc==null || !cc.ActiveConnection || serventManager.queryFilters.activefilters.Count==0) return;

			// Works on a copy, so removing stale filters leaves the active list untouched. A
			// filter is dropped when it was last watched more than TicksBeforeQueryTooOld ago or
			// was created after this connection's state changed.
			ArrayList al=new ArrayList(serventManager.queryFilters.activefilters);
			int n=Environment.TickCount;
			for(int i=al.Count-1; i>=0; --i)
			{
				QueryFilter qf=(QueryFilter)al[i];
				if (n-qf.tcLastWatch>Vs.NewConnection.TicksBeforeQueryTooOld || cc.StateChangedAt<qf.tcCreated)
				{
					al.RemoveAt(i);
				}
			}
			if (al.Count==0) return;

			// Sorts ascending by Hits, so the first filter is the one with the fewest hits.
			al.Sort(ComparerQueryFilter.Instance);
			QueryFilter qfBest=(QueryFilter)al[0];
			Query oBest=qfBest.q;
			cc.SendData(oBest.GenerateHeader(qfBest.SearchIdLast.ToByteArray(), Vs.NewConnection.QueryTTL), oBest);
			DebugMessages.WriteLine("ResearchManager::ConnectionStateChange Conn={0} Hits={1} Name={2}", cc.ID, qfBest.Hits, qfBest.FriendlyName);
		}

		public sealed class ComparerQueryFilter : IComparer
		{
			private ComparerQueryFilter() {}
			public int Compare(object o1, object o2)
			{
				QueryFilter qf1=(QueryFilter)o1;
				QueryFilter qf2=(QueryFilter)o2;
				return qf1.Hits-qf2.Hits;
			}
			public readonly static IComparer Instance=new ComparerQueryFilter();
		}

		public void Run()
		{
			if (RunCalled) throw new SingleCallException();
			RunCalled=true;
			foreach(IServent s in serventManager.servents)
			{
				ServentBase sb=s as ServentBase;
				if (sb!=null) sb.ConnectionStateChangedEvent.OnSimpleEventHandler += new SimpleEventHandler(ConnectionStateChange);
			}
			this.timer=new System.Threading.Timer(FindMoreSources, 0, 120000, Vs.StudyInterval);
		}

		private void FindMoreSources(object state)
		{
			if (!AutoResearchEnabled) return;
			foreach(Transfer t in serventManager.fs.PendingItems)
			{
				FindMoreSources(t, false, false);
			}
		}

		internal void FindMoreSources(Transfer t, bool force, bool lowImpact)
		{
			if (t==null) throw new ArgumentNullException("t");
			try
			{
				int tcNow=Environment.TickCount;
				bool seek=false;
				int k=t.GetHashCode();
				// A forced call, or a transfer not yet in the dictionary, always seeks. The
				// dictionary only records that a seek happened; waiting times come from
				// t.ResearchLastAttemptTicks.
				if (force || !this.FindSourcesTicksByTransferHashCode.Contains(k))
				{
					seek=true;
				}
				else if ((tcNow-tcNever)<Vs.TicksBadInitial)
				{
					// Too early in program run to the the last seek
					return;
				}
				else
				{
					// The wait depends on history. With earlier attempts it is 2 hours if there is
					// more than one good source, else 30 minutes; with no attempts it is 7 or 2
					// minutes. Example: one good source, one earlier attempt and a last try 40
					// minutes ago gives 2,400,000 > 1,800,000, so it seeks.
					int ticks=tcNow-t.ResearchLastAttemptTicks;
					if (t.ResearchAttempts>0)
					{
						// Subsequent tries
						if (t.GoodSourceCount>1)
						{
							seek=(ticks>Vs.TicksNormalSubsequent);
						}
						else
						{
							seek=(ticks>Vs.TicksBadSubsequent);
						}
					}
					else
					{
						if (t.GoodSourceCount>1)
						{
							seek=(ticks>Vs.TicksNormalInitial);
						}
						else
						{
							seek=(ticks>Vs.TicksBadInitial);
						}
					}
				}
				if (seek)
				{
					this.FindSourcesTicksByTransferHashCode[k]=tcNow;
					t.ResearchNow(lowImpact);
				}
			}
			catch (Exception e)
			{
				// Errors are published, not thrown, so one failing transfer does not stop the
				// timer's loop over the rest.
				ExceptionManager.Publish(e);
			}
		}
	}
}
