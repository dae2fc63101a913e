using System.Drawing;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// What ListView2.DrawSubItem hands its handlers: the WinForms owner-draw arguments of a
	/// subitem (a cell of the details view).
	/// </summary>
	public class DrawListViewSubItemEventArgs : System.Windows.Forms.DrawListViewSubItemEventArgs
	{
		public DrawListViewSubItemEventArgs(Graphics graphics, Rectangle bounds, ListViewItem item, ListViewItem.ListViewSubItem subItem, int itemIndex, int columnIndex, ColumnHeader header, ListViewItemStates itemState)
			: base(graphics, bounds, item, subItem, itemIndex, columnIndex, header, itemState)
		{
		}
	}
}
