/*
 * Declares the delegate that delivers VisualEffectEventArgs to listeners.
 */
namespace CalleLix.ZALDETOR.Forms
{
	public delegate void VisualEffectEventHandler(object sender, VisualEffectEventArgs e);
}
