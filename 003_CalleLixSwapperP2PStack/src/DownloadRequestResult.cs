/*
 * Bundles a local file source with a flag, both read-only and set once by the constructor, so
 * callers receive them together.
 */
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.P2PStack
{
    public class DownloadRequestResult
    {
        public readonly ILocalFileSource FileSource;
        public readonly bool NewlyCreated;

        public DownloadRequestResult(ILocalFileSource fileSource, bool newlyCreated)
        {
            FileSource = fileSource;
            NewlyCreated = newlyCreated;
        }
    }
}
