using System;

namespace CalleLix.ZALDETOR.Filters
{
	/// <summary>
	/// Compares a number with a fixed value: (false, 0, Equalities.GreaterThan) matches numbers
	/// above 0, and LessThan | Equals means at most the value. A null or a value that is not a
	/// number gives nullMatches.
	/// </summary>
	public class NumericFilter : IFilter
	{
		private readonly bool nullMatches;
		private readonly long value;
		private readonly Equalities equalities;

		public NumericFilter(bool nullMatches, long value, Equalities equalities)
		{
			this.nullMatches = nullMatches;
			this.value = value;
			this.equalities = equalities;
		}

		public bool IsMatch(object Test)
		{
			if (null == Test || !Stuff.IsTypeNumber(Test.GetType())) return nullMatches;
			// Floating point values are compared as double, since NaN and infinities have no decimal.
			int compared = (Test is double || Test is float)
				? Convert.ToDouble(Test).CompareTo((double)value)
				: Convert.ToDecimal(Test).CompareTo((decimal)value);
			return EqualitiesMatch(compared, equalities);
		}

		/// <summary>
		/// Whether a comparison result (negative, zero, positive) is one of the equalities.
		/// </summary>
		internal static bool EqualitiesMatch(int compared, Equalities equalities)
		{
			if (compared < 0) return 0 != (equalities & Equalities.LessThan);
			if (compared > 0) return 0 != (equalities & Equalities.GreaterThan);
			return 0 != (equalities & Equalities.Equals);
		}
	}
}
