using System;

namespace CalleLix.ZALDETOR
{
	/// <summary>
	/// Null-safe comparisons.
	/// </summary>
	public sealed class CompareHelpers
	{
		private CompareHelpers()
		{
		}

		/// <summary>
		/// -1, 0 or 1. Null sorts before everything. Values of one comparable type use their own
		/// order; numbers of different types compare by value; anything else compares as text.
		/// </summary>
		public static int CompareTo(object o1, object o2)
		{
			if (o1 == null) return o2 == null ? 0 : -1;
			if (o2 == null) return 1;
			if (o1.GetType() == o2.GetType() && o1 is IComparable)
			{
				return Math.Sign(((IComparable)o1).CompareTo(o2));
			}
			if (Stuff.IsTypeNumber(o1.GetType()) && Stuff.IsTypeNumber(o2.GetType()))
			{
				return Convert.ToDouble(o1).CompareTo(Convert.ToDouble(o2));
			}
			return Math.Sign(string.Compare(o1.ToString(), o2.ToString(), StringComparison.CurrentCulture));
		}

		/// <summary>
		/// True when both hold the same bytes (or both are null).
		/// </summary>
		public static bool Compare(byte[] b1, byte[] b2)
		{
			if (b1 == null || b2 == null) return b1 == b2;
			return b1.Length == b2.Length && Compare(b1, b2, b1.Length);
		}

		/// <summary>
		/// True when the first length bytes of both are the same.
		/// </summary>
		public static bool Compare(byte[] b1, byte[] b2, int length)
		{
			if (b1.Length < length || b2.Length < length) return false;
			for (int i = 0; i < length; i++)
			{
				if (b1[i] != b2[i]) return false;
			}
			return true;
		}
	}
}
