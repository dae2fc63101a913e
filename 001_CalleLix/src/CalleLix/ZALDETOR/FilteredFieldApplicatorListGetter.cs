/*
 * Keeps a filtered mirror of another list getter's items. Source items are queued in ItemsToAdd
 * and drained in batches of up to 64 through FieldApplicator.ApplyFilters into ItemsCurrent, whose
 * add and remove events are relayed outward. Draining runs on a thread-pool thread unless
 * FilterAsynchrounously is false or the caller is already on one. Changing the source or the
 * filter list clears both lists and re-queues every source item.
 */
using System;
using CalleLix.ZALDETOR.Filters;
using System.Diagnostics;
using System.Collections;
using System.Threading;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR {
	public class FilteredFieldApplicatorListGetter : IFieldApplicatorListGetter {
		public event Stuff.CollectionEventHandler ItemsAdded;
		public event Stuff.CollectionEventHandler ItemsRemoved;
		readonly ArrayList ItemsToAdd = new ArrayList();
		readonly ArrayListWithEvents ItemsCurrent = new ArrayListWithEvents();
		readonly protected Stuff.CollectionEventHandler ItemsAddedStarterEH;
		readonly protected Stuff.CollectionEventHandler ItemsRemovedStarterEH;
		readonly WaitCallback wcKick;
		public bool FilterAsynchrounously = true;
		/// <summary>
		/// Counts threads inside Kick; only the thread that raises it from 0 to 1 drains the queue.
		/// </summary>
		int kicking=0;
		public FilteredFieldApplicatorListGetter() {
			ItemsCurrent.Added += new CalleLix.ZALDETOR.Stuff.CollectionEventHandler(ItemsCurrent_Added);
			ItemsCurrent.Removed += new CalleLix.ZALDETOR.Stuff.CollectionEventHandler(ItemsCurrent_Removed);
			this.wcKick = new WaitCallback(this.Kick);
			this.ItemsAddedStarterEH = new Stuff.CollectionEventHandler(this.ItemsAddedStarter);
			this.ItemsRemovedStarterEH = new Stuff.CollectionEventHandler(this.ItemsRemovedStarter);
		}
		public FilteredFieldApplicatorListGetter(IFieldApplicatorListGetter Falg, params IFilter[] Filters) : this() {
			this.Falg = Falg;
			this.Filters = Filters;
		}
		private void KickStart()
		{
			if (kicking==0 && ItemsToAdd.Count>0) {
				// A caller already on a pool thread drains the queue inline instead of queuing
				// more work.
				if (FilterAsynchrounously && !Thread.CurrentThread.IsThreadPoolThread) {
					ThreadPool.QueueUserWorkItem(wcKick);
				} else Kick(0);
			}
		}
		private void Kick(object state)
		{
			for (;;)
			{
				// The loop repeats until the queue is empty, so items added while a batch runs are
				// taken by a later pass.
				if (ItemsToAdd.Count==0) return;
                if (kicking > 0) return;
				try {
					// A thread that loses the race breaks out, and the finally block still undoes
					// its increment.
					if (1!=Interlocked.Increment(ref kicking)) break;
					IFieldApplicator[] newIfas = null;
					lock (this) {
						// For example, 150 queued items are filtered as 64, 64 and 22, with the
						// queue shortened and ItemsCurrent extended under the same lock.
						int n = Math.Min(64, ItemsToAdd.Count);
						// keepOnMatch true keeps items that every filter matches, and
						// keepOnNoFilters true passes all items when Filters is empty.
						newIfas = FieldApplicator.ApplyFilters(ItemsToAdd, 0, n, this.Filters, true, true);
						this.ItemsToAdd.RemoveRange(0, n);
						this.ItemsCurrent.AddRange(newIfas);
					}
				} finally {
					Interlocked.Decrement(ref kicking);
				}
			}
		}

		public void AddItems(ICollection col) {
			lock (this) {
				ItemsToAdd.AddRange(col);
			}
			KickStart();
		}
		private void ItemsAddedStarter(object sender, CalleLix.ZALDETOR.Stuff.CollectionEventArgs e) {
			AddItems(e.Items);
        }

        private void ItemsRemovedStarter(object sender, Stuff.CollectionEventArgs e)
        {
            lock (this)
            {
                // A removed source item is dropped whether it is still queued or already filtered.
                Stuff.RemoveItems(ItemsToAdd, e.Items);
                Stuff.RemoveItems(ItemsCurrent, e.Items);
            }
            if (ItemsRemoved != null) ItemsRemoved(this, e);
        }
		protected virtual void OnSubstantialChange(EventArgs e) {
			this.Refresh();
		}
		public void Refresh() {
			lock (this) {
				ItemsToAdd.Clear();
				ItemsCurrent.Clear();
				if (Falg != null) {
					this.ItemsToAdd.AddRange(Falg.Items);
					this.KickStart();
				}
			}
		}

		IFieldApplicatorListGetter Falg_p;
		public IFieldApplicatorListGetter Falg {
            [DebuggerStepThrough()]
			get {return this.Falg_p;}
			set {
				// Assigning the same source does nothing; a new source moves the subscriptions and
				// triggers a full Refresh.
				if (this.Falg_p != value) {
					if (Falg != null) {
						Falg.ItemsAdded -= this.ItemsAddedStarterEH;
						Falg.ItemsRemoved -= this.ItemsRemovedStarterEH;
					}
					Falg_p = value;
					if (Falg != null) {
						Falg.ItemsAdded += this.ItemsAddedStarterEH;
						Falg.ItemsRemoved += this.ItemsRemovedStarterEH;
					}
					OnFalgChanged(EventArgs.Empty);
				}
			}
		}
		protected virtual void OnFalgChanged(EventArgs e) {
			this.OnSubstantialChange(e);
		}
		public void AddFilter(IFilter f) {
			if (f == null) throw new ArgumentNullException("f");
			// A new array is assigned rather than the old one changed, so the Filters setter runs
			// and refreshes the list.
			IFilter[] current = this.Filters_p == null ? new IFilter[0] : this.Filters_p;
			IFilter[] nfs = new IFilter[current.Length+1];
			Array.Copy(current, nfs, current.Length);
			nfs[nfs.Length-1] = f;
			this.Filters = nfs;
		}
		public void RemoveFilter(IFilter f) {
			ArrayList c = new ArrayList(this.Filters_p);
			// Only the first equal entry is removed.
			c.Remove(f);
			this.Filters = (IFilter[])c.ToArray(typeof(IFilter));
		}
		IFilter[] Filters_p;
		public IFilter[] Filters {
			get {return this.Filters_p;}
			set {
				Filters_p = value;
				OnFiltersChanged(EventArgs.Empty);
			}
		}
		protected virtual void OnFiltersChanged(EventArgs e) {
			OnSubstantialChange(e);
		}
		public bool UseFilters = true;
		public IFieldApplicator[] Items {
			get {
				if (Falg==null) return FieldApplicator.Vs.NoIfas;
				// Without active filters, the source's items are returned directly and the queue
				// is not drained.
				if (Filters == null || Filters.Length==0 || !UseFilters) return Falg.Items;
				// Starts draining any queued items, which may not have finished by the time the
				// copy below is taken.
				this.KickStart();
				// A batch may be added on a pool thread while the copy is taken (the lock is not
				// taken here: the batch's events may wait on this caller); such a copy is taken again.
				for (;;) {
					try {
						return (IFieldApplicator[])this.ItemsCurrent.ToArray(typeof (IFieldApplicator));
					} catch (ArgumentException) {}
				}
			}
		}
		private void ItemsCurrent_Added(object sender, CalleLix.ZALDETOR.Stuff.CollectionEventArgs e) {
			if (ItemsAdded != null) ItemsAdded(this, e);
		}
		private void ItemsCurrent_Removed(object sender, CalleLix.ZALDETOR.Stuff.CollectionEventArgs e) {
			if (ItemsRemoved != null) ItemsRemoved(this, e);
		}
	}
}
