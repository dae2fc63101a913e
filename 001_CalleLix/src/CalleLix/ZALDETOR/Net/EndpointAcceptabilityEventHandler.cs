/*
 * Event signature for reporting whether a network endpoint is acceptable.
 */
namespace CalleLix.ZALDETOR.Net
{
	public delegate void EndPointAcceptabilityEventHandler(object sender, EndPointAcceptabilityEventArgs e);
}
