using System.Drawing;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// What ListView2.DrawItem hands its handlers: the WinForms owner-draw arguments of an item.
	/// </summary>
	public class DrawListViewItemEventArgs : System.Windows.Forms.DrawListViewItemEventArgs
	{
		public DrawListViewItemEventArgs(Graphics graphics, ListViewItem item, Rectangle bounds, int itemIndex, ListViewItemStates state)
			: base(graphics, item, bounds, itemIndex, state)
		{
		}
	}
}
