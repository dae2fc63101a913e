namespace CalleLix.ZALDETOR.Filters
{
	/// <summary>
	/// Matches an object equal (object.Equals) to any one of its values; a null value matches
	/// null.
	/// </summary>
	public class EqualsFilter : IFilter
	{
		private readonly object[] values;

		public EqualsFilter(object[] values)
		{
			this.values = values;
		}

		public bool IsMatch(object Test)
		{
			foreach (object v in values)
			{
				if (object.Equals(v, Test)) return true;
			}
			return false;
		}
	}
}
