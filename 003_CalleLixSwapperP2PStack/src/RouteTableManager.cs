/*
 * Combines many peers' route tables into one master table and serves diffs against it. Add holds
 * each table only through a WeakReference and subscribes to its RoutesSucessfullyApplied event, so
 * each successful apply schedules TimeToDoWork on BasicTimerThread. DoWork ORs every still-alive,
 * valid table that is not fuller than MaxPercentFullForConstituentTable into a fresh table,
 * publishes it as MasterTable, replaces the diff cache and raises MasterTableChanged. Diff returns
 * routes from a caller's table to the current master, reusing cached results per source table.
 */
#region Using directives

using System;
using System.Collections;
using System.Threading;
using System.Web;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Caching;
using static CalleLix.ZALDETOR.TimerThread;
using CalleLix.Swapper.P2PStack;

#endregion


namespace CalleLix.Swapper.P2PStack
{
    public partial class RouteTableManager
    {
        private readonly Stats Stats;
        public double MaxPercentFullForConstituentTable;
        private readonly EventHandler RoutesSucessfullyAppliedHandler;
        private readonly TimerCallback TimeToDoWork;

        private readonly ArrayList TableReferenceList;
        private RouteTable masterTable;
        public void Add(RouteTable rt)
        {
            if (rt == null) throw new ArgumentNullException("rt");
            rt.RoutesSucessfullyApplied += RoutesSucessfullyAppliedHandler;
            TableReferenceList.Add(new WeakReference(rt));
            // A table that is already usable triggers a rebuild right away instead of waiting for
            // its next apply; here strictly less than the limit is required.
            if (rt.IsValid && rt.PercentFull < MaxPercentFullForConstituentTable)
                RoutesSucessfullyApplied(this, EventArgs.Empty);
        }
        private void RoutesSucessfullyApplied(object sender, EventArgs e)
        {
            BasicTimerThread.AddSingleEntry(TimeToDoWork, 0, (int)GettingReadyForWorkTimeout.TotalMilliseconds, this);
        }

        private void DoWork(object state)
        {
            var ormt = new RouteTable(RouteTable.Vs.Infinity, RouteTable.Vs.TableLength, null);
            // Collected references whose tables were garbage-collected are pruned after the loop,
            // not while iterating the list.
            ArrayList dead = new ArrayList(TableReferenceList.Count);
            int count = 0;
            for (int i = 0; i < TableReferenceList.Count; ++i)
            {
                WeakReference wr = (WeakReference)TableReferenceList[i];
                RouteTable rt = wr.Target as RouteTable;
                if (rt == null)
                    dead.Add(wr);
                else if (rt.IsValid && !(rt.PercentFull > MaxPercentFullForConstituentTable))
                {
                    ++count;
                    // Merge never clears bits, so the master is the OR of all accepted tables,
                    // sized from the current RouteTable.Vs defaults.
                    ormt.Merge(rt);
                }
            }
            Stuff.RemoveItems(TableReferenceList, dead);
            masterTable = ormt;
            ormt.IsValid = true;
            // Diffs cached against the previous master are discarded along with the old cache.
            DiffCacheByFrom = new CacheRandom(3);
            if (ax != null)
                ax(this, EventArgs.Empty);
            Stats.Increment("RTM: Changes", 1);
            Stats.Set("RTM: Constituent parts in last set", count);
        }
        public RouteTable MasterTable { get { return masterTable; } }
        EventHandler ax = null;
        public event EventHandler MasterTableChanged { add { ax += value; } remove { ax -= value; } }


        private ICache DiffCacheByFrom;
        public Route[] Diff(RouteTable from, out RouteTable to)
        {
            if (from == null)
                throw new ArgumentNullException("from");
            if (MasterTable == null)
                throw new NotNowException("MasterTable has not yet been generated");
            to = MasterTable;
            object diff;
            // The cache is keyed by the source table, so repeated requests from the same table
            // reuse one computed route array until the master changes.
            if (DiffCacheByFrom.Find(from, out diff))
            {
                Stats.Increment("RTM: Cache Hits", 1);
            }
            else
            {
                Stats.Increment("RTM: Cache Misses", 1);
                diff = to.Diff(from);
                DiffCacheByFrom.Add(from, diff);
            }
            return (Route[])diff;
        }
    }
}
