/*
 * Name and value pair for XML serialization: Name is written as an attribute and Data as the
 * element's text.
 */
using System.Xml.Serialization;
using System.Xml;

namespace CalleLix.Swapper.P2PStack.TransferStuff
{
	public class Meta
	{
		[XmlAttribute] public string Name;
		[XmlText] public string Data;

		/// <summary>
		/// XmlSerializer needs this parameterless constructor.
		/// </summary>
		public Meta() {}
		public Meta(string Name, string Data)
		{
			this.Name=Name;this.Data=Data;
		}
	}
}
