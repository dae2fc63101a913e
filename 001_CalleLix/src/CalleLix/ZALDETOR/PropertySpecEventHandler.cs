/*
 * Event signature whose arguments carry a property specification.
 */
namespace CalleLix.ZALDETOR
{
	public delegate void PropertySpecEventHandler(object sender, PropertySpecEventArgs e);
}
