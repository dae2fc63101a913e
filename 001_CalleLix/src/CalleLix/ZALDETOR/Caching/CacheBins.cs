/*
 * A bounded cache that spreads entries over a ring of dictionaries. Add writes only into the
 * current write bin. Once that bin reaches EntriesPerBin, the write bin moves to the next index,
 * wrapping to 0, and that bin is cleared, so the oldest bin's entries are dropped together. Find
 * and Remove scan the bins from the highest index down.
 */
using System;
using System.Collections;
using System.Collections.Specialized;


namespace CalleLix.ZALDETOR.Caching
{
	public class CacheBins : ICache
	{
		private int 
			EntriesPerBin,
			WriteBin;
		
		private IDictionary[]
			bins;
		
		public void Add(object key, object data)
		{
			IDictionary bin = bins[WriteBin];
			// Overwriting a key already in this bin leaves Count unchanged, so no rotation
			// happens.
			bin[key] = data;

			if (bin.Count >= EntriesPerBin)
			{
				++WriteBin;

				if (WriteBin >= bins.Length)
				{
					WriteBin = 0;
				}

				bin = bins[WriteBin];

				// Clearing the bin that becomes the new write bin frees its room. With three bins,
				// entries survive about two rotations.
				if (bin.Count > 0)
				{
					bin.Clear();
				}
			}
		}

		public void Remove(object key)
		{
			for (int i = bins.Length - 1; i >= 0; i--)
			{
				IDictionary bin = bins[i];
				bin.Remove(key);
			}
		}

		public bool Find(object key, out object data)
		{
			data = null;
			bool rval = false;

			// Returns the first match found from the highest index down, even if another bin also
			// holds the key.
			for (int i = bins.Length - 1; i >= 0; i--)
			{
				IDictionary bin = bins[i];

				if (bin.Contains(key))
				{
					rval = true;
					data = bin[key];
					break;
				}
			}

			return rval;
		}

		public bool Exists(object key)
		{
			object o;
			return this.Find(key, out o);
		}

		public void Flush()
		{
			foreach (IDictionary bin in bins)
			{
				bin.Clear();
			}
		}


		/// <summary>
		/// maxItems / 3 is only the starting capacity of each HybridDictionary; the real limit
		/// comes from EntriesPerBin.
		/// </summary>
		public CacheBins(int maxItems) : this(maxItems, 
			new IDictionary[]
				{
					new HybridDictionary(maxItems / 3),
					new HybridDictionary(maxItems / 3),
					new HybridDictionary(maxItems / 3)
				}
			)
		{
		}


		public CacheBins(int maxItems, IDictionary[] bins)
		{
			if (bins == null)
			{
				throw new ArgumentNullException("bins");
			}

			if (maxItems < 1)
			{
				throw new ArgumentException("maxItems must be > 0");
			}

			// This guarantees EntriesPerBin is at least 1, so each bin holds something before
			// rotating.
			if (maxItems < bins.Length)
			{
				throw new ArgumentException("each bin must have at least 1 item");
			}

			this.bins = bins;
			// Integer division drops the remainder: maxItems 10 with three bins gives 3 per bin.
			this.EntriesPerBin = maxItems / bins.Length;
		}

	}
}
