/*
 * Publishes an exception together with extra name-value details and the publisher's configuration
 * settings.
 */
using System.Collections.Specialized;

namespace Microsoft.ApplicationBlocks.ExceptionManagement
{
	public interface IExceptionPublisher
	{
		void Publish(System.Exception exception, NameValueCollection additionalInfo, NameValueCollection configSettings);
	}
}
