using System;
using System.Collections;
using System.Text;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Named counters. Keys can be any object. Increment and Max also reach the parent (and its
	/// parent), so a parent holds the totals of all its children; Set stays local. Enumerating
	/// yields a snapshot of DictionaryEntry(key, Stat).
	/// </summary>
	public class Stats : IEnumerable
	{
		public sealed class Vs
		{
			private Vs() {}
			public static readonly Stats statsDebug = new Stats(null, "Debug");
		}

		/// <summary>
		/// One counter: its value and the tick count of its last change (0 = never changed).
		/// </summary>
		public sealed class Stat
		{
			public readonly object Key;
			internal long val;
			internal int tcLastModified_p;

			internal Stat(object key)
			{
				Key = key;
			}

			/// <summary>
			/// The key as text (a string key as it is).
			/// </summary>
			public string Name
			{
				get { return Convert.ToString(Key); }
			}

			public long Val
			{
				get { return val; }
			}

			public int tcLastModified
			{
				get { return tcLastModified_p; }
			}

			public override string ToString()
			{
				return string.Format("{0}={1}", Key, val);
			}
		}

		/// <summary>
		/// Takes everything and keeps nothing, so code holding it needs no null checks.
		/// </summary>
		public static readonly Stats BitBucket = new Stats(null, "BitBucket", true);

		private readonly Stats parent;
		private readonly string name;
		private readonly bool discard;
		private readonly Hashtable ht = new Hashtable();

		public Stats() : this(null, null)
		{
		}

		public Stats(Stats parent) : this(parent, null)
		{
		}

		public Stats(Stats parent, string name) : this(parent, name, false)
		{
		}

		private Stats(Stats parent, string name, bool discard)
		{
			this.parent = parent;
			this.name = name;
			this.discard = discard;
		}

		/// <summary>
		/// Never null: a Stats without a parent answers BitBucket.
		/// </summary>
		public Stats Parent
		{
			get { return (null == parent) ? BitBucket : parent; }
		}

		public int Count
		{
			get
			{
				lock (ht)
				{
					return ht.Count;
				}
			}
		}

		/// <summary>
		/// A snapshot of the keys.
		/// </summary>
		public ICollection Keys
		{
			get
			{
				lock (ht)
				{
					return new ArrayList(ht.Keys);
				}
			}
		}

		/// <summary>
		/// A snapshot of the counters (Stat), each live: later changes show in its Val.
		/// </summary>
		public ICollection Values
		{
			get
			{
				lock (ht)
				{
					return new ArrayList(ht.Values);
				}
			}
		}

		public long Increment(object key)
		{
			return Increment(key, 1L, Environment.TickCount);
		}

		public long Increment(object key, long amount)
		{
			return Increment(key, amount, Environment.TickCount);
		}

		/// <summary>
		/// Adds amount to the counter and records tc as its last change. Returns the new value of
		/// this Stats' counter (BitBucket returns 0).
		/// </summary>
		public long Increment(object key, long amount, int tc)
		{
			if (discard) return 0;
			long ret;
			lock (ht)
			{
				Stat s = GetOrAdd(key);
				s.val += amount;
				s.tcLastModified_p = tc;
				ret = s.val;
			}
			if (null != parent) parent.Increment(key, amount, tc);
			return ret;
		}

		/// <summary>
		/// Raises the counter to val if val is larger.
		/// </summary>
		public void Max(object key, long val)
		{
			if (discard) return;
			lock (ht)
			{
				Stat s = GetOrAdd(key);
				if (val > s.val)
				{
					s.val = val;
					s.tcLastModified_p = Environment.TickCount;
				}
			}
			if (null != parent) parent.Max(key, val);
		}

		public void Set(object key, long val)
		{
			if (discard) return;
			lock (ht)
			{
				Stat s = GetOrAdd(key);
				s.val = val;
				s.tcLastModified_p = Environment.TickCount;
			}
		}

		/// <summary>
		/// The counter for key; a key never counted gives a detached Stat with Val 0 and
		/// tcLastModified 0.
		/// </summary>
		public Stat Get(object key)
		{
			lock (ht)
			{
				Stat s = (Stat) ht[key];
				return (null == s) ? new Stat(key) : s;
			}
		}

		public long GetVal(object key)
		{
			return Get(key).Val;
		}

		/// <summary>
		/// The counter with the highest value, or null when there is none.
		/// </summary>
		public Stat FindMax()
		{
			Stat max = null;
			lock (ht)
			{
				foreach (Stat s in ht.Values)
				{
					if (null == max || s.val > max.val) max = s;
				}
			}
			return max;
		}

		public void Clear()
		{
			lock (ht)
			{
				ht.Clear();
			}
		}

		private Stat GetOrAdd(object key)
		{
			Stat s = (Stat) ht[key];
			if (null == s)
			{
				s = new Stat(key);
				ht[key] = s;
			}
			return s;
		}

		public IEnumerator GetEnumerator()
		{
			ArrayList al = new ArrayList();
			lock (ht)
			{
				foreach (DictionaryEntry de in ht)
				{
					al.Add(de);
				}
			}
			return al.GetEnumerator();
		}

		/// <summary>
		/// One line per counter, sorted by key text, e.g. "&lt;Stats Name="Debug"&gt;" then
		/// "\t&lt;stat key="Hits" val="3"/&gt;" lines and "&lt;/Stats&gt;".
		/// </summary>
		public override string ToString()
		{
			ArrayList lines = new ArrayList();
			foreach (DictionaryEntry de in this)
			{
				lines.Add(string.Format("\t<stat key=\"{0}\" val=\"{1}\"/>", de.Key, ((Stat) de.Value).Val));
			}
			lines.Sort(StringComparer.Ordinal);
			StringBuilder sb = new StringBuilder();
			if (null == name) sb.Append("<Stats>\n");
			else sb.AppendFormat("<Stats Name=\"{0}\">\n", name);
			foreach (string line in lines)
			{
				sb.Append(line).Append('\n');
			}
			sb.Append("</Stats>");
			return sb.ToString();
		}
	}
}
