namespace CalleLix.ZALDETOR.Forms
{

	/// <summary>
	/// Listview ItemClick Delegate
	/// </summary>
	public delegate void ListViewItemClickEventHandler(object sender, LiewViewItemClickEventArgs e);
}
