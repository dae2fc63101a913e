/*
 * Defines a named extractor that returns a collection for a transfer and filename, exposing its
 * schemas.
 */
using System.Collections;

using CalleLix.Swapper.P2PStack.TransferStuff;

namespace CalleLix.Swapper.P2PStack.MetaDataStuff
{
	public interface IExtractor
	{
		string Name { get; }
		ICollection Extract(Transfer t, string Filename);
		SchemaInfo[] Schemas { get; }
	}
}
