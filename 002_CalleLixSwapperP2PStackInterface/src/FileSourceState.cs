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
				Deleted,
				/// <summary>
				/// The file the source stands for is missing, or its saved state could not be read.
				/// </summary>
				FileNotFound,
				/// <summary>
				/// Other names of Incomplete: a download still in progress, which may go on fetching data
				/// and keeps its sources and settings when saved.
				/// </summary>
				Ok = Incomplete,
				Pending = Incomplete,
				DownloadNotApproved = Incomplete,
				/// <summary>
				/// Other names of Complete: every byte is present and the file is in its final place.
				/// </summary>
				Completed = Complete,
				TransferFinal = Complete
		}
}
