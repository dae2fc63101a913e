using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// Support for the notion that an object can provide a list of MenuItem objects...
	///	For general growth, however, use ContextMenuCreator
	/// </summary>
	public interface IGetMenuItems
	{
		/// <summary>
		/// Returns the menu items this object contributes.
		/// </summary>
		MenuItem[] GetMenuItems();
	}
}
