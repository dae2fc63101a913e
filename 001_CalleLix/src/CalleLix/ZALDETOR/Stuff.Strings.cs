using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// String, regex and XML text helpers.
	/// </summary>
	public static partial class Stuff
	{
		private static readonly Encoding TextEncoding = new UTF8Encoding(false);

		public static bool StringHasData(this string s)
		{
			return s != null && s.Length > 0;
		}

		public static bool StringHasNoData(this string s)
		{
			return s == null || s.Length == 0;
		}

		private static int StringFind(string s, string separator, bool first)
		{
			return first ? s.IndexOf(separator, StringComparison.Ordinal) : s.LastIndexOf(separator, StringComparison.Ordinal);
		}

		/// <summary>
		/// The text before the first (first true) or last (first false) separator; the whole text
		/// when there is no separator.
		/// </summary>
		public static string StringLeft(string s, string separator, bool first)
		{
			int i = StringFind(s, separator, first);
			return i < 0 ? s : s.Substring(0, i);
		}

		/// <summary>
		/// The text after the first (first true) or last (first false) separator; "" when there
		/// is no separator.
		/// </summary>
		public static string StringRight(string s, string separator, bool first)
		{
			int i = StringFind(s, separator, first);
			return i < 0 ? "" : s.Substring(i + separator.Length);
		}

		/// <summary>
		/// Splits at the first (first true) or last (first false) separator. Without a separator
		/// left is the whole text and right is "".
		/// </summary>
		public static void StringSides(this string s, string separator, bool first, out string left, out string right)
		{
			left = StringLeft(s, separator, first);
			right = StringRight(s, separator, first);
		}

		/// <summary>
		/// Every line break, "\n" or "\r\n", as "\r\n".
		/// </summary>
		public static string N2RN(string s)
		{
			if (s == null) return null;
			return s.Replace("\r\n", "\n").Replace("\n", "\r\n");
		}

		private static readonly Regex rCamelBreak = new Regex(@"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", RegexOptions.Compiled);

		/// <summary>
		/// "MaxRetryCount" gives "Max Retry Count", "HTTPPort" gives "HTTP Port".
		/// </summary>
		public static string SpacedStringFromCamelString(string s)
		{
			return rCamelBreak.Replace(s, " ");
		}

		private static readonly Regex rNonWord = new Regex(@"\W+", RegexOptions.Compiled);

		/// <summary>
		/// The words of s, split at runs of non-word characters.
		/// </summary>
		public static IEnumerable TokenizeString(string s)
		{
			ArrayList ret = new ArrayList();
			foreach (string t in rNonWord.Split(s))
			{
				if (t.Length > 0) ret.Add(t);
			}
			return ret;
		}

		/// <summary>
		/// Every substring of s at least minLength long, other than s itself.
		/// </summary>
		public static ICollection SubStrings(string s, int minLength)
		{
			ArrayList ret = new ArrayList();
			for (int len = minLength; len < s.Length; len++)
			{
				for (int i = 0; i + len <= s.Length; i++)
				{
					ret.Add(s.Substring(i, len));
				}
			}
			return ret;
		}

		public static string[] RegexMatches(string s, Regex r, bool all)
		{
			return RegexHelpers.Matches(s, r, all);
		}

		/// <summary>
		/// A pattern matching any of the strings literally; one that matches nothing for an
		/// empty list.
		/// </summary>
		public static string RegexStringFromStringList(ICollection strings)
		{
			if (strings.Count == 0) return "(?!)";
			StringBuilder sb = new StringBuilder();
			foreach (object o in strings)
			{
				if (sb.Length > 0) sb.Append('|');
				sb.Append(Regex.Escape(o.ToString()));
			}
			return sb.ToString();
		}

		/// <summary>
		/// "" for null; the items of a collection joined with ", "; otherwise ToString().
		/// </summary>
		public static string Object2String(object o)
		{
			if (o == null) return "";
			if (o is string) return (string)o;
			if (o is ICollection)
			{
				StringBuilder sb = new StringBuilder();
				foreach (object i in (ICollection)o)
				{
					if (sb.Length > 0) sb.Append(", ");
					sb.Append(Object2String(i));
				}
				return sb.ToString();
			}
			return o.ToString();
		}

		/// <summary>
		/// The text as UTF-8 bytes in a stream positioned at its start.
		/// </summary>
		public static Stream String2Stream(string s)
		{
			return new MemoryStream(TextEncoding.GetBytes(s), false);
		}

		/// <summary>
		/// Reads the rest of the stream as text (UTF-8 unless a byte order mark says otherwise).
		/// </summary>
		public static string StringFromStream(Stream s)
		{
			return new StreamReader(s, TextEncoding, true).ReadToEnd();
		}

		public static XmlElement XmlString2XmlElement(string xml)
		{
			XmlDocument xd = new XmlDocument();
			xd.LoadXml(xml);
			return xd.DocumentElement;
		}

		/// <summary>
		/// A writer into memory; XmlTWClose gives what was written.
		/// </summary>
		public static XmlTextWriter XmlTWCreate()
		{
			return new XmlTextWriter(new MemoryStream(), TextEncoding);
		}

		/// <summary>
		/// Closes a writer from XmlTWCreate, sets it to null and returns the text written.
		/// </summary>
		public static string XmlTWClose(ref XmlTextWriter xtw)
		{
			xtw.Flush();
			string ret = TextEncoding.GetString(((MemoryStream)xtw.BaseStream).ToArray());
			xtw.Close();
			xtw = null;
			return ret;
		}
	}
}
