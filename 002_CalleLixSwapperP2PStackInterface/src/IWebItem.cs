/*
 * Contract for content served over the web: a stream starting at a byte offset, its size, content
 * type, URNs and last-modified time.
 */
using System;
using System.IO;

namespace CalleLix.Swapper.P2PStack.Interfaces
{
		public interface IWebItem
		{
				Stream GetStream(long offset);
				long Size { get; }
				string ContentType { get; }
				string[] Urns { get; }
				DateTime LastModified { get; }
		}
}
