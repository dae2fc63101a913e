/*
 * Publishes exception information already rendered as an XmlDocument, along with configuration
 * settings.
 */
using System.Xml;
using System.Collections.Specialized;

namespace Microsoft.ApplicationBlocks.ExceptionManagement
{
	public interface IExceptionXmlPublisher
	{
		void Publish(XmlDocument exceptionInfo, NameValueCollection configSettings);
	}
}
