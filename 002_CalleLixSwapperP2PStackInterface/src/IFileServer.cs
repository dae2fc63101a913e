/*
 * Contract for a file server: a settable name, its network endpoint, a byte id and a getter for
 * its file sources.
 */
using System.Net;

using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.Interfaces
{
		public interface IFileServer : IFieldApplicator
		{
				string Name { get; set; }
				EndPoint EndPoint { get; }
				byte[] ID { get; }
				IFieldApplicatorListGetter FileSourceGetter { get; }
		}

}
