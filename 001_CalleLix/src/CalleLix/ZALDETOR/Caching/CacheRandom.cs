/*
 * A bounded cache that evicts at random. When Add gets a new key and the dictionary already holds
 * MaxItems or more entries, it removes enough random keys to leave room for exactly one more, then
 * stores the entry. Replacing an existing key never evicts.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

namespace CalleLix.ZALDETOR.Caching
{
	public class CacheRandom : ICache
	{
		public readonly int MaxItems;


		protected readonly IDictionary
			ht;

		public void Add(object key, object data)
		{
			if (!ht.Contains(key) && ht.Count >= MaxItems)
			{
				// With Count 5 and MaxItems 5 this is 1, so one random key is removed. A
				// dictionary passed in already holding 7 gives 3.
				int 
					cYank = ht.Count - MaxItems + 1;

				ArrayList
					al = new ArrayList(ht.Keys);

				if (1 == cYank)
				{
					ht.Remove(al[Stuff.random.Next(al.Count)]);
				}
				else
				{
					Stuff.ShuffleList(al, Stuff.random);
					// Post-decrement removes the keys at indices cYank-1 down to 0. For 3, that is
					// al[2], al[1], al[0] of the shuffled list.
					while (cYank-- > 0)
					{
						ht.Remove(al[cYank]);
					}
				}
			}

			ht[key] = data;
		}

		public void Remove(object key)
		{
			ht.Remove(key);
		}


		public bool Find(object key, out object data)
		{
			data = null;

			try
			{
				if (!ht.Contains(key))
				{
					return false;
				}

				data = ht[key];
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public bool Exists(object key)
		{
			return ht.Contains(key);
		}

		public void Flush()
		{
			ht.Clear();
		}

		public CacheRandom(int maxItems) : this(maxItems, null)
		{
		}

		public CacheRandom(int maxItems, IDictionary dict)
		{
			this.ht = (dict == null) ? new HybridDictionary(maxItems) : dict;
			MaxItems = maxItems;
		}

	}
}
