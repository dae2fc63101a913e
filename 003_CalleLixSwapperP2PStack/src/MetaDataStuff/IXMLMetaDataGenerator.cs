/*
 * Declares one method that produces an XML string from a list, an offset and a length.
 */
using System.Collections;

using CalleLix.Swapper.P2PStack.TransferStuff;

namespace CalleLix.Swapper.P2PStack.MetaDataStuff
{
	interface IXmlMetaDataGenerator
	{
		string GenerateXml(IList fileSources, int offset, int length);
	}
}
