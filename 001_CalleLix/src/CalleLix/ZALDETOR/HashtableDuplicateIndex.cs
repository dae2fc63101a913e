/*
 * Keeps several values per key behind an optional ReaderWriterLock (HashtableDuplicateIndex), and
 * reads and writes HTTP-style header blocks as NameValueCollections (HTTPHeaders). In
 * HashtableDuplicateIndex, writes go through the indexer setter, which adds a value to the key's
 * list; reads return that list or a shared empty list. Remove drops a single value and deletes the
 * key once its last value goes. In HTTPHeaders, Print writes a command line and headers, and Parse
 * reads that layout back, so the two round-trip. Combine merges two collections.
 */
using System;
using System.Collections;
using System.Threading;

namespace CalleLix.ZALDETOR
{

	/// <summary>
	/// Hashtable where each key corresponds to a list of values (so you can have multiple keys with the same name)
	/// </summary>
	public class HashtableDuplicateIndex
	{
		/// <summary>
		/// Shared instance whose static constructor sets ReadOnly, so the indexer setter throws on
		/// it.
		/// </summary>
		public static readonly HashtableDuplicateIndex Empty = new HashtableDuplicateIndex();
		private bool ReadOnly = false;
		static HashtableDuplicateIndex() { Empty.ReadOnly = true; }


		/// <summary>
		/// Stays null when useRWL is false; every lock call checks for null, so such an instance
		/// does no locking.
		/// </summary>
		public readonly ReaderWriterLock rwl;

		public HashtableDuplicateIndex() : this(0) { }
		public HashtableDuplicateIndex(int capacity) : this(capacity, true) { }
		public HashtableDuplicateIndex(int capacity, bool useRWL) : this(new Hashtable(capacity), useRWL) { }
		protected readonly IDictionary ht=null;
		
		/// <summary>
		/// The given dictionary becomes the backing store. Each key maps to an IList of distinct
		/// values.
		/// </summary>
		public HashtableDuplicateIndex(IDictionary dict, bool useRWL)
		{
			if (useRWL)
			{
				this.rwl = new ReaderWriterLock();
			}
			if (ht==null) 
				ht = new Hashtable();
			ht=dict;
		}

		public ICollection Keys
		{
			get
			{
				return ht.Keys;
			}
		}

		/// <summary>
		/// Returns weather or not a key exists
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public virtual bool ContainsKey(object key)
		{
			return ht.Contains(key);
		}
		
		public void Clear()
		{
			if (rwl!=null) rwl.AcquireWriterLock(-1);
			ht.Clear();
			if (rwl!=null) rwl.ReleaseWriterLock();
		}


		/// <summary>
		/// Supply the key and the value of the key-value pair you want to remove
		/// </summary>
		/// <param name="key"></param>
		/// <param name="val"></param>
		public void Remove(object key,object val)
		{
			if (rwl!=null) rwl.AcquireWriterLock(-1);
			try
			{
				// Missing key yields null; the finally block still releases the writer lock after
				// this early return.
				IList alKeyVals = (IList)Stuff.DictionaryFind(ht, key,null);
				if (alKeyVals==null) return;
				if (alKeyVals.Contains(val))
				{
					if (alKeyVals.Count==1)
					{
						ht.Remove(key);
					}
					else
					{
						// Copies into a new ArrayList rather than editing in place, because the
						// stored list may be a fixed-size object[].
						ArrayList al = new ArrayList(alKeyVals);
						al.Remove(val);
						ht[key]=al;
					}
				}
			}
			finally
			{
				if (rwl!=null) rwl.ReleaseWriterLock();
			}
		}

		public object this[object index]
		{
			get
			{
				// Absent keys return this shared empty list instead of null; present keys return
				// the stored list itself, not a copy.
				IList al = Stuff.Empty.listEmpty;
				if (rwl!=null) rwl.AcquireReaderLock(-1);
				if (ht.Contains(index))
				{
					al = (IList)ht[index];
				}
				if (rwl!=null) rwl.ReleaseReaderLock();
				return al;
			}
			set
			{
				if (ReadOnly) throw new NotNowException("You cannot insert data into this readonly object");
				if (rwl!=null) rwl.AcquireWriterLock(-1);
				if (!ht.Contains(index))
				{
					// The first value is stored as a one-element object[], which cannot grow.
					ht[index]=new object[] {value};
				}
				else
				{
					IList alValues = (IList)ht[index];
					// Adding the same value twice under one key is ignored.
					if (!alValues.Contains(value))
					{
						if(alValues is ArrayList)
						{
							alValues.Add(value);
						}
						else
						{
							// Second distinct value: the fixed array is copied into an ArrayList
							// with room for one more, which replaces it. Later values go through
							// the ArrayList branch and are appended in place.
							ArrayList al = new ArrayList(alValues.Count+1);
							al.AddRange(alValues);
							al.Add(value);
							ht[index]=al;
						}
					}
				}
				if (rwl!=null) rwl.ReleaseWriterLock();
			}
		}
	}

	public sealed class HTTPHeaders
	{
		private HTTPHeaders()
		{
		}

		/// <summary>
		/// Splits a value on commas and adds each trimmed piece as its own value, so "a, b" becomes
		/// "a" and "b" under one name.
		/// </summary>
		private static void Add(System.Collections.Specialized.NameValueCollection nvc, string name, string values)
		{
			string[] val = values.Split(new char[] {','});
			foreach(string sIndiv in val)
			{
				string sIndivTrimmed=sIndiv.Trim();
				nvc.Add(name,sIndivTrimmed);
			} //endfor
		}//endmeth Add

		static System.Text.RegularExpressions.Regex NameValueLine = new System.Text.RegularExpressions.Regex(@"^([^ \t:]+)\s*:\s*(.+)[ \t]*", System.Text.RegularExpressions.RegexOptions.Compiled);
		/// <summary>
		/// Only tried after NameValueLine fails, so any such line holding whitespace followed by
		/// text is read as a continuation.
		/// </summary>
		static System.Text.RegularExpressions.Regex ContinuationLine = new System.Text.RegularExpressions.Regex(@"[ \t]+(.+)", System.Text.RegularExpressions.RegexOptions.Compiled);

		/// <summary>
		/// Pass in the text asssuming there is NO COMMAND LINE
		/// </summary>
		/// <param name="sText"></param>
		/// <returns></returns>
		public static System.Collections.Specialized.NameValueCollection Parse(string sText)
		{
			string ignored;
			return Parse(sText, out ignored, false);
		}

		/// <summary>
		/// Parses off the Command line which should be on z-line...
		/// </summary>
		/// <param name="sText"></param>
		/// <param name="Command"></param>
		public static System.Collections.Specialized.NameValueCollection Parse(string sText, out string Command)
		{
			return Parse(sText, out Command, true);
		}

		private static System.Collections.Specialized.NameValueCollection Parse(string sText, out string Command, bool GetCommand)
		{
			Command=null;
			System.Collections.Specialized.NameValueCollection nvcRetVal=new System.Collections.Specialized.NameValueCollection();
			if ( (sText==null) || (sText.Length==0) ) return nvcRetVal;

			string[] saHeaderLines=RegexHelpers.Common.RNorN.Split(sText);
			if (saHeaderLines.Length>0)
			{
				int i=0;
				if (GetCommand)
				{
					// The first line is taken as the command and skipped for header matching.
					Command=saHeaderLines[0];
					i++;
				}
				string sName=null;
				string sValue=null;
				for(; i<saHeaderLines.Length; i++)
				{
					string s=saHeaderLines[i];
					// Each header is held pending in sName/sValue and added only when the next
					// header line or the end arrives, so continuation lines can still be appended.
					// A continuation line before any header is dropped.
					if (NameValueLine.IsMatch(s))
					{
						if (sName !=null)
						{
							Add(nvcRetVal,sName,sValue);
						}
						string[] match=RegexHelpers.Matches(s, NameValueLine, false);
						sName=match[0];
						sValue=match[1];
					}
					else if(ContinuationLine.IsMatch(s))
					{
						if (sValue!=null)
						{
							string[] match=RegexHelpers.Matches(s, ContinuationLine, false);
							// Continuation text is joined to the pending value with one space.
							sValue+=" "+match[0];
						}
					}
				}
				if (sValue!=null)
				{
					Add(nvcRetVal,sName,sValue);
				}
			}
			return nvcRetVal;
		}//endmeth Parse(string)


		/// <summary>
		/// Prints the headers with a command line
		/// </summary>
		/// <param name="Command"></param>
		/// <param name="nvc"></param>
		/// <param name="Continuations"></param>
		/// <returns></returns>
		public static string Print(string Command, System.Collections.Specialized.NameValueCollection nvc, bool Continuations)
		{
			System.Text.StringBuilder sbRetVal=new System.Text.StringBuilder();
            // With Continuations, each value after the first goes on its own line starting with a
            // space, which Parse reads back as a continuation.
            string sep=Continuations ? ",\r\n" : ",";
			if (Command!=null)
			{
				sbRetVal.Append(Command);
				sbRetVal.Append("\r\n");
			}
			if (nvc!=null)
			{
				foreach(string sName in nvc)
				{
					string[] saValues=nvc.GetValues(sName);
					sbRetVal.AppendFormat("{0}:",sName);
                    string formatted = Format.List(saValues, sep, " {0}");
                    sbRetVal.Append(formatted);
					sbRetVal.Append("\r\n");
				}
			}
			// A blank line ends the header block.
			sbRetVal.Append("\r\n");
			return sbRetVal.ToString();
		}//endmeth Print(string,hashtable)

		#region Combining HTTP Headers
		public static System.Collections.Specialized.NameValueCollection Combine(System.Collections.Specialized.NameValueCollection a, System.Collections.Specialized.NameValueCollection b)
		{
			return Combine(a,b,"{1}");
		}
		public static System.Collections.Specialized.NameValueCollection Combine(System.Collections.Specialized.NameValueCollection a, System.Collections.Specialized.NameValueCollection b, string format)
		{
			// Starts from a copy of a. Keys only in b are added. Get returns comma-joined values,
			// so multi-valued keys compare as whole strings.
			System.Collections.Specialized.NameValueCollection retVal = new System.Collections.Specialized.NameValueCollection(a);
			foreach (string key in b.Keys)
			{
				if (null == retVal.Get(key))
				{
					retVal.Add(key, b.Get(key));
				}
				else
				{
					string ours = retVal.Get(key);
					string theirs = b.Get(key);
					if (ours != theirs)
					{
						// {0} is a's value and {1} is b's. With the default "{1}", a="1" and b="2"
						// give "2", while "{0},{1}" gives "1,2".
						retVal.Set(key, string.Format(format, ours, theirs));
					}
				}
			}
			return retVal;
		}
		#endregion

		#region Testing
		[System.Diagnostics.Conditional("DEBUG")]
		private static void Test(bool Continuations)
		{
			System.Collections.Specialized.NameValueCollection nvc=new System.Collections.Specialized.NameValueCollection();
			string Command="foobar";
			nvc.Add("x-h1","world");
			nvc.Add("h2","thomas");
			nvc.Add("x-h1","hello");
			nvc.Add("h3","1111111");
			nvc.Add("h3","2222222");
			nvc.Add("h3","3333333");
			nvc.Add("h3","4444444");
			nvc.Add("h4","foolish man");
			string sText=HTTPHeaders.Print(Command,nvc,Continuations);
			string sText2;
			// Parses with the command flag, so "foobar" comes back as Command before printing
			// again.
			System.Collections.Specialized.NameValueCollection nvc2=HTTPHeaders.Parse(sText,out Command, true);
			sText2=HTTPHeaders.Print(Command,nvc2,Continuations);
		}//endmeth Test()

		[System.Diagnostics.Conditional("DEBUG")]
		public static void Test()
		{
		}
		#endregion

	}//endclass HTTPHeaders

}//endnamespace
