using System.Text.RegularExpressions;

namespace CalleLix.ZALDETOR.Filters
{
	/// <summary>
	/// Matches an object whose text form (a string as it is, anything else by ToString) matches
	/// the regular expression; null never matches.
	/// </summary>
	public class RegexFilter : IFilter
	{
		protected readonly Regex regex;

		public RegexFilter(Regex regex)
		{
			this.regex = regex;
		}

		public virtual bool IsMatch(object Test)
		{
			if (null == Test) return false;
			return regex.IsMatch(Test.ToString());
		}
	}
}
