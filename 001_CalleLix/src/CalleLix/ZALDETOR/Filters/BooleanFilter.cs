namespace CalleLix.ZALDETOR.Filters
{
	/// <summary>
	/// Matches a bool equal to its value; anything else (null, other types) never matches.
	/// </summary>
	public class BooleanFilter : IFilter
	{
		public static readonly BooleanFilter True = new BooleanFilter(true);
		public static readonly BooleanFilter False = new BooleanFilter(false);

		private readonly bool value;

		private BooleanFilter(bool value)
		{
			this.value = value;
		}

		public bool IsMatch(object Test)
		{
			return (Test is bool) && ((bool)Test == value);
		}
	}
}
