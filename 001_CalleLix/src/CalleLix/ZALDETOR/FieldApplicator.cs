/*
 * Holds named values in a dictionary and exposes them through the IFieldApplicator get, set and
 * list calls, together with members marked by FieldApplicatorFieldAttribute. Each call first tries
 * the attribute-marked members of the object's runtime type. It falls back to the FieldsByName
 * dictionary only when no such member matches. The first dictionary-path access raises
 * FirstDataAccess once. Static helpers sort, filter, copy and increment fields on any
 * IFieldApplicator, and an indexer lets the object be read and written by key like a dictionary.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Collections.Specialized;
using Diag=System.Diagnostics;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR.Drawing;
using System.Web.UI.WebControls;
using CalleLix.ZALDETOR.Filters;
using System.Web.UI;
using CalleLix.ZALDETOR.Caching;

namespace CalleLix.ZALDETOR
{
	public class FieldApplicator : IFieldApplicator, ICollection, IEnumerable
    {
        public static IFieldApplicator[] CollectionToArray(ICollection col)
        {
            // An ArrayList argument is used as is; any other collection is copied first so ToArray
            // can build a typed array.
            ArrayList al = col is ArrayList ? (ArrayList)col : new ArrayList(col);
            return (IFieldApplicator[])al.ToArray(typeof(IFieldApplicator));
        }


        class FieldApplicatorComparer : IComparer
        {
            public string FieldName;
            public object MissingVal;
            public FieldApplicatorComparer(string fieldName, object missingVal)
            {
                this.FieldName = fieldName;
                this.MissingVal = missingVal;
            }
            public int Compare(object x, object y)
            {
                // Absent fields compare as MissingVal, and the value found for x must implement
                // IComparable or the cast throws.
                x = FieldGet((IFieldApplicator)x, FieldName, MissingVal);
                y = FieldGet((IFieldApplicator)y, FieldName, MissingVal);
                return ((IComparable)x).CompareTo(y);
            }
        }

        public static IList Sort(ICollection items, string fieldName, object missingVal)
        {
            // Sorts a copy, so the caller's collection keeps its order.
            ArrayList al = new ArrayList(items);
            al.Sort(new FieldApplicatorComparer(fieldName, missingVal));
            return al;
        }

		public IDictionary FieldsByName = new HybridDictionary();
		public FieldApplicator() {}
		public FieldApplicator(IDictionary ht) {
			// Only string keys are copied; other keys are skipped without error.
			foreach (object o in ht.Keys)
				if (o is string) {
                    string s = (string)o;
					this.FieldsByName[s] = ht[o];
				}
		}
		public FieldApplicator(FieldApplicator fa) : this(fa.FieldsByName) {}
		public FieldApplicator(IFieldApplicator ifa) : this(ifa, null) {}
	public FieldApplicator(IFieldApplicator ifa, string[] FieldNames) {
            // A null or empty name list means every field the source reports is copied; names the
            // source cannot get are left out.
            if (!Stuff.ArrayHasData(FieldNames)) FieldNames = ifa.FieldNames;
            object val;
			foreach (string FieldName in FieldNames) {
				if (ifa.FieldGet(FieldName, out val)) this.FieldsByName[FieldName] = val;
			}
		}

		int DataAccessCount = 0;
		public event EventHandler FirstDataAccess;
		protected virtual void OnFirstDataAccess(EventArgs e) {
			Stuff.InvokeEvent(FirstDataAccess, this, e, false);
		}
		void FireDataAccessed() {
			// The post-increment test is true only on the first call, so the event fires once per
			// object.
			if (DataAccessCount++ == 0) OnFirstDataAccess(EventArgs.Empty);
		}

		public bool FieldGet(string FieldName, out object Val) {
            // Attribute-marked members win, and the access counter and the dictionary are touched
            // only when no such member matches.
            if (FieldApplicatorFieldAttribute.FieldGet(FieldName, out Val, this, null)) return true;
			this.FireDataAccessed();
			if (!this.FieldsByName.Contains(FieldName)) return false;
			Val = this.FieldsByName[FieldName];
			return true;
		}
		public void FieldSet(string FieldName, object Val) {
            // If a marked member matches but cannot be written, the attribute helper still reports
            // success, so the value is dropped rather than stored in the dictionary.
            if (FieldApplicatorFieldAttribute.FieldSet(FieldName, Val, this)) return;
            this.FireDataAccessed();
			this.FieldsByName[FieldName] = Val;
		}
		public string[] FieldNames {
			get  {
				FireDataAccessed();
				ArrayList col = new ArrayList(this.FieldsByName.Keys);
				// Dictionary keys come first, followed by the names of visible marked members.
				col.AddRange(FieldApplicatorFieldAttribute.FieldNames(this));
				return Stuff.StringCollectionToStringArray(col);
			}
		}
        internal static IFieldApplicator[] ApplyFilters(IList items, int offset, int length, IFilter[] filters, bool keepOnMatch, bool keepOnNoFilters)
        {
            try
            {
                ArrayList col = null;
                if (Stuff.ArrayHasData(items))
                {
                    if (Stuff.ArrayHasData(filters))
                    {
                        // Clips the window to the list's end: with 10 items, offset 8 and length
                        // 5, only 2 items are tested.
                        length = Math.Min(length, items.Count - offset);
                        col = new ArrayList(length);
                        for (int i = 0; i < length; i++)
                        {
                            IFieldApplicator ifa = (IFieldApplicator)items[i + offset];
                            bool keep = true;
                            try
                            {
                                // Every filter must agree for an item to be kept. Filters are
                                // checked from last to first, and the first one that disagrees
                                // stops the loop.
                                for (int j = filters.Length - 1; j >= 0; j--)
                                {
                                    IFilter f = filters[j];
                                    // With keepOnMatch true, an item is dropped when a filter does
                                    // not match. With keepOnMatch false, the XOR inverts the test,
                                    // so an item is dropped when a filter does match.
                                    if (!(f.IsMatch(ifa) ^ !keepOnMatch))
                                    {
                                        keep = false;
                                        break;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // An item whose filter throws is left out, and the scan goes on
                                // with the next item.
                                continue;
                            }
                            if (keep) col.Add(ifa);
                        }
                    }
                    else
                    {
                        if (keepOnNoFilters)
                        {
                            // With no filters, an IFieldApplicator array is returned as is rather
                            // than copied, so the caller gets the same array.
                            if (items is IFieldApplicator[]) return (IFieldApplicator[])items;
                            return (IFieldApplicator[])ArrayList.Adapter(items).ToArray(typeof(IFieldApplicator));
                        }
                        return Vs.NoIfas;
                    }
                }
                // A null or empty items list, or a filtered run that kept nothing, yields the
                // shared empty NoIfas array.
                return Stuff.ArrayHasData(col) ? (IFieldApplicator[])col.ToArray(typeof(IFieldApplicator)) : Vs.NoIfas;
            }
            catch (Exception exc)
            {
                ExceptionManager.Publish(exc);
                throw;
            }

        }
        public static IFieldApplicator[] ApplyFilters(IFieldApplicator[] Items, IFilter[] Filters, bool KeepOnMatch, bool KeepOnNoFilters) {
            return ApplyFilters(Items, 0, Items.Length, Filters, KeepOnMatch, KeepOnNoFilters);
		}
		public static int FieldIncrement(IFieldApplicator ifa, string FieldName, int delta) {
			object cnt;
			int c = 0;
			if (ifa.FieldGet(FieldName, out cnt))
                if (cnt is int) c = (int) cnt;
			c += delta;
			ifa.FieldSet(FieldName, c);
			return c;
		}
        public static object FieldGet(IFieldApplicator ifa, string FieldName, object MissingVal)
        {
            object ret;
            if (ifa.FieldGet(FieldName, out ret)) return ret;
            return MissingVal;

        }
		/// <summary>
		/// Builds a name/value table from the names the object reports, leaving out any name whose
		/// FieldGet returns false.
		/// </summary>
		public static Hashtable GetNameValuePairs(IFieldApplicator ifa) {
			Hashtable ht = new Hashtable();
			string[] names = ifa.FieldNames;
            object val;
			foreach (string name in names)
				if (ifa.FieldGet(name, out val)) ht[name] = val;
			return ht;
		}
		[Diag.Conditional("DEBUG")]
			public static void Debug(IFieldApplicator ifa) {
			Hashtable ht = GetNameValuePairs(ifa);
			DebugMessages.WriteBlock(
				string.Format("IFieldApplicator {0}", ifa.GetHashCode()), 
				Format.Dictionary(ht, "{0}:{1}\n"));
		}
		public sealed class Vs {
			public const string IFieldApplicatorsArrayClipboardName = "IFieldApplicator[]";
			private Vs() {}
			public static readonly IFieldApplicator[] NoIfas = new IFieldApplicator[0];
        }

        public object this[object key]
        {
            get
            {
                // Keys are turned into strings, and a missing field reads as null.
                return FieldGet(this, key.ToString(), null);
            }
            set
            {
                FieldSet(key.ToString(), value);
            }
        }

        public bool Contains(object key)
        {
            object junk;
            // True when the field can be read, whether it comes from a marked member or from the
            // dictionary.
            return FieldGet(key.ToString(), out junk);
        }

        public void Add(object key, object value)
        {
            FieldSet(key.ToString(), value);
        }

        public System.Collections.ICollection Keys
        {
            get { return this.FieldNames; }
        }

        public bool IsFixedSize
        {
            get { return false; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public int Count
        {
            get { return 0; }
        }

        public void CopyTo(Array array, int index)
        {
        }

        public object SyncRoot
        {
            get { return null; }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return null;
        }
    }
}
