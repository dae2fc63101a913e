using System;
using System.Collections;

namespace CalleLix.ZALDETOR.Caching
{
	public sealed class CacheFactory
	{
		private CacheFactory()
		{
		}

		/// <summary>
		/// A thread-safe cache whose entries expire lifetimeMs milliseconds after they were added:
		/// an expired entry is no longer found, and expired entries are dropped as the cache is
		/// used. The name only labels the cache.
		/// </summary>
		public static ICache Create(string name, int lifetimeMs)
		{
			return Cache.Synchronized(new Expiring(name, lifetimeMs));
		}

		private class Expiring : ICache
		{
			public readonly string Name;
			private readonly int lifetimeMs;
			private readonly Hashtable ht = new Hashtable();
			private int tcLastSweep = Environment.TickCount;

			private class Entry
			{
				public readonly object data;
				public readonly int tcAdded = Environment.TickCount;

				public Entry(object data)
				{
					this.data = data;
				}
			}

			public Expiring(string name, int lifetimeMs)
			{
				this.Name = name;
				this.lifetimeMs = lifetimeMs;
			}

			private bool IsOld(Entry e, int tc)
			{
				return tc - e.tcAdded >= lifetimeMs;
			}

			/// <summary>
			/// At most once per lifetime, drops every expired entry so unread entries do not pile
			/// up.
			/// </summary>
			private void Sweep(int tc)
			{
				if (tc - tcLastSweep < lifetimeMs) return;
				tcLastSweep = tc;
				ArrayList old = new ArrayList();
				foreach (DictionaryEntry de in ht)
				{
					if (IsOld((Entry) de.Value, tc)) old.Add(de.Key);
				}
				foreach (object key in old)
				{
					ht.Remove(key);
				}
			}

			public void Add(object key, object data)
			{
				Sweep(Environment.TickCount);
				ht[key] = new Entry(data);
			}

			public void Remove(object key)
			{
				ht.Remove(key);
			}

			public bool Find(object key, out object data)
			{
				data = null;
				Entry e = (Entry) ht[key];
				if (null == e || IsOld(e, Environment.TickCount)) return false;
				data = e.data;
				return true;
			}

			public bool Exists(object key)
			{
				object o;
				return Find(key, out o);
			}

			public void Flush()
			{
				ht.Clear();
			}

			public override string ToString()
			{
				return string.Format("{0} ({1} entries)", Name, ht.Count);
			}
		}
	}
}
