using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Storage;
using CalleLix.Swapper.P2PStack.TransferStuff;

namespace CalleLix.Swapper.P2PStack
{
	public partial class ThumbnailManager
	{
		/// <summary>
		/// Name of the nested storage, inside the servent's storage, that holds the thumbnails and
		/// their index.
		/// </summary>
		public const string StorageName = "Thumbnails";

		/// <summary>
		/// Thumbnails are 96x96 PNG. The index of thumbnail and source urns is read back from the
		/// storage and written out again, and records added later are appended to it. Downloads of
		/// thumbnails are moved into the storage when the file system reports them complete.
		/// </summary>
		public ThumbnailManager(FileSystem fileSystem, BaseCompoundFile storage) : base("Thumbnail")
		{
			if (fileSystem == null) throw new ArgumentNullException("fileSystem");
			if (storage == null) throw new ArgumentNullException("storage");
			this.FileSystem = fileSystem;
			this.DefaultSize = new Size(96, 96);
			this.DefaultFormat = ImageFormat.Png;
			this.DefaultExtension = ".png";
			this.DefaultEncoderParameters = new EncoderParameters(0);
			this.ThumbMetaByXUrn = Hashtable.Synchronized(new Hashtable());
			this.MyStorage = new ThumbnailStorage(BaseCompoundFile.CreateOrOpenFile(storage, StorageName));

			if (this.MyStorage.Contains(IndexName))
			{
				LoadMeta(this.MyStorage.OpenStream(IndexName), this.ThumbMetaByXUrn);
			}
			// Each record sits in the cache under both of its urns; it is written once.
			var written = new Hashtable();
			this.IndexWriter = new StreamWriter(this.MyStorage.CreateStream(IndexName));
			this.IndexWriter.AutoFlush = true;
			foreach (ThumbMetaRecord tmr in this.ThumbMetaByXUrn.Values)
			{
				if (written.Contains(tmr)) continue;
				written[tmr] = null;
				this.IndexWriter.WriteLine(tmr.ToString());
			}

			fileSystem.DownloadComplete += new Transfer.TransferEventHandler(FileSystem_DownloadComplete);
		}
	}
}
