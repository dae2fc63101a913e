namespace CalleLix.ZALDETOR.Filters
{
	/// <summary>
	/// A filter that answers the same for every object: Always matches everything.
	/// </summary>
	public class AlwaysNeverFilter : IFilter
	{
		public static readonly IFilter Always = new AlwaysNeverFilter(AlwaysNever.Always);

		private readonly AlwaysNever answer;

		private AlwaysNeverFilter(AlwaysNever answer)
		{
			this.answer = answer;
		}

		public bool IsMatch(object Test)
		{
			return AlwaysNever.Always == answer;
		}
	}
}
