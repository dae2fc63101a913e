/*
 * Side flags combine freely, so Top|Left gives 1|4 = 5.
 */
using System;

namespace CalleLix.ZALDETOR
{
	[Flags]
		public enum DirectionalPositions
	{
		Top = 1,
		Bottom = 2,
		Left = 4,
		Right = 8
	}
}
