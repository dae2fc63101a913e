using System;
using System.Collections;
using System.Collections.Specialized;
using System.Drawing;
using System.Net;
using System.Text;
using System.Web;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Text for people to read: sizes, rates, spans, hosts, versions, lists and indented blocks.
	/// </summary>
	public sealed class Format
	{
		private Format()
		{
		}

		#region Numbers and values
		private static readonly string[] SizeUnits = new string[] { "KB", "MB", "GB", "TB", "PB", "EB" };

		/// <summary>
		/// Below 1024 the count of bytes, else the largest unit of 1024 that keeps the number at
		/// least 1, with one decimal: 1536 gives "1.5 KB".
		/// </summary>
		public static string FileSize(long bytes)
		{
			if (Math.Abs(bytes) < 1024)
			{
				return string.Format("{0} bytes", bytes);
			}
			double d = bytes;
			int u = -1;
			while (Math.Abs(d) >= 1024 && u < SizeUnits.Length - 1)
			{
				d /= 1024;
				u++;
			}
			return string.Format("{0:0.#} {1}", d, SizeUnits[u]);
		}

		public static string BytesPerSecond(long bytesPerSecond)
		{
			return FileSize(bytesPerSecond) + "/s";
		}

		public static string Ratio(object a, object b)
		{
			return string.Format("{0}/{1}", a, b);
		}

		public static string TimeSpan(TimeSpan ts)
		{
			return TimeSpan(ts, false);
		}

		/// <summary>
		/// As a clock, "1:02:03" or "2:03"; otherwise in words without zero parts, "1d 2h 3m 4s"
		/// (a span under a second gives "0s").
		/// </summary>
		public static string TimeSpan(TimeSpan ts, bool clock)
		{
			return TimeSpan(ts, clock, null);
		}

		/// <summary>
		/// As TimeSpan(ts, clock), with the numbers written by provider (null: the current culture).
		/// </summary>
		public static string TimeSpan(TimeSpan ts, bool clock, IFormatProvider provider)
		{
			string sign = (ts.Ticks < 0) ? "-" : "";
			ts = ts.Duration();
			if (clock)
			{
				return (ts.TotalHours >= 1)
					? string.Format(provider, "{0}{1}:{2:00}:{3:00}", sign, (long)ts.TotalHours, ts.Minutes, ts.Seconds)
					: string.Format(provider, "{0}{1}:{2:00}", sign, ts.Minutes, ts.Seconds);
			}
			StringBuilder sb = new StringBuilder(sign);
			if (ts.Days > 0) sb.AppendFormat(provider, "{0}d ", ts.Days);
			if (ts.Hours > 0) sb.AppendFormat(provider, "{0}h ", ts.Hours);
			if (ts.Minutes > 0) sb.AppendFormat(provider, "{0}m ", ts.Minutes);
			if (ts.Seconds > 0 || sb.Length == sign.Length) sb.AppendFormat(provider, "{0}s", ts.Seconds);
			return sb.ToString().TrimEnd();
		}

		/// <summary>
		/// A protocol version such as 0.6, always with at least one decimal.
		/// </summary>
		public static string Version(double v)
		{
			return v.ToString("0.0##", System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The first fieldCount parts of v: (1.2.3.4, 2) gives "1.2".
		/// </summary>
		public static string Version(Version v, int fieldCount)
		{
			return v.ToString(fieldCount);
		}

		/// <summary>
		/// "RRGGBB", for HTML after a '#'.
		/// </summary>
		public static string Color2Hex(Color c)
		{
			return string.Format("{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
		}

		/// <summary>
		/// "address:port" ("[address]:port" for IPv6), "host:port" for a DnsEndPoint; null gives
		/// "".
		/// </summary>
		public static string Host(EndPoint ep)
		{
			if (ep == null) return string.Empty;
			DnsEndPoint dns = ep as DnsEndPoint;
			return (dns != null) ? string.Format("{0}:{1}", dns.Host, dns.Port) : ep.ToString();
		}

		/// <summary>
		/// "name:port" when the name has data, else "address:port"; with both, "name[address]:port".
		/// </summary>
		public static string Host(string name, IPAddress addr, int port, bool both)
		{
			if (name == null || name.Trim().Length == 0)
			{
				return Host(new IPEndPoint(addr, port));
			}
			return both
				? string.Format("{0}[{1}]:{2}", name, addr, port)
				: string.Format("{0}:{1}", name, port);
		}
		#endregion

		#region Collections
		public static string List(IEnumerable items, string separator)
		{
			return List(items, separator, "{0}");
		}

		/// <summary>
		/// Each item through itemFormat ({0} is the item), joined by separator (null for none).
		/// </summary>
		public static string List(IEnumerable items, string separator, string itemFormat)
		{
			StringBuilder sb = new StringBuilder();
			bool first = true;
			foreach (object o in items)
			{
				if (!first && separator != null) sb.Append(separator);
				sb.AppendFormat(itemFormat, o);
				first = false;
			}
			return sb.ToString();
		}

		public static string Dictionary(IDictionary d)
		{
			return Dictionary(d, "{0}={1}\n");
		}

		/// <summary>
		/// Each entry through format ({0} key, {1} value), one after the other.
		/// </summary>
		public static string Dictionary(IDictionary d, string format)
		{
			StringBuilder sb = new StringBuilder();
			foreach (DictionaryEntry de in d)
			{
				sb.AppendFormat(format, de.Key, de.Value);
			}
			return sb.ToString();
		}

		/// <summary>
		/// One "name: value" line per value, the form HTTPHeaders.Parse reads back.
		/// </summary>
		public static string NameValueCollection(NameValueCollection nvc)
		{
			return NameValueCollection(nvc, "{0}: {1}\r\n");
		}

		/// <summary>
		/// Each value through format ({0} name, {1} value); a name with several values gives
		/// several entries, a name without values none.
		/// </summary>
		public static string NameValueCollection(NameValueCollection nvc, string format)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string name in nvc)
			{
				foreach (string val in nvc.GetValues(name) ?? new string[0])
				{
					sb.AppendFormat(format, name, val);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// "a=1&amp;b=2" with names and values URL-encoded; a name with several values appears
		/// once per value, a name without values not at all.
		/// </summary>
		public static string DictionaryURLEncode(NameValueCollection nvc)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string name in nvc)
			{
				foreach (string val in nvc.GetValues(name) ?? new string[0])
				{
					if (sb.Length > 0) sb.Append('&');
					sb.AppendFormat("{0}={1}", HttpUtility.UrlEncode(name), HttpUtility.UrlEncode(val));
				}
			}
			return sb.ToString();
		}
		#endregion

		#region Text blocks
		public static string Indent(object o)
		{
			return Indent(o, "\t");
		}

		/// <summary>
		/// o.ToString() with indent put before every line; null gives "".
		/// </summary>
		public static string Indent(object o, string indent)
		{
			if (o == null) return string.Empty;
			string[] lines = o.ToString().Split('\n');
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < lines.Length; i++)
			{
				if (i > 0) sb.Append('\n');
				// A trailing newline gives an empty last piece, which gets no indent.
				if (lines[i].Length > 0 || i < lines.Length - 1) sb.Append(indent);
				sb.Append(lines[i]);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Breaks every line longer than width into pieces of width characters.
		/// </summary>
		public static string InsertLineBreaks(string s, int width)
		{
			StringBuilder sb = new StringBuilder(s.Length + s.Length / width + 1);
			int col = 0;
			foreach (char c in s)
			{
				if (c == '\n')
				{
					col = 0;
				}
				else if (col == width)
				{
					sb.Append('\n');
					col = 1;
				}
				else
				{
					col++;
				}
				sb.Append(c);
			}
			return sb.ToString();
		}
		#endregion
	}
}
