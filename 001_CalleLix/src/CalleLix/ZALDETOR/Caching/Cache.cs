/*
 * Static helpers over ICache: Find returns a caller-supplied default when a key is absent, and
 * Synchronized wraps any ICache in a private adapter that guards each call with one
 * ReaderWriterLock. Find and Exists take the reader lock, so lookups can overlap; Add, Remove and
 * Flush take the writer lock and run alone. Each lock is released in a finally block, so an
 * exception from the wrapped cache does not leave it held.
 */
using System.Threading;

namespace CalleLix.ZALDETOR.Caching
{
	public sealed class Cache
	{
		private Cache()
		{
		}

		public static object Find(ICache cache, object key, object missingVal)
		{
			object o;

			if (cache.Find(key, out o))
			{
				return o;
			}
			else
			{
				return missingVal;
			}
		}


		private class Sync : ICache
		{
			private ICache c;
			private ReaderWriterLock rwl = new ReaderWriterLock();

			public Sync(ICache c)
			{
				this.c = c;
			}

			public void Add(object key, object data)
			{
				// A timeout of -1 waits for the lock indefinitely instead of throwing after a
				// delay.
				rwl.AcquireWriterLock(-1);
				try
				{
					c.Add(key, data);
				}
				finally
				{
					rwl.ReleaseWriterLock();
				}
			}


			public void Remove(object key)
			{
				rwl.AcquireWriterLock(-1);
				try
				{
					c.Remove(key);
				}
				finally
				{
					rwl.ReleaseWriterLock();
				}
			}

			public bool Find(object key, out object data)
			{
				bool rval = false;

				rwl.AcquireReaderLock(-1);
				try
				{
					rval = c.Find(key, out data);
				}
				finally
				{
					rwl.ReleaseReaderLock();
				}


				return rval;
			}

			public bool Exists(object key)
			{
				bool rval = false;

				rwl.AcquireReaderLock(-1);
				try
				{
					rval = c.Exists(key);
				}
				finally
				{
					rwl.ReleaseReaderLock();
				}

				return rval;
			}


			public void Flush()
			{
				rwl.AcquireWriterLock(-1);
				try
				{
					c.Flush();
				}
				finally
				{
					rwl.ReleaseWriterLock();
				}
			}
		}

		public static ICache Synchronized(ICache c)
		{
			return new Cache.Sync(c);
		}
	}
}
