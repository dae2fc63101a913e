/*
 * Writes an object as XML in parts; attributes must be written before child nodes and body.
 */
using System.Xml;

namespace CalleLix.ZALDETOR
{
	public interface ISimplePersist
	{
		void PersistAttributeValuePairs(XmlTextWriter w);
		void PersistChildNodes(XmlTextWriter w);
		void PersistBody(XmlTextWriter w);
		string ToString();
	}
}
