using System;
using System.Collections;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Collection and dictionary helpers.
	/// </summary>
	public static partial class Stuff
	{
		/// <summary>
		/// The value stored under key; def when the dictionary has no such key.
		/// </summary>
		public static object DictionaryFind(this IDictionary d, object key, object def)
		{
			if (d == null || key == null || !d.Contains(key)) return def;
			return d[key];
		}

		/// <summary>
		/// Sets key to value, adding it or replacing the value already there.
		/// </summary>
		public static void HashTableAdd(IDictionary d, object key, object value)
		{
			d[key] = value;
		}

		/// <summary>
		/// Copies every entry of source into target, replacing values under the same key.
		/// </summary>
		public static void DictionaryMerge(IDictionary target, IDictionary source)
		{
			foreach (DictionaryEntry de in source)
			{
				target[de.Key] = de.Value;
			}
		}

		/// <summary>
		/// A dictionary with each item as a key (mapped to itself), for membership tests.
		/// </summary>
		public static IDictionary DictionaryFromList(ICollection items)
		{
			Hashtable ht = new Hashtable();
			foreach (object o in items)
			{
				ht[o] = o;
			}
			return ht;
		}

		public static bool ArrayHasData(ICollection c)
		{
			return c != null && c.Count > 0;
		}

		/// <summary>
		/// Adds o, creating the list first when it is null.
		/// </summary>
		public static void ArrayListAdd(ref ArrayList al, object o)
		{
			if (al == null) al = new ArrayList();
			al.Add(o);
		}

		/// <summary>
		/// Adds the items, creating the list first when it is null; nothing happens for no items.
		/// </summary>
		public static void ArrayListAddRange(ref ArrayList al, ICollection c)
		{
			if (c == null || c.Count == 0) return;
			if (al == null) al = new ArrayList();
			al.AddRange(c);
		}

		/// <summary>
		/// Removes each of items from list (through the list's own Remove).
		/// </summary>
		public static void RemoveItems(IList list, ICollection items)
		{
			if (items == null) return;
			foreach (object o in items)
			{
				list.Remove(o);
			}
		}

		/// <summary>
		/// Puts the items in random order in place (Fisher-Yates); a null r uses Stuff.random.
		/// </summary>
		public static void ShuffleList(IList list, Random r)
		{
			if (r == null) r = random;
			for (int i = list.Count - 1; i > 0; i--)
			{
				int j = r.Next(i + 1);
				object o = list[i];
				list[i] = list[j];
				list[j] = o;
			}
		}

		public static string[] StringCollectionToStringArray(ICollection c)
		{
			string[] ret = new string[c.Count];
			int i = 0;
			foreach (object o in c)
			{
				ret[i++] = (string)o;
			}
			return ret;
		}

		public static object[] ObjectCollectionToObjectArray(ICollection c)
		{
			object[] ret = new object[c.Count];
			c.CopyTo(ret, 0);
			return ret;
		}

		/// <summary>
		/// The distinct items in the order of their first occurrence.
		/// </summary>
		public static ArrayList Uniqueify(ICollection c)
		{
			ArrayList ret = new ArrayList();
			Hashtable seen = new Hashtable();
			foreach (object o in c)
			{
				if (seen.Contains(o)) continue;
				seen[o] = true;
				ret.Add(o);
			}
			return ret;
		}

		public static bool Contains(string[] a, string s)
		{
			return a != null && Array.IndexOf(a, s) >= 0;
		}

		/// <summary>
		/// The items of a that are also in b, in a's order.
		/// </summary>
		public static ICollection Intersect(ICollection a, ICollection b)
		{
			Hashtable inB = new Hashtable();
			foreach (object o in b) inB[o] = true;
			ArrayList ret = new ArrayList();
			foreach (object o in a)
			{
				if (inB.Contains(o)) ret.Add(o);
			}
			return ret;
		}

		/// <summary>
		/// The items of a, then those of b not in a.
		/// </summary>
		public static ICollection Union(ICollection a, ICollection b)
		{
			Hashtable inA = new Hashtable();
			ArrayList ret = new ArrayList(a);
			foreach (object o in a) inA[o] = true;
			foreach (object o in b)
			{
				if (!inA.Contains(o)) ret.Add(o);
			}
			return ret;
		}

		public static IList Enumerable2List(IEnumerable e)
		{
			ArrayList ret = new ArrayList();
			foreach (object o in e) ret.Add(o);
			return ret;
		}

		/// <summary>
		/// A copy of the items from index start to the end.
		/// </summary>
		public static IList Sublist(ArrayList al, int start)
		{
			return new ArrayList(al.GetRange(start, al.Count - start));
		}

		/// <summary>
		/// One item of the collection (the first enumerated), or null when it is empty.
		/// </summary>
		public static object GetAnyItem(ICollection c)
		{
			foreach (object o in c) return o;
			return null;
		}
	}
}
