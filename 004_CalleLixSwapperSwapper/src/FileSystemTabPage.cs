/*
 * Marks rows of the files list stale when the file server reports changed data. It also points the
 * page's list source at the file server's file source getter.
 */
namespace CalleLix.Swapper.Swapper
{
	using System.Collections;
	using System.Runtime;
	using System.Windows.Forms;



	public class FileSystemTabPage : FilesTabPage
	{
		protected override void ActivateFirstTime()
		{
			base.ActivateFirstTime();
			// Subscribed on first activation only, so the handler is attached once per page.
			serventManager.fs.ItemDataChanged += new CalleLix.Swapper.P2PStack.TransferStuff.Transfer.TransferEventHandler(this.fs_ItemDataChanged);
		}

		private void fs_ItemDataChanged(object sender, CalleLix.Swapper.P2PStack.TransferStuff.Transfer.TransferEventArgs e)
		{
			this.ListDirty = true;
			IDictionary iuda=guicontainer.ItemUserDataMap();
			if (iuda!=null)
			{
				if (CalleLix.ZALDETOR.Stuff.ArrayHasData(e.Transfers))
				{
					foreach (CalleLix.Swapper.P2PStack.Interfaces.ILocalFileSource lfs in e.Transfers)
					{
						// Looks up the row bound to each changed file source, skipping sources
						// that have no row, and flags only matching rows dirty.
						FilesTabPage.FileItem fi = (FilesTabPage.FileItem) CalleLix.ZALDETOR.Stuff.DictionaryFind(iuda, lfs, null);
						if (fi != null)
						{
							fi.Dirty = true;
						}
					}
				}
			}
		}

		public FileSystemTabPage()
		{
			this.Falg = ((CalleLix.Swapper.P2PStack.BaseFileServer) App.Instance.serventManager.fs).FileSourceGetter;
			this.FileServerForPageInfo = this.FileSystem;
		}
	}
}
