namespace CalleLix.ZALDETOR.Filters
{
	/// <summary>
	/// Matches when every one of its filters matches; with no filters it matches everything.
	/// </summary>
	public class AndFilter : IFilter
	{
		private readonly IFilter[] filters;

		public AndFilter(IFilter[] filters)
		{
			this.filters = filters;
		}

		public bool IsMatch(object Test)
		{
			foreach (IFilter f in filters)
			{
				if (!f.IsMatch(Test)) return false;
			}
			return true;
		}
	}
}
