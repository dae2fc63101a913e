namespace CalleLix.ZALDETOR.Filters
{
	/// <summary>
	/// Leaves the decision to a method. The method gets the filter as sender, so it can read the
	/// UserData given at construction.
	/// </summary>
	public class CallbackFilter : IFilter
	{
		public delegate bool Callback(object sender, object Test);

		private readonly Callback callback;
		public readonly object UserData;

		public CallbackFilter(Callback callback) : this(callback, null)
		{
		}

		public CallbackFilter(Callback callback, object UserData)
		{
			this.callback = callback;
			this.UserData = UserData;
		}

		public bool IsMatch(object Test)
		{
			return callback(this, Test);
		}
	}
}
