/*
 * A tree node that carries its own filter array. AllFilters gathers filters from this node and
 * then from each FilteredTreeNode ancestor, skipping other node types.
 */
using System.Collections;

using CalleLix.ZALDETOR.Filters;

namespace CalleLix.ZALDETOR.Forms {
	public class FilteredTreeNode : TreeNode2 {
		public IFilter[] Filters = new IFilter[] {};
		protected bool AllFiltersEqualsMyFilters = false;

		public FilteredTreeNode(string Text, object UserData) : base(Text, UserData) {
		}

		public virtual IFilter[] AllFilters {
			get {
				ArrayList al = new ArrayList();
				// When this node's AllFiltersEqualsMyFilters is true, the loop stops after this
				// node's own filters.
				for (System.Windows.Forms.TreeNode tn = this; tn!=null; tn=tn.Parent) {
					FilteredTreeNode ftn = tn as FilteredTreeNode;
					if (ftn!=null) {
						al.AddRange(ftn.Filters);
						if (AllFiltersEqualsMyFilters) {
							break;
						}
					}
				}
				return (IFilter[]) al.ToArray(typeof(IFilter));
			}
		}
	}
}
