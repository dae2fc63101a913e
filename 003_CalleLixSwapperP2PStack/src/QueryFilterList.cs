/*
 * Keeps every registered QueryFilter plus a cached list of the unpaused ones and a merged set of
 * their search ids. Add, Remove and WatchSearchId rebuild that cache under a writer lock by
 * building new collections and swapping them in, so FindMatches can enumerate the current active
 * list without taking the lock.
 */
using System;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using System.Collections;
using System.Collections.Specialized;
using System.Threading;
using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.P2PStack
{
	public class QueryFilterList
	{
		public sealed class Vs
		{
			private Vs() {}
			public static Stats stats = new Stats();
			public static bool RecordStats=false;
		}

		/// <summary>
		/// Guards filters and the cache rebuild; ReaderWriterLock lets the thread holding the
		/// writer lock acquire it again, which Add and Remove rely on when they call UpdateCache.
		/// </summary>
		protected readonly ReaderWriterLock rwl = new ReaderWriterLock();
		protected readonly IDictionary filters = new Hashtable();
		internal IDictionary SearchIdSet=new HybridDictionary();
		internal ICollection activefilters=new ArrayList();
		public QueryFilterList()
		{
		}

		/// <summary>
		/// Every active filter sees the same batch, and each fires its own NewHit.
		/// </summary>
		public void FindMatches(IFileSource[] fileSources, Guid searchId)
		{
			foreach (QueryFilter qf in this.activefilters)
			{
				qf.FindMatches(fileSources);
			}
		}

		public void Add(QueryFilter f)
		{
			this.rwl.AcquireWriterLock(-1);
			Stuff.HashTableAdd(this.filters,f,true);
			// A paused filter cannot change the active set, so the rebuild is skipped.
			if (!f.Pause)
				this.UpdateCache();
			this.rwl.ReleaseWriterLock();
		}
		public void Remove(QueryFilter f)
		{
			this.rwl.AcquireWriterLock(-1);
			this.filters.Remove(f);
			this.UpdateCache();
			this.rwl.ReleaseWriterLock();
		}

		internal void UpdateCache()
		{
			this.rwl.AcquireWriterLock(-1);
			try
			{
				IDictionary newsids = new HybridDictionary();
				ArrayList newactive = new ArrayList();
				try
				{
					foreach (QueryFilter qf in this.filters.Keys)
					{
						if (!qf.Pause)
						{
							newactive.Add(qf);
							Stuff.DictionaryMerge(newsids,qf.SearchIdSet);
						}
					}
				}
				catch (Exception q)
				{
					ExceptionManager.Publish(q);
				}
				// Replacing the references, not mutating the old collections, leaves any
				// enumeration already running over the previous list undisturbed.
				this.activefilters = newactive;
				this.SearchIdSet = newsids;
			}
			catch (Exception q)
			{
				ExceptionManager.Publish(q);
			}
			this.rwl.ReleaseWriterLock();
		}
	}
}
