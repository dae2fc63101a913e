/*
 * A tree view that forwards events to its nodes. Selection calls TreeNode2.Select, a right click
 * selects the node under the mouse, the context menu is rebuilt from the selected node on each
 * popup, and drags are passed to the TreeNode2 under the pointer. The static handlers take the
 * tree from sender, so they can also be attached to plain TreeView controls.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace CalleLix.ZALDETOR.Forms {
	public class TreeView2 : System.Windows.Forms.TreeView {
		public static void TreeViewCallNodeSelect_AfterSelect(object sender, TreeViewEventArgs e) {
			TreeView tv = (TreeView) sender;
			TreeNode2 tn = e.Node as TreeNode2;
			if (tn==null)
				return;

			tn.Select();
		}
		public static void TreeViewSelectNodeOnRightButton_MouseDown(object sender, MouseEventArgs e)
		{
			TreeView tv = (TreeView) sender;
			if (e.Button == MouseButtons.Right)
			{
				// Selecting first makes the context menu, which is built on popup from
				// SelectedNode, refer to the clicked node.
				TreeNode tn = tv.GetNodeAt(e.X, e.Y);
				if (tn != null)
				{
					tv.SelectedNode = tn;
				}
			}
		}

		public static void TreeViewCreateContextMenuForItemsContextMenu_Popup(object sender, EventArgs e)
		{
			ContextMenu cm = (ContextMenu) sender;
			TreeView tv = (TreeView) cm.SourceControl;
			tv.ContextMenu.MenuItems.Clear();
			TreeNode tn = tv.SelectedNode;
			// IContextMenuCreator takes precedence over IGetMenuItems; with neither, or with no
			// selection, the menu stays empty.
			if (tn is IContextMenuCreator)
			{
				IContextMenuCreator icmc = (IContextMenuCreator) tn;
				ContextMenu ctxmi = icmc.CreateContextMenu();
				if (ctxmi != null)
				{
					cm.MergeMenu(ctxmi);
				}
			}
			else if (tn is IGetMenuItems)
			{
				MenuItem[] mia = ((IGetMenuItems) tn).GetMenuItems();
				if (Stuff.ArrayHasData(mia))
				{
					cm.MenuItems.AddRange(mia);
				}
			}
		}

		private System.ComponentModel.Container components = null;

		public TreeView2() {
			InitializeComponent();
			ContextMenu = new ContextMenu2();
			ContextMenu.Popup += new EventHandler(TreeViewCreateContextMenuForItemsContextMenu_Popup);
			AfterSelect += new TreeViewEventHandler(TreeViewCallNodeSelect_AfterSelect);
			MouseDown += new MouseEventHandler(TreeViewSelectNodeOnRightButton_MouseDown);
		}

		protected TreeNode NodeAtPoint(Point pt) {
			// Drag event coordinates are in screen space.
			pt = PointToClient(pt);
			return GetNodeAt(pt);
		}

		bool ExpandNodesOnDragOver_p = false;
		[Category("Behavior")]
		[DefaultValue(false)]
		public bool ExpandNodesOnDragOver
		{
			get
			{
				return ExpandNodesOnDragOver_p;
			}
			set
			{
				ExpandNodesOnDragOver_p = value;
			}
		}

		protected override void OnDragOver(DragEventArgs drgevent)
		{
			base.OnDragOver (drgevent);
			TreeNode2 tn = NodeAtPoint(new Point(drgevent.X, drgevent.Y)) as TreeNode2;
			if (tn == null)
				return;
			// Expanding here lets a drop target deeper in the tree be reached while dragging.
			if (ExpandNodesOnDragOver && AllowDrop && !tn.IsExpanded)
			{
				tn.Expand();
			}
			tn.OnDragOverStarter(drgevent);
		}
		protected override void OnDragDrop(DragEventArgs e)
		{
			base.OnDragDrop (e);
			TreeNode2 tn = NodeAtPoint(new Point(e.X, e.Y)) as TreeNode2;
			if (tn == null)
				return;
			tn.OnDragDropStarter(e);
		}

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
