using System;

namespace CalleLix.ZALDETOR.Filters
{
	/// <summary>
	/// Compares a DateTime with a fixed time: (false, a week ago, Equalities.GreaterThan) matches
	/// times within the last week. A null or a value that is not a DateTime gives nullMatches.
	/// </summary>
	public class DateTimeFilter : IFilter
	{
		private readonly bool nullMatches;
		private readonly DateTime value;
		private readonly Equalities equalities;

		public DateTimeFilter(bool nullMatches, DateTime value, Equalities equalities)
		{
			this.nullMatches = nullMatches;
			this.value = value;
			this.equalities = equalities;
		}

		public bool IsMatch(object Test)
		{
			if (!(Test is DateTime)) return nullMatches;
			return NumericFilter.EqualitiesMatch(((DateTime)Test).CompareTo(value), equalities);
		}
	}
}
