/*
 * Marks public fields and properties as named values for IFieldApplicator implementations, and
 * supplies the reflection helpers that read, write and list them. FindIt looks up the marked
 * member for a type and a name. It caches each result, including a miss, in a shared synchronized
 * cache of 384 entries keyed by the type's full name and the field name. FieldGet and FieldSet use
 * that member when one is found and otherwise fall back to an optional dictionary. Proxy applies
 * the same rules to a host object paired with a dictionary.
 */
using System;
using System.Collections;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using Diag=System.Diagnostics;
using System.Reflection;

namespace CalleLix.ZALDETOR {
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class FieldApplicatorFieldAttribute : Attribute {
		/// <summary>
		/// With CanSet false, writes to the member are ignored without error. With Visible false,
		/// the name is hidden from FieldNames, but get and set by name still work.
		/// </summary>
		readonly bool CanSet_p;
		readonly string Name_p;
		readonly bool Visible_p;
		private static readonly CalleLix.ZALDETOR.Caching.ICache FindItCache = CalleLix.ZALDETOR.Caching.Cache.Synchronized(new CalleLix.ZALDETOR.Caching.CacheRandom(384));
		/// <summary>
		/// Per-thread scratch list reused by FieldNames, so callers on different threads never
		/// share it.
		/// </summary>
		[ThreadStatic] static ArrayList FieldNameList;
		public FieldApplicatorFieldAttribute() : this(null, true) {}
		public FieldApplicatorFieldAttribute(string name) : this(name, true) {}
		public FieldApplicatorFieldAttribute(bool canSet) : this(null, canSet) {}
		public FieldApplicatorFieldAttribute(string name, bool canSet) : this(name, canSet, true) {}
		public FieldApplicatorFieldAttribute(string name, bool canSet, bool visible) {
			this.CanSet_p = canSet;
			this.Name_p = name;
			this.Visible_p = visible;
		}
		public bool CanSet { get { return this.CanSet_p; } }
		public string Name { get { return this.Name_p; } }
		public bool Visible { get { return this.Visible_p; } }

		public static bool FieldSet(string fieldName, object val, object context, IDictionary dict) {
			FindItResult mi = FindIt(fieldName, context.GetType());
			// With no marked member, the value goes to the dictionary if one is given; without a
			// dictionary, false tells the caller to store the value itself.
			if (mi == null) {
				if (dict == null) return false;
				dict[fieldName] = val;
				return true;
			}
			// A marked member that is read-only or flagged CanSet false still returns true, so the
			// caller does not fall back to its dictionary and the value is lost.
			if (!mi.attr.CanSet || !mi.CanWrite) return true;
			VarInfo.MISetValue(mi.mi, context, val);
			return true;
		}
		public static bool FieldSet(string fieldName, object val, object context) {
			return FieldSet(fieldName, val, context, null);
		}
		public static bool FieldGet(string fieldName, out object val, object context, IDictionary dict) {
			val = null;
			FindItResult mi = FindIt(fieldName, context.GetType());
			if (mi == null) {
				// Without a marked member the dictionary is consulted; an absent key gives false
				// with val left null.
				if (dict == null || !dict.Contains(fieldName)) return false;
				val = dict[fieldName];
				return true;
			}
			val = VarInfo.MIGetValue(mi.mi, context);
			return true;
		}
		public static string[] FieldNames(object context, IDictionary dict) {
			if (FieldNameList == null) FieldNameList = new ArrayList();
			ArrayList col = FieldNameList;
            try {
                Type t = context.GetType();
                MemberInfo[] mi = t.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetField | BindingFlags.SetField | BindingFlags.GetProperty | BindingFlags.SetProperty);
                foreach (MemberInfo m in mi) {
                    // Listing looks only at attributes declared on the member itself (inherit
                    // false), while FindIt also accepts inherited ones.
                    object[] attrs = m.GetCustomAttributes(typeof(FieldApplicatorFieldAttribute),false);
                    if (attrs.Length == 0) continue;
                    foreach (Attribute attr in attrs) {
                        FieldApplicatorFieldAttribute f = attr as FieldApplicatorFieldAttribute;
                        if (f == null || !f.Visible) continue;
                        // An attribute without a Name publishes the member's own name.
                        string name = (f.Name == null) ? m.Name : f.Name;
                        col.Add(name);
                    }
                }
                if (dict != null) col.AddRange(dict.Keys);
                // The array is built before the finally block clears the scratch list for the next
                // call.
                return Stuff.StringCollectionToStringArray(col);
            } finally {
                col.Clear();
            }
		}

        public static string[] FieldNames(object context)
        {
            return FieldNames(context, null);
        }
		private class FindItResult {
			public readonly FieldApplicatorFieldAttribute attr;
			public readonly MemberInfo mi;
			public readonly bool CanWrite;
			public FindItResult(string fieldName, Type t, FieldApplicatorFieldAttribute attr, MemberInfo mi) {
				this.attr = attr;
				this.mi = mi;
				// Whether the member can be written is worked out once here and cached with the
				// result.
				this.CanWrite = VarInfo.MICanWrite(mi);
			}
		}
		private static FindItResult FindIt(string fieldName, Type t) {
			FindItResult ret=null;
			object mio;
			// For example, field Count on type A.B gives the key "A.B.Count".
			string key = t.FullName+"."+fieldName;
			if (FindItCache.Find(key, out mio)) {
				ret = (FindItResult)mio;
			} else {
				FieldApplicatorFieldAttribute attr = null;
				MemberInfo mi=null;
				MemberInfo[] mis = t.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetField | BindingFlags.SetField | BindingFlags.GetProperty | BindingFlags.SetProperty);
				foreach (MemberInfo m in mis) {
					// The first marked member whose effective name equals fieldName wins, and the
					// comparison is case-sensitive.
					mi = m;
					object[] attrs = mi.GetCustomAttributes(typeof(FieldApplicatorFieldAttribute),true);
					if (attrs.Length == 0) continue;
					foreach (Attribute a in attrs) {
						attr = a as FieldApplicatorFieldAttribute;
                        if (attr != null)
                        {
                            string nm = attr.Name == null ? mi.Name : attr.Name;
                            if (nm != fieldName) continue;
                            ret = new FindItResult(fieldName, t, attr, mi);
                            FindItCache.Add(key, ret);
                            return ret;
                        } 
					}
				}
                FindItCache.Add(key, null);							// Cache the "not found" result
			}
			return ret;
		}
        public class Proxy
        {
            public readonly object Host;
            public readonly IDictionary FieldsByName;
            public Proxy(object host, IDictionary fieldsByName)
            {
                this.Host = host;
                this.FieldsByName = fieldsByName;
            }
            public event EventHandler FirstDataAccess;
            protected virtual void OnFirstDataAccess(EventArgs e)
            {
                Stuff.InvokeEvent(FirstDataAccess, this, e, false);
            }
            int DataAccessCount = 0;
            void FireDataAccessed()
            {
                // FirstDataAccess fires only on the first dictionary-path access.
                if (DataAccessCount++ == 0)
                    OnFirstDataAccess(EventArgs.Empty);
            }
            public bool FieldGet(string FieldName, out object Val)
            {
                if (FieldApplicatorFieldAttribute.FieldGet(FieldName, out Val, this.Host, null)) return true;
                FireDataAccessed();
                // A null dictionary means only the host's marked members exist.
                if (FieldsByName != null && FieldsByName.Contains(FieldName))
                {
                    Val = FieldsByName[FieldName];
                    return true;
                }
                return false;
            }
            public void FieldSet(string FieldName, object Val)
            {
                // When the host has no marked member for the name and FieldsByName is null, the
                // value is discarded.
                if (FieldApplicatorFieldAttribute.FieldSet(FieldName, Val, this.Host)) return;
                if (FieldsByName != null)
                {
                    FireDataAccessed();
                    FieldsByName[FieldName] = Val;
                }
            }
            public string[] FieldNames
            {
                get
                {
                    FireDataAccessed();
                    ArrayList col = new ArrayList();
                    if (FieldsByName != null)
                        col.AddRange(FieldsByName.Keys);
                    col.AddRange(FieldApplicatorFieldAttribute.FieldNames(Host));
                    return Stuff.StringCollectionToStringArray(col);
                }
            }
        }
        [Diag.ConditionalAttribute("DEBUG")]
        public static void Test()
        {
        }
	}
}
