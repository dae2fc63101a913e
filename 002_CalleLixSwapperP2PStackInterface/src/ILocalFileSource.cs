/*
 * Contract for a file held locally: its full name, deletion, its completed regions (optionally
 * only verified ones), writes at a file offset, and its attributes and state.
 */
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.Interfaces
{
		public interface ILocalFileSource : IFileSource
		{
				string FullName { get; }
				void Delete();
				Region1D[] GetCompletedRegions(bool verified);
				void Write(byte[] buffer, int offset, int size, long offsetInFile);
				DownloadAttributes DownloadAttributes { get; set; }
				FileSourceState State { get; set; }
				long ID { get; }
		}

}
