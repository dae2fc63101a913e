using System;

using CalleLix.ZALDETOR.Forms;

namespace CalleLix.Swapper.Swapper
{
	public partial class PageListFrameTabPage
	{
		/// <summary>
		/// Makes the list item for a child page that has none yet. Frames override this to give
		/// their own item with the fields of their listing.
		/// </summary>
		protected virtual PageListItem NewItem(ListViewContainer lvc, object[] dr, TabPageBase page)
		{
			return new PageListItem(this, lvc, dr, page);
		}
	}
}
