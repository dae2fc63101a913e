/*
 * Contract for objects that build a WinForms ContextMenu on demand.
 */
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms
{
	public interface IContextMenuCreator
	{
		ContextMenu CreateContextMenu();
	}
}
