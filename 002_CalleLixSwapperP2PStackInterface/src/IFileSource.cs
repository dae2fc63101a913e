/*
 * Contract for one file as offered by a server: its name and size, its server, its URLs and URNs,
 * and the sources it is made of.
 */
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.Interfaces
{
		public interface IFileSource : IFieldApplicator
		{
				string Name { get; }
				long Size { get; }
				IFileServer FileServer { get; }
				string[] Urls { get; }
				string[] Urns { get; }
				string PrimaryUrn { get; }
				IFileSource[] ConstituentSources { get; }
		}

}
