/*
 * Maps each substring of each added key that is at least minlen characters long to a value, so a
 * lookup by any such fragment finds the value. Add and AddRange write into a
 * HashtableDuplicateIndex; Find, WordKeys and ToString read it back.
 */
using System;
using System.Collections;
using System.Text;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR
{
	public class StringIndex
	{
		public string name;

		/// <summary>
		/// A value of zero means only the whole key is indexed.
		/// </summary>
		readonly int minlen;

		HashtableDuplicateIndex hdi = new HashtableDuplicateIndex();

		public StringIndex(string name, int minlen) { this.name = name; this.minlen = minlen; }

		public IList Find(string token) { return (IList)hdi[token]; }

		public void AddRange(ICollection keys, object val)
		{
			foreach (string key in keys) Add(key, val);
		}

		public void Add(string key, object val)
		{
			int kl = key.Length;
			// Example with minlen 2 and key "abc": it indexes "ab", "bc", then "abc". If minlen is
			// larger than the key, nothing is indexed.
			int minndx = (0 == minlen) ? key.Length : minlen;
			for (int substrlen = minndx; substrlen <= kl; ++substrlen)
			{
				int i = substrlen;
				int j = 0;
				while (i <= kl)
				{
					// An empty key with minlen 0 is stored once as itself, and the loop then
					// breaks.
					string sstr = (0 == substrlen) ? key : key.Substring(j, substrlen);
					hdi[sstr] = val;
					if (0 == substrlen) break;
					++i;
					++j;
				}
			}
		}

		public ICollection WordKeys
		{
			get
			{
				hdi.rwl.AcquireReaderLock(System.Threading.Timeout.Infinite);
				// The keys are copied under the index's reader lock, so callers can enumerate them
				// without holding it.
				ArrayList ret = new ArrayList(hdi.Keys);
				hdi.rwl.ReleaseReaderLock();
				return ret;
			}
		}

		public override string ToString()
		{
			StringBuilder ret = new StringBuilder();
			ret.AppendFormat("<StringIndex name=\"{0}\" minlen=\"{1}\">\n", name, minlen);
			try
			{
				foreach (string key in hdi.Keys)
				{
					IList l = (IList)hdi[key];
					ret.AppendFormat("\t<Key key=\"{0}\" values=\"{1}\">\n", key, l.Count);
					foreach (object o in l)
					{
						ret.Append("\t\t<Value>\n");
						ret.Append(Format.Indent(o, "\t\t\t"));
						ret.Append("\n\t\t</Value>\n");
					}
					ret.Append("\t</Key>\n");
				}
			}
			catch (InvalidOperationException) { }
			ret.Append("</StringIndex>\n");
			return ret.ToString();
		}
	}
}
