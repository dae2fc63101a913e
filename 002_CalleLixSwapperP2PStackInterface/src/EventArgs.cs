/*
 * Event data for reported file sources; the search variant also carries the id of the search that
 * found them.
 */
using System;

namespace CalleLix.Swapper.P2PStack.Interfaces
{
		public class FileSourceEventArgs : EventArgs
		{
				/// <summary>
				/// Keeps the array passed in, not a copy; the constructor does not check for null.
				/// </summary>
				public readonly IFileSource[] FileSources;

				public FileSourceEventArgs(IFileSource[] fileSources)
				{
						FileSources = fileSources;
				}
		}


		public class SearchEngineResultEventArgs : FileSourceEventArgs
		{
				public readonly Guid SearchId;

				public SearchEngineResultEventArgs(IFileSource[] fileSources, Guid searchId) : base(fileSources)
				{
						SearchId = searchId;
				}
		}
}
