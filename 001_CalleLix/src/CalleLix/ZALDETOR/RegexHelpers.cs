using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Regex helpers and the common expressions in Common.
	/// </summary>
	public sealed class RegexHelpers
	{
		private RegexHelpers()
		{
		}

		public static string[] Matches(string s, Regex r)
		{
			return Matches(s, r, false);
		}

		/// <summary>
		/// The captured groups (1..n, "" for a group that took no part) of the first match, or of
		/// every match in turn when all is true; the whole match when the expression has no
		/// groups. Empty when nothing matches.
		/// </summary>
		public static string[] Matches(string s, Regex r, bool all)
		{
			ArrayList ret = new ArrayList();
			if (s == null) return new string[0];
			int groups = r.GetGroupNumbers().Length;
			for (Match m = r.Match(s); m.Success; m = m.NextMatch())
			{
				if (groups == 1) ret.Add(m.Value);
				for (int i = 1; i < groups; i++) ret.Add(m.Groups[i].Value);
				if (!all) break;
			}
			return (string[])ret.ToArray(typeof(string));
		}

		/// <summary>
		/// Expressions for line ends, header ends and words, and MIME type patterns.
		/// </summary>
		public class Common
		{
			protected Common()
			{
			}

			public static readonly Regex RNorN = new Regex(@"\r\n|\n", RegexOptions.Compiled);
			public static readonly Regex RNRN = new Regex(@"\r\n\r\n", RegexOptions.Compiled);
			public static readonly Regex NN = new Regex(@"\n\n", RegexOptions.Compiled);
			public static readonly Regex RNRNorNN = new Regex(@"\r\n\r\n|\n\n", RegexOptions.Compiled);
			public static readonly Regex NonWordChar = new Regex(@"\W", RegexOptions.Compiled);

			/// <summary>
			/// A pattern for a ';'-separated list of MIME types in which '*' stands for any text,
			/// e.g. "audio/*;video/*". "*/*" and an empty list match every type.
			/// </summary>
			public static string MimeExpression2RegexString(string expressions)
			{
				StringBuilder sb = new StringBuilder();
				foreach (string part in (expressions ?? "").Split(';'))
				{
					string e = part.Trim();
					if (e.Length == 0) continue;
					if (e == "*/*") e = "*";
					if (sb.Length > 0) sb.Append('|');
					sb.Append(Regex.Escape(e).Replace(@"\*", ".*"));
				}
				if (sb.Length == 0) sb.Append(".*");
				return "^(?:" + sb.ToString() + ")$";
			}

			/// <summary>
			/// The compiled, case-insensitive form of MimeExpression2RegexString.
			/// </summary>
			public static Regex MimeExpression2Regex(string expressions)
			{
				return new Regex(MimeExpression2RegexString(expressions), RegexOptions.IgnoreCase | RegexOptions.Compiled);
			}
		}
	}
}
