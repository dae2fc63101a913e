/*
 * Declares the handler type for events that report a set of file sources.
 */
namespace CalleLix.Swapper.P2PStack.Interfaces
{
		public delegate void FileSourceEventHandler(object sender, FileSourceEventArgs args);
}
