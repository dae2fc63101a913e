using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Parsing and formatting of HTTP request lines, headers and the Gnutella header values
	/// carried over HTTP (servent ids, alternate locations, ranges, authentication).
	/// </summary>
	public sealed class WebHelpers
	{
		private WebHelpers()
		{
		}

		#region Request
		/// <summary>
		/// A parsed request: the request line "VERB data VERSION" and its headers. Obj is the
		/// decoded path of data and ParamsByName its query, so "GET /uri-res/N2R?urn:sha1:X HTTP/1.1"
		/// gives Obj "/uri-res/N2R" and the single key "urn:sha1:X" with a null value.
		/// </summary>
		public class RequestInfo
		{
			public readonly string Verb;
			public readonly string Obj;
			public readonly string Version;
			public readonly IDictionary ParamsByName;
			public readonly NameValueCollection Headers;

			/// <summary>
			/// Throws FormatException when the request line does not have three parts.
			/// </summary>
			public RequestInfo(string requestLine, NameValueCollection headers)
			{
				string data;
				if (!VerbDataVersion(requestLine, out Verb, out data, out Version))
				{
					throw new FormatException(string.Format("Bad request line: {0}", requestLine));
				}
				int q = data.IndexOf('?');
				Obj = Uri.UnescapeDataString(q < 0 ? data : data.Substring(0, q));
				ParamsByName = ParseGetParams(q < 0 ? null : data.Substring(q));
				Headers = headers == null ? new NameValueCollection() : headers;
			}

			public bool IsHead
			{
				get { return Verb == "HEAD"; }
			}
		}

		public sealed class VerbStrings
		{
			private VerbStrings()
			{
			}

			/// <summary>
			/// The HTTP methods; other words a socket may start with (GIV, GNUTELLA) are not here.
			/// </summary>
			private static readonly string[] Standard = { "GET", "HEAD", "POST", "PUT", "DELETE", "OPTIONS", "TRACE", "CONNECT" };

			public static bool IsStandardVerb(string verb)
			{
				return Array.IndexOf(Standard, verb) >= 0;
			}

			public static bool IsGetOrHead(string verb)
			{
				return verb == "GET" || verb == "HEAD";
			}
		}

		public sealed class HeaderValues
		{
			private HeaderValues()
			{
			}

			public sealed class Connection
			{
				private Connection()
				{
				}
				public const string KeepAlive = "Keep-Alive";
				public const string Closed = "close";
			}
		}

		/// <summary>
		/// Splits "VERB data VERSION". Data may itself hold spaces (old clients send file names
		/// unescaped), so the verb ends at the first space and the version starts after the last.
		/// </summary>
		public static bool VerbDataVersion(string line, out string verb, out string data, out string version)
		{
			verb = data = version = null;
			if (line == null) return false;
			line = line.Trim();
			int first = line.IndexOf(' ');
			int last = line.LastIndexOf(' ');
			if (first <= 0 || last <= first) return false;
			string d = line.Substring(first + 1, last - first - 1).Trim();
			if (d.Length == 0) return false;
			verb = line.Substring(0, first);
			data = d;
			version = line.Substring(last + 1);
			return true;
		}

		/// <summary>
		/// Parses a query ("?a=1&amp;b" or "a=1&amp;b") into an ordered dictionary of decoded keys
		/// and values; a key without '=' gets a null value. The first of repeated keys is kept.
		/// </summary>
		public static IDictionary ParseGetParams(string query)
		{
			IDictionary rc = new OrderedDictionary();
			if (string.IsNullOrEmpty(query)) return rc;
			if (query[0] == '?') query = query.Substring(1);
			foreach (string part in query.Split('&'))
			{
				if (part.Length == 0) continue;
				int eq = part.IndexOf('=');
				string key = HttpUtility.UrlDecode(eq < 0 ? part : part.Substring(0, eq));
				if (key.Length == 0 || rc.Contains(key)) continue;
				rc.Add(key, eq < 0 ? null : HttpUtility.UrlDecode(part.Substring(eq + 1)));
			}
			return rc;
		}

		/// <summary>
		/// All values of the named headers, name by name in the order given.
		/// </summary>
		public static IEnumerable<string> HeaderGetValues(NameValueCollection headers, params string[] names)
		{
			if (headers == null) yield break;
			foreach (string name in names)
			{
				string[] values = headers.GetValues(name);
				if (values == null) continue;
				foreach (string v in values)
				{
					yield return v;
				}
			}
		}
		#endregion

		#region Hosts
		/// <summary>
		/// An IP literal (brackets of an IPv6 uri host allowed), or null for a host name.
		/// </summary>
		public static IPAddress ParseHost(string host)
		{
			if (string.IsNullOrEmpty(host)) return null;
			host = host.Trim();
			if (host.StartsWith("[") && host.EndsWith("]")) host = host.Substring(1, host.Length - 2);
			IPAddress ipa;
			return IPAddress.TryParse(host, out ipa) ? ipa : null;
		}

		/// <summary>
		/// Splits "host:port"; a missing or unreadable port gives 0.
		/// </summary>
		public static void ParseHostPort(string s, out string host, out int port)
		{
			port = 0;
			s = s == null ? "" : s.Trim();
			int colon = s.LastIndexOf(':');
			// More than one colon without brackets is a bare IPv6 address with no port.
			if (colon < 0 || (s.IndexOf(':') != colon && !s.StartsWith("[")))
			{
				host = s;
				return;
			}
			host = s.Substring(0, colon);
			if (host.StartsWith("[") && host.EndsWith("]")) host = host.Substring(1, host.Length - 2);
			if (!int.TryParse(s.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port > IPEndPoint.MaxPort)
			{
				port = 0;
			}
		}

		/// <summary>
		/// Parses "address:port"; throws FormatException unless both parts are valid.
		/// </summary>
		public static void ParseAddrPort(string s, out IPAddress addr, out int port)
		{
			IPEndPoint ep;
			if (!Host(s, out ep)) throw new FormatException(string.Format("Not an address:port: {0}", s));
			addr = ep.Address;
			port = ep.Port;
		}

		/// <summary>
		/// Parses "address:port" into an end point. Host names and missing ports give false.
		/// </summary>
		public static bool Host(string s, out IPEndPoint ep)
		{
			ep = null;
			string h;
			int p;
			ParseHostPort(s, out h, out p);
			IPAddress ipa = ParseHost(h);
			if (ipa == null || p <= 0) return false;
			ep = new IPEndPoint(ipa, p);
			return true;
		}

		/// <summary>
		/// "address:port", with brackets around an IPv6 address.
		/// </summary>
		public static string Host(IPEndPoint ep)
		{
			if (ep == null) throw new ArgumentNullException("ep");
			if (ep.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
			{
				return string.Format(CultureInfo.InvariantCulture, "[{0}]:{1}", ep.Address, ep.Port);
			}
			return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", ep.Address, ep.Port);
		}
		#endregion

		#region Html
		/// <summary>
		/// Text for an HTML page: encoded, with each line break (CRLF, LF or CR) turned into
		/// &lt;br&gt;. Null gives "".
		/// </summary>
		public static string HtmlBreakText(string s)
		{
			if (s == null) return "";
			return Regex.Replace(HttpUtility.HtmlEncode(s), "\r\n|\n|\r", "<br>\r\n");
		}
		#endregion

		#region Gnutella headers
		/// <summary>
		/// A servent id as the 32 hex digits sent in X-Gnutella-Servent-ID and Servent-ID.
		/// </summary>
		public static string ServentID(byte[] id)
		{
			if (id == null) return "";
			StringBuilder sb = new StringBuilder(id.Length * 2);
			foreach (byte b in id)
			{
				sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Reads hex digits back into an id. A missing header or text that is not hex gives null,
		/// since many servents send no id at all.
		/// </summary>
		public static void ServentID(string s, out byte[] id)
		{
			id = null;
			if (s == null) return;
			s = s.Trim();
			if (s.Length == 0 || s.Length % 2 != 0) return;
			byte[] rc = new byte[s.Length / 2];
			for (int i = 0; i < rc.Length; i++)
			{
				if (!byte.TryParse(s.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rc[i])) return;
			}
			id = rc;
		}

		/// <summary>
		/// One X-Gnutella-Alternate-Location entry: the url, a space, and the UTC time it was last
		/// seen, e.g. "http://1.2.3.4:6346/uri-res/N2R?urn:sha1:X 2003-01-02T03:04:05Z".
		/// </summary>
		public static string AlternateLocation(string uri, DateTime dt)
		{
			if (dt == DateTime.MinValue) return uri;
			return string.Format(CultureInfo.InvariantCulture, "{0} {1:yyyy-MM-ddTHH:mm:ssZ}", uri, dt.ToUniversalTime());
		}

		/// <summary>
		/// Reads an entry written by AlternateLocation. The time is optional (MinValue when absent
		/// or unreadable); the url must be absolute.
		/// </summary>
		public static bool AlternateLocation(string s, out string url, out DateTime dt)
		{
			url = null;
			dt = DateTime.MinValue;
			if (s == null) return false;
			s = s.Trim();
			int sp = s.IndexOf(' ');
			string u = sp < 0 ? s : s.Substring(0, sp);
			Uri parsed;
			if (!Uri.TryCreate(u, UriKind.Absolute, out parsed)) return false;
			url = u;
			if (sp >= 0)
			{
				DateTime.TryParse(s.Substring(sp + 1).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt);
			}
			return true;
		}
		#endregion

		#region Ranges and dates
		/// <summary>
		/// Groups: first byte, last byte, total size (or *) of "bytes 0-99/1000". Some servents put
		/// '=' after "bytes".
		/// </summary>
		public static readonly Regex rContentRange = new Regex(@"bytes\s*[ =]\s*([0-9]+)\s*-\s*([0-9]+)\s*/\s*([0-9]+|\*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

		private static readonly Regex rRange = new Regex(@"bytes\s*=?\s*([0-9]*)\s*-\s*([0-9]*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

		/// <summary>
		/// Applies a Range header to the inclusive start and end given as the whole item:
		/// "bytes=a-b" gives a..b (b no further than end), "bytes=a-" gives a..end and "bytes=-n"
		/// the last n bytes. An unreadable header leaves both unchanged.
		/// </summary>
		public static void Range(string header, ref long start, ref long end)
		{
			if (header == null) return;
			Match m = rRange.Match(header);
			if (!m.Success) return;
			string a = m.Groups[1].Value;
			string b = m.Groups[2].Value;
			if (a.Length > 0)
			{
				start = long.Parse(a, CultureInfo.InvariantCulture);
				if (b.Length > 0)
				{
					end = Math.Min(end, long.Parse(b, CultureInfo.InvariantCulture));
				}
			}
			else if (b.Length > 0)
			{
				start = Math.Max(0, end + 1 - long.Parse(b, CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// "bytes first-last/size" for Content-Range.
		/// </summary>
		public static string ContentRange(long start, long end, long size)
		{
			return string.Format(CultureInfo.InvariantCulture, "bytes {0}-{1}/{2}", start, end, size);
		}

		/// <summary>
		/// X-Available-Ranges from a list of Region1D: "bytes 0-1023,4096-8191".
		/// </summary>
		public static string AvailableRanges(IList regions)
		{
			StringBuilder sb = new StringBuilder("bytes ");
			for (int i = 0; i < regions.Count; i++)
			{
				Region1D r = (Region1D)regions[i];
				if (i > 0) sb.Append(',');
				sb.AppendFormat(CultureInfo.InvariantCulture, "{0}-{1}", r.start, r.start + r.len - 1);
			}
			return sb.ToString();
		}

		/// <summary>
		/// An HTTP date (RFC 1123, GMT).
		/// </summary>
		public static string LastModified(DateTime dt)
		{
			return dt.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture);
		}
		#endregion

		#region Authentication
		/// <summary>
		/// name[=value] pairs of a challenge; a value may be quoted.
		/// </summary>
		private static readonly Regex rAuthItem = new Regex(@"([^\s=,]+)(?:\s*=\s*(""(?:[^""\\]|\\.)*""|[^\s,]*))?", RegexOptions.Compiled);

		/// <summary>
		/// One collection per challenge in the WWW-Authenticate headers: "AuthType" holds the
		/// scheme as sent, and each parameter (realm, ...) its unquoted value.
		/// </summary>
		public static NameValueCollection[] ParseAuthentication(WebHeaderCollection headers)
		{
			ArrayList rc = new ArrayList();
			string[] values = headers == null ? null : headers.GetValues("WWW-Authenticate");
			if (values != null)
			{
				foreach (string v in values)
				{
					NameValueCollection current = null;
					foreach (Match m in rAuthItem.Matches(v))
					{
						if (!m.Groups[2].Success)
						{
							current = new NameValueCollection();
							current.Add("AuthType", m.Groups[1].Value);
							rc.Add(current);
						}
						else if (current != null)
						{
							current.Add(m.Groups[1].Value, Unquote(m.Groups[2].Value));
						}
					}
				}
			}
			return (NameValueCollection[])rc.ToArray(typeof(NameValueCollection));
		}

		/// <summary>
		/// An Authorization header: "AuthType" is the scheme as sent; for Basic, "BasicToken" is the
		/// base64 text, for other schemes the parameters are added by name. Null for no header.
		/// </summary>
		public static NameValueCollection ParseAuthorization(string header)
		{
			if (header == null) return null;
			header = header.Trim();
			if (header.Length == 0) return null;
			int sp = header.IndexOf(' ');
			string scheme = sp < 0 ? header : header.Substring(0, sp);
			string rest = sp < 0 ? "" : header.Substring(sp + 1).Trim();
			NameValueCollection rc = new NameValueCollection();
			rc.Add("AuthType", scheme);
			if (string.Equals(scheme, "basic", StringComparison.OrdinalIgnoreCase))
			{
				rc.Add("BasicToken", rest);
			}
			else
			{
				foreach (Match m in rAuthItem.Matches(rest))
				{
					rc.Add(m.Groups[1].Value, m.Groups[2].Success ? Unquote(m.Groups[2].Value) : null);
				}
			}
			return rc;
		}

		private static string Unquote(string s)
		{
			if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
			{
				return Regex.Replace(s.Substring(1, s.Length - 2), @"\\(.)", "$1");
			}
			return s;
		}
		#endregion
	}
}
