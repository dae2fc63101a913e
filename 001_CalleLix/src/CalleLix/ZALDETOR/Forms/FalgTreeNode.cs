/*
 * Keeps a node's children in step with the filtered items of an IFieldApplicatorListGetter, adding
 * a child for each new item and removing children whose item is gone. List changes, tree expansion
 * or visibility changes, and selection all call UpdateMe. UpdateMe recomputes only while the node
 * is dirty and can be seen. The changes are applied through TreeView.Invoke, then sorted and
 * announced through AfterUpdate.
 */
using System;
using System.Collections;
using System.Windows.Forms;

using CalleLix.ZALDETOR.Filters;

namespace CalleLix.ZALDETOR.Forms {
	public abstract class FalgTreeNode : FilteredTreeNode {
		protected readonly IFieldApplicatorListGetter falg;
		/// <summary>
		/// Starts true so that children are built the first time the node can be seen.
		/// </summary>
		public bool Dirty = true;

		protected FalgTreeNode(string Text, object UserData, IFieldApplicatorListGetter falg) : base(Text, UserData) {
			this.falg = falg;
			this.falg.ItemsAdded+=new Stuff.CollectionEventHandler(falg_ItemsChanged);
			this.falg.ItemsRemoved+=new Stuff.CollectionEventHandler(falg_ItemsChanged);
		}

		protected void AfterExpand(object sender, TreeViewEventArgs e) {
			UpdateMe();
		}
		protected void UpdateEvent(object sender, EventArgs e) {
			UpdateMe();
		}

		/// <summary>
		/// If the node is hidden or collapsed at this moment, the flag stays set for the next
		/// expansion, visibility change or selection.
		/// </summary>
		private void falg_ItemsChanged(object sender, Stuff.CollectionEventArgs e) {
			Dirty = true;
			UpdateMe();
		}

		public override void AfterInsert() {
			base.AfterInsert ();
			// The node must already be in a tree. The handlers fire for expansions anywhere in
			// that tree, and are attached at most once.
			TreeView.AfterExpand -= new TreeViewEventHandler(AfterExpand);
			TreeView.VisibleChanged -= new EventHandler(UpdateEvent);
			TreeView.AfterExpand += new TreeViewEventHandler(AfterExpand);
			TreeView.VisibleChanged += new EventHandler(UpdateEvent);
		}

		/// <summary>
		/// Must run before removal, because TreeView is null once a node leaves the tree.
		/// </summary>
		private static void Detach(TreeNode tn) {
			FalgTreeNode f = tn as FalgTreeNode;
			if (f != null && f.TreeView != null) {
				f.TreeView.AfterExpand -= new TreeViewEventHandler(f.AfterExpand);
				f.TreeView.VisibleChanged -= new EventHandler(f.UpdateEvent);
			}
			foreach (TreeNode c in tn.Nodes) {
				Detach(c);
			}
		}

		private static int passCounter = 0;

		public override void Select() {
			base.Select ();
			UpdateMe();
		}

		/// <summary>
		/// A null return skips that item for this pass.
		/// </summary>
		protected abstract TreeNode2 CreateChildTreeNode(object UserData);

		protected void UpdateMe() {
			if (!ShouldRecalcSubnodes(this, Dirty)) {
				return;
			}
			Dirty = false;
			// The pass number marks which children were matched during this pass.
			int touched = System.Threading.Interlocked.Increment(ref passCounter);
			Hashtable ht = new Hashtable();
			ArrayList Added = new ArrayList();
			ArrayList Removed = new ArrayList();
			foreach (TreeNode2 tn in Nodes) {
				if (tn.UserData == null) {
					throw new ArgumentException("The userdata of a FalgTreeNode's child node must NOT be null");
				}
				ht[tn.UserData] = tn;
			}
			// Only this node's own Filters apply. Example: with children for A and B and filtered
			// items B and C, B is marked, C gets a new child, and A is removed below.
			foreach (IFieldApplicator f in FieldApplicator.ApplyFilters(falg.Items, Filters, true, false)) {
				if (ht.Contains(f)) {
					((TreeNode2) ht[f]).Touched = touched;
				} else {
					TreeNode tn = CreateChildTreeNode(f);
					if (tn!=null) {
						Added.Add(tn);
					}
				}
			}
			foreach (TreeNode2 tn in Nodes) {
				if (tn.Touched != touched) {
					Removed.Add(tn);
				}
			}
			if (Removed.Count + Added.Count > 0) {
				TreeView.Invoke(new AddRemoveDelegate(this.AddRemove), new object[] {Added, Removed});
				OnAfterUpdate(EventArgs.Empty);
			}
		}

		protected delegate void AddRemoveDelegate(ArrayList Added, ArrayList Removed);

		bool SortByTextAfterUpdate_p = true;
		public bool SortByTextAfterUpdate
		{
			get
			{
				return SortByTextAfterUpdate_p;
			}
			set
			{
				SortByTextAfterUpdate_p = value;
			}
		}

		public event EventHandler AfterUpdate;
		protected virtual void OnAfterUpdate(EventArgs e) {
			if (SortByTextAfterUpdate)
				SortNodes(null);
			Stuff.InvokeEvent(AfterUpdate, this, e, false);
		}

		/// <summary>
		/// This order is needed because Detach needs the nodes still in the tree and AfterInsert
		/// needs them added. EndUpdate in finally resumes drawing even if a step throws.
		/// </summary>
		protected virtual void AddRemove(ArrayList Added, ArrayList Removed)
		{
			TreeView.BeginUpdate();
			try
			{
				foreach (TreeNode tn in Removed)
				{
					Detach(tn);
				}
				Stuff.RemoveItems(Nodes, Removed);
				Nodes.AddRange((TreeNode[]) Added.ToArray(typeof(TreeNode)));
				foreach (TreeNode2 tn in Added)
				{
					tn.AfterInsert();
				}
			}
			finally
			{
				TreeView.EndUpdate();
			}
		}
	}
}
