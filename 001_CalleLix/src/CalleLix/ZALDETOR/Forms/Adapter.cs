using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// Reads the text and tag of a list entry whatever holds it: a ListViewItem, a TreeNode or a
	/// Control gives its own Text and Tag; any other object is its own tag and shows as its
	/// ToString().
	/// </summary>
	public sealed class Adapter
	{
		private Adapter()
		{
		}

		public static object GetTag(object o)
		{
			if (o is ListViewItem) return ((ListViewItem)o).Tag;
			if (o is TreeNode) return ((TreeNode)o).Tag;
			if (o is Control) return ((Control)o).Tag;
			return o;
		}

		/// <summary>
		/// Never null: a null entry or text reads "".
		/// </summary>
		public static string GetText(object o)
		{
			string s;
			if (o is ListViewItem) s = ((ListViewItem)o).Text;
			else if (o is TreeNode) s = ((TreeNode)o).Text;
			else if (o is Control) s = ((Control)o).Text;
			else s = (null == o) ? null : o.ToString();
			return (null == s) ? "" : s;
		}
	}
}
