namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// Listview DrawListViewSubItem Delegate
	/// </summary>
	public delegate void DrawListViewSubItemEventHandler(object sender, DrawListViewSubItemEventArgs e);
}
