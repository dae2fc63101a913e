using System;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// A click on a ListView2 item: its index in Items and the column clicked (0 outside the
	/// details view).
	/// </summary>
	public class LiewViewItemClickEventArgs : EventArgs
	{
		public readonly int ItemIndex;
		public readonly int SubItemIndex;

		public LiewViewItemClickEventArgs(int ItemIndex, int SubItemIndex)
		{
			this.ItemIndex = ItemIndex;
			this.SubItemIndex = SubItemIndex;
		}
	}
}
