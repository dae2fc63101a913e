using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace CalleLix.ZALDETOR.Filters
{
	/// <summary>
	/// Matches text the way a search engine reads a query: every word must occur in it, a
	/// "quoted phrase" counts as one word, and a word or phrase with a leading '-' must not occur.
	/// Words are found anywhere in the text (so "beat" finds "Beatles"), ignoring case unless
	/// caseSensitive. Non-string objects are tested by their ToString; null never matches.
	/// </summary>
	public class SearchEngineFilter : IFilter
	{
		private static readonly Regex rTerm = new Regex("(-?)(?:\"([^\"]*)\"?|(\\S+))", RegexOptions.Compiled);

		private readonly string[] required;
		private readonly string[] excluded;
		private readonly StringComparison comparison;

		public SearchEngineFilter(string criteria, bool caseSensitive)
		{
			comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			ArrayList req = new ArrayList();
			ArrayList exc = new ArrayList();
			foreach (Match m in rTerm.Matches(criteria))
			{
				string term = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
				if (0 == term.Length) continue;
				if (0 == m.Groups[1].Length) req.Add(term);
				else exc.Add(term);
			}
			required = (string[])req.ToArray(typeof(string));
			excluded = (string[])exc.ToArray(typeof(string));
		}

		public bool IsMatch(object Test)
		{
			if (null == Test) return false;
			string s = Test.ToString();
			foreach (string term in required)
			{
				if (s.IndexOf(term, comparison) < 0) return false;
			}
			foreach (string term in excluded)
			{
				if (s.IndexOf(term, comparison) >= 0) return false;
			}
			return true;
		}
	}
}
