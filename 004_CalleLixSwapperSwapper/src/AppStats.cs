namespace CalleLix.Swapper.Swapper
{
	/// <summary>
	/// Program-wide counters of this session.
	/// </summary>
	public sealed class AppStats
	{
		private AppStats()
		{
		}

		/// <summary>
		/// Searches started from the search bar since the program started.
		/// </summary>
		public static int SearchCount = 0;
	}
}
