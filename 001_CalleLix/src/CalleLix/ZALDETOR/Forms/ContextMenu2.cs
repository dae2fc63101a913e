using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// The context menu of a TreeView2. It starts empty: TreeView2 fills it on each Popup from the
	/// node the menu is opened on (IContextMenuCreator or IGetMenuItems).
	/// </summary>
	public class ContextMenu2 : ContextMenu
	{
	}
}
