using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// ListView that lets its owner paint single cells (PaintSubitem) while the rest is drawn as
	/// usual, raises the owner-draw events with this library's argument types (DrawItem,
	/// DrawSubItem, while OwnerDraw is on), and tells which item and column a click hit
	/// (ItemClick).
	/// </summary>
	public class ListView2 : ListView
	{
		public delegate void PaintSubitemEventHandler(object sender, PaintSubitemEventArgs e);

		/// <summary>
		/// One cell about to be drawn: column and row index, where and with what to paint, and the
		/// row's state. A handler that paints the cell itself sets SkipDefault, so the default
		/// text is not drawn over it.
		/// </summary>
		public class PaintSubitemEventArgs : EventArgs
		{
			public readonly int Col;
			public readonly int Row;
			public readonly Graphics g;
			public readonly Rectangle r;
			public readonly DrawItemState drawItemState;
			public bool SkipDefault = false;

			public PaintSubitemEventArgs(int Col, int Row, Graphics g, Rectangle r, DrawItemState drawItemState)
			{
				this.Col = Col;
				this.Row = Row;
				this.g = g;
				this.r = r;
				this.drawItemState = drawItemState;
			}
		}

		public event PaintSubitemEventHandler PaintSubitem;
		public new event DrawListViewItemEventHandler DrawItem;
		public new event DrawListViewSubItemEventHandler DrawSubItem;
		public event ListViewItemClickEventHandler ItemClick;

		/// <summary>
		/// The item states that have the same bit in ListViewItemStates and DrawItemState.
		/// </summary>
		private const ListViewItemStates SameStates = ListViewItemStates.Selected | ListViewItemStates.Grayed | ListViewItemStates.Checked
			| ListViewItemStates.Focused | ListViewItemStates.Default | ListViewItemStates.Hot;

		private bool PaintSubitemNoticesRequested_p = false;
		/// <summary>
		/// Setting it turns owner drawing on (off again when cleared), so PaintSubitem is raised
		/// for every cell of the details view.
		/// </summary>
		public bool PaintSubitemNoticesRequested
		{
			get { return PaintSubitemNoticesRequested_p; }
			set
			{
				PaintSubitemNoticesRequested_p = value;
				OwnerDraw = value;
			}
		}

		public void SelectAll()
		{
			BeginUpdate();
			try
			{
				foreach (ListViewItem lvi in Items)
				{
					lvi.Selected = true;
				}
			}
			finally
			{
				EndUpdate();
			}
		}

		/// <summary>
		/// Clears the selection of lv, except for the item keep (null: all of it).
		/// </summary>
		public static void Unselect(ListView lv, object keep)
		{
			ListViewItem[] selected = new ListViewItem[lv.SelectedItems.Count];
			lv.SelectedItems.CopyTo(selected, 0);
			foreach (ListViewItem lvi in selected)
			{
				if (!object.ReferenceEquals(lvi, keep)) lvi.Selected = false;
			}
		}

		protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
		{
			e.DrawDefault = true;
			base.OnDrawColumnHeader(e);
		}

		/// <summary>
		/// In the details view an item is drawn cell by cell (OnDrawSubItem); in the other views
		/// it is drawn whole, by default unless a DrawItem handler says otherwise.
		/// </summary>
		protected override void OnDrawItem(System.Windows.Forms.DrawListViewItemEventArgs e)
		{
			e.DrawDefault = View.Details != View;
			if (null != DrawItem)
			{
				DrawListViewItemEventArgs a = new DrawListViewItemEventArgs(e.Graphics, e.Item, e.Bounds, e.ItemIndex, e.State);
				a.DrawDefault = e.DrawDefault;
				DrawItem(this, a);
				e.DrawDefault = a.DrawDefault;
			}
			base.OnDrawItem(e);
		}

		/// <summary>
		/// A cell is drawn by default unless a PaintSubitem handler skips that or a DrawSubItem
		/// handler clears DrawDefault.
		/// </summary>
		protected override void OnDrawSubItem(System.Windows.Forms.DrawListViewSubItemEventArgs e)
		{
			e.DrawDefault = true;
			if (PaintSubitemNoticesRequested && null != PaintSubitem)
			{
				DrawItemState s = (DrawItemState)(e.ItemState & SameStates);
				// The cell's state does not always carry the selection, so it is taken from the item.
				if (e.Item.Selected) s |= DrawItemState.Selected;
				PaintSubitemEventArgs p = new PaintSubitemEventArgs(e.ColumnIndex, e.ItemIndex, e.Graphics, e.Bounds, s);
				PaintSubitem(this, p);
				e.DrawDefault = !p.SkipDefault;
			}
			if (null != DrawSubItem)
			{
				DrawListViewSubItemEventArgs a = new DrawListViewSubItemEventArgs(e.Graphics, e.Bounds, e.Item, e.SubItem, e.ItemIndex, e.ColumnIndex, e.Header, e.ItemState);
				a.DrawDefault = e.DrawDefault;
				DrawSubItem(this, a);
				e.DrawDefault = a.DrawDefault;
			}
			base.OnDrawSubItem(e);
		}

		/// <summary>
		/// A click on an item raises ItemClick with the item's index and the column of the cell
		/// hit (0 when no cell is, as outside the details view).
		/// </summary>
		protected override void OnMouseClick(MouseEventArgs e)
		{
			base.OnMouseClick(e);
			if (null == ItemClick) return;
			ListViewHitTestInfo hi = HitTest(e.X, e.Y);
			if (null == hi.Item) return;
			int col = (null == hi.SubItem) ? 0 : Math.Max(0, hi.Item.SubItems.IndexOf(hi.SubItem));
			ItemClick(this, new LiewViewItemClickEventArgs(hi.Item.Index, col));
		}
	}
}
