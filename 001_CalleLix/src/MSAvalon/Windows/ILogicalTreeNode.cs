/*
 * Tree node contract with a parent, a child enumerator and notifications on reparenting.
 */
using System.Collections;

namespace MSAvalon.Windows
{
	public interface ILogicalTreeNode {
		ILogicalTreeNode Parent { get; }
		IEnumerator Children { get; }
		void OnNewParent(ILogicalTreeNode newParent);
		void OnParentChanged();
	}
}
