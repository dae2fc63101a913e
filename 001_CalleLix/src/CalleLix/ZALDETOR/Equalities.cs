/*
 * Comparison flags combine, so LessThan|Equals gives 1|4 = 5, less-or-equal.
 */
using System;

namespace CalleLix.ZALDETOR
{
	[Flags]
		public enum Equalities
	{
		LessThan = 1,
		GreaterThan = 2,
		Equals = 4
	}
}
