namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// Listview DrawListViewItem Delegate
	/// </summary>
	public delegate void DrawListViewItemEventHandler(object sender, DrawListViewItemEventArgs e);
}
