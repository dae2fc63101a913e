using System.Drawing;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// What the page tree hands to the main window when one of its nodes is chosen: the page to
	/// show, the title and image for the title bar, and the tree node that stands for the page.
	/// Several nodes may give the same page (the file library nodes all give one files page).
	/// Declared in the program, beside Browser, because its Page is the program's TabPageBase.
	/// </summary>
	public interface IGetPage
	{
		CalleLix.Swapper.Swapper.TabPageBase Page { get; }
		Image Image { get; }
		string Title { get; }
		TreeNode2 Node { get; }
	}
}
