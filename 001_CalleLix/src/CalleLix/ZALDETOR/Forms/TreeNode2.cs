/*
 * A tree node base that carries user data and a pass marker. Subclasses override its hooks for
 * selection, insertion, menus and drag and drop, and static helpers flatten and sort subtrees.
 */
using System;
using System.Windows.Forms;
using System.Collections;

namespace CalleLix.ZALDETOR.Forms {
	public class TreeNode2 : TreeNode, IGetMenuItems {
		public object UserData;
		public int Touched = 0;

		public static ArrayList ChildNodes(TreeNode tn) {
			return ChildNodes(tn.Nodes);
		}
		/// <summary>
		/// Breadth-first, because the list grows while it is walked. Example: a root with A (child
		/// A1) and B gives A, B, A1.
		/// </summary>
		public static ArrayList ChildNodes(TreeNodeCollection Nodes) {
			ArrayList al = new ArrayList(Nodes);
			for (int i = 0; i < al.Count; i++) {
				al.AddRange(((TreeNode) al[i]).Nodes);
			}
			return al;
		}

		/// <summary>
		/// Returns false unless the node is dirty, in a visible tree, and either top-level or under
		/// an expanded parent.
		/// </summary>
		public static bool ShouldRecalcSubnodes(TreeNode tn, bool Dirty) {
			if (!Dirty) {
				return false;
			}
			if (tn.TreeView == null || !tn.TreeView.Visible) {
				return false;
			}
			if (tn.Parent!=null && !tn.Parent.IsExpanded) {
				return false;
			}
			return true;
		}

		public void SortNodes(IComparer comparer) {
			if (Nodes.Count < 2)
				return;
			ArrayList al = new ArrayList(Nodes);
			if (comparer == null) {
				comparer = Comparers.ComparerAdapterText.Instance;
			}
			al.Sort(comparer);
			// Rebuilds, through the tree's UI thread, only when some position differs; an already
			// sorted list leaves the nodes untouched.
			for (int i = 0; i < Nodes.Count; i++) {
				if (Nodes[i] != al[i]) {
					TreeView.Invoke(new Stuff.DelegateParams1(this.ReplaceNodes), new object[] {al});
					return;
				}
			}
		}
		private void ReplaceNodes(object o) {
			ArrayList al = (ArrayList) o;
			Nodes.Clear();
			Nodes.AddRange((TreeNode[]) al.ToArray(typeof(TreeNode)));
		}
		public TreeNode2(string Text, object UserData) : base(Text) {
			this.UserData = UserData;
		}

		public virtual void SelectNode() {
			TreeView.SelectedNode = this;
		}
		public virtual void Select() {
		}
		/// <summary>
		/// Every child must be a TreeNode2, or the cast in the foreach throws.
		/// </summary>
		public virtual void AfterInsert() {
			foreach (TreeNode2 tn in Nodes) {
				tn.AfterInsert();
			}
		}
		protected virtual void Refresh() {
			if (TreeView!=null && TreeView.SelectedNode == this) {
				Select();
			}
		}
		public virtual MenuItem[] GetMenuItems() {
			return new MenuItem[] {};
		}

		internal void OnDragOverStarter(DragEventArgs drgevent) {
			OnDragOver(drgevent);
		}
		internal void OnDragDropStarter(DragEventArgs drgevent) {
			OnDragDrop(drgevent);
		}


		protected virtual void OnDragOver(DragEventArgs drgevent) {
		}
		protected virtual void OnDragDrop(DragEventArgs drgevent) {
		}
	}
}
