namespace CalleLix.Swapper.P2PStack.Interfaces
{
		/// <summary>
		/// Lifecycle of a local file source; NotInitialized is first, so it is the default value.
		/// </summary>
		public enum FileSourceState
		{
				NotInitialized,
				Incomplete,
				Complete,
				Deleted
		}
}
