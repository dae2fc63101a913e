/*
 * Contract for a file server that can find files by URN and start downloads; newlyCreated reports
 * whether the download was just created.
 */
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.Interfaces
{
		public interface IFileSystem : IFileServer
		{
				IFileSource FindByUrn(string urn);
				ILocalFileSource Download(IFileSource fs, DownloadAttributes downloadAttributes, out bool newlyCreated);
		}

}
