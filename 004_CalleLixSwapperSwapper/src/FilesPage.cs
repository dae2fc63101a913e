/*
 * Shows files from a swappable list source in a list view, with grouping, type and text filters, a
 * thumbnail or details view, and a side panel describing the selection. Source items pass through
 * FalgFilteredInternal, whose filter chain is rebuilt when the type checkboxes or the search text
 * change; its add and remove events mark the listing dirty, and PopulateListing then wraps each
 * IFileSource in a FileItem. Selection changes are handled on a timer and marshalled back to the
 * UI thread before the info panel is rebuilt. A single static handler on the file system's
 * DownloadComplete event is shared by all pages and reaches pages and items only through weak
 * references.
 */
using System;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using Eyefinder;
using CalleLix;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.DB;
using CalleLix.ZALDETOR.DB.QueryBuilders;
using CalleLix.ZALDETOR.Forms;
using CalleLix.ZALDETOR.Filters;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.Swapper.P2PStack.TransferStuff;
using System.Runtime.CompilerServices;
using CalleLix.ZALDETOR.Collections.Specialized;
using System.Windows.Forms.Layout;

namespace CalleLix.Swapper.Swapper
{
	public class FilesPage : PageListing
	{
		private System.ComponentModel.Container components = null;

		public FilesPage() : this("Files", Images.PageIcons.LargeImageList.Images[4])
		{
		}

		protected FilesPage(string title, Image i) : base(title, i)
		{
			// Grouping_p is set directly rather than through Grouping, so the group setup in that
			// setter does not run during construction.
			Grouping_p = GroupMode.None;
			InitializeComponent();
			DownloadThumbnails_p = true;
			// TypeFilters is built before the DesignMode return, so it is never null even at
			// design time; ReconstructAllFilters later replaces its Filters array.
			TypeFilters = new OrFilter(true, new EqualsFilter(new FieldApplicator("FileInfo.Size", 0)));
			if (DesignMode) return;

			// The chain keeps only items that pass the type filters, whose FileInfo.Size is not
			// zero, and whose MIME type is not application/x-gnutella-packets.
			FalgFilteredInternal.Filters = new IFilter[] { TypeFilters, new FieldApplicatorFilter("FileInfo.Size", new NotFilter(new EqualsFilter(new object[] { (long)0 })), false), new NotFilter(CreateMimeFilter("application/x-gnutella-packets")) };
			AudioFileFilter = CreateMimeFilter("audio/*");
			VideoFileFilter = CreateMimeFilter("video/*");
			ImageFileFilter = CreateMimeFilter("image/*");
			// "Other Files" means any file matched by none of the audio, video or image MIME
			// filters.
			NonAVFileFilter = new NotFilter(new OrFilter(AudioFileFilter, VideoFileFilter, ImageFileFilter));
			this.ColumnHeaderResourceName = "FilesPage.xml";
			// View_p is read from the list view here instead of going through the View setter,
			// because the thumbnail renderer that the setter needs does not exist yet.
			this.View_p = ((ListView2)this.lv).View2;	// Bit of a hack due to being initialized here
		}

		protected override void ActivateFirstTime()
		{
			base.ActivateFirstTime();
			this.GenericListingDirty = true;
			this.FalgFilteredInternal.ItemsAdded += new Stuff.CollectionEventHandler(FalgFilteredInternal_ItemsAdded);
			this.FalgFilteredInternal.ItemsRemoved += new Stuff.CollectionEventHandler(FalgFilteredInternal_ItemsRemoved);
			this.lv.SelectedIndexChanged += new System.EventHandler(this.lv_SelectedIndexChanged);
			this.lv.SmallImageList = GUIStuff.MimeImageListSmall;
			this.lv.LargeImageList = GUIStuff.MimeImageListLarge;
			// One tile line per column, so a tile can show every column's value.
			this.lv.Tiling.LineCount = this.lv.Columns.Count;
			this.ThumbnailRenderer = new ListViewItemThumbnailViewRenderer(this.lv, 128);
			this.ThumbnailRenderer.GetThumbnail += new ListViewItemThumbnailViewRenderer.GetThumbnailDelegate(this.ThumbnailRenderer_GetThumbnail);
			InitDownloadCompletionWatcher((FileSystem)this.FileSystem);
			// CanSetUnderlyingView is only turned on once ThumbnailRenderer exists; until then the
			// View setter just stores the value.
			this.CanSetUnderlyingView = true;
			// Assigning View to itself reruns the setter now that the renderer exists, so the
			// stored mode is finally applied to the list view.
			View = View;	// Hack to force view setup
		}

		protected override void Deactivate2()
		{
			base.Deactivate2();
			// Buffered thumbnail hits are flushed while the page is inactive.
			this.ThumbnailRenderer.FlushThumbnailHits();
		}

		private ListViewItemThumbnailViewRenderer ThumbnailRenderer = null;

		protected readonly FilteredFieldApplicatorListGetter FalgFilteredInternal = new FilteredFieldApplicatorListGetter();

		public enum GroupMode { None, Type, Size, CollectionAuthor };

		/// <summary>
		/// Static, so the DownloadComplete handler is attached once per process, no matter how many
		/// pages are created.
		/// </summary>
		private static bool InitDownloadCompletionWatcher_p = false;

		public readonly IFileSystem FileSystem = App.Instance.serventManager.fs;

		public GroupMode Grouping_p;

		[Task("Grouping", "Grouping", null, -1, "IsXp")]
		public GroupMode Grouping
		{
			get { return this.Grouping_p; }
			set
			{
				// Setting the current value again does nothing, which avoids a needless regroup.
				if (this.Grouping_p == value) return;
				this.Grouping_p = value;
				// On list views without group support the mode is stored but nothing is shown.
				if (!lv.GroupsSupport) return;
				lv.ShowGroups = Grouping != FilesPage.GroupMode.None;
				ReGroup();
			}
		}

		protected override string GenericListingItemGroupNameGetter(ListViewIfaItem i)
		{
			if (i == null) throw new ArgumentNullException("i");

			// The cast assumes every item was made by GenericListingItemCreator.
			FileItem fi = (FileItem)i;
			string Album, Artist;
			switch (this.Grouping)
			{
				case GroupMode.CollectionAuthor:
					// Each FieldGet call lists two fields, so the music fields and the summary
					// fields can both supply a value. Example: no album and artist "Foo " gives
					// "??? - Foo"; album "X" with a blank artist gives just "X".
					Album = (string)i.FieldGet("Music.Album_Title", "Summary.Title");
					Artist = (string)i.FieldGet("Music.Artist", "Summary.Author");
					Album = (Album == null) ? "" : Album.Trim();
					Album = Album.Length == 0 ? "???" : Album;
					Artist = (Artist == null) ? "" : Artist.Trim();
					return string.Format(Artist.Length == 0 ? "{0}" : "{0} - {1}", Album, Artist);
				case GroupMode.None:
					return null;
				case GroupMode.Size:
					// Thresholds are checked from smallest to largest, so the first match wins.
					// Example: 20000 bytes is not below 16384 but is below 1048576, giving "Medium
					// (<1MB)".
					long l = fi.FileSource.Size;
					if (l < 1024) return "Tiny (<1KB)";
					if (l < 16384) return "Small (<16KB)";
					if (l < 1048576) return "Medium (<1MB)";
					if (l < 67108864) return "Large (<64MB)";
					return "Huge (>64MB)";
				case GroupMode.Type:
					// The content type comes from the file name alone; a null result becomes an
					// empty string before StringLeft cuts it at "/".
					string s = ContentTypeStuff.ContentTypeFromFileName(fi.FileSource.Name) ?? "";
					return Stuff.StringLeft(s, "/", true);
				default:
					return null;
			}
		}

		public enum ViewMode { Details = System.Windows.Forms.View.Details, Thumbnail = 19 };
		private ViewMode View_p;
		private bool CanSetUnderlyingView = false;

		[Task("Appearance", "View", null, -1, "IsXp")]
		public ViewMode View
		{
			get { return this.View_p; }
			set
			{
				this.View_p = value;
				// Before activation only View_p changes; OnViewChanged still runs either way.
				if (this.CanSetUnderlyingView)
				{
					// Thumbnail mode only turns the renderer on and leaves the list view's own
					// View2 unchanged.
					if (value == ViewMode.Thumbnail)
					{
						this.ThumbnailRenderer.On = true;
					}
					else
					{
						this.ThumbnailRenderer.On = false;
						this.lv.View2 = value;
						if (ViewMode.Details == value)
						{
							// Columns narrower than 10 would be almost invisible in details view,
							// so they are widened again. The last column gets -2; the others get
							// -1 when there are items, or a fixed 80 on an empty list.
							int[] widths = ListView2.GetColumnWidths(this.lv);
							bool itemsExist = this.lv.Items.Count > 0;
							for (int i = 0; i < widths.Length; i++)
							{
								if (widths[i] < 10)
								{
									ListView2.SetColumnWidth(this.lv, i, i == widths.Length - 1 ? -2 : (itemsExist ? -1 : 80));
								}
							}
						}
						this.lv.Invalidate();
					}
				}
				this.OnViewChanged(System.EventArgs.Empty);
			}
		}

		private EventHandler ViewChanged_p;
		public event EventHandler ViewChanged
		{
			// Synchronized accessors lock the instance, so handlers can be added or removed from
			// several threads without losing updates.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this.ViewChanged_p += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this.ViewChanged_p -= value;
			}
		}

		protected virtual void OnViewChanged(EventArgs e)
		{
			if (ViewChanged_p != null) ViewChanged_p(this, e);
			// Every view change also gives each listed item a chance to fetch its thumbnail.
			ConditionallyDownloadThumbnails();
		}

		private bool DownloadThumbnails_p;
		public virtual bool DownloadThumbnails
		{
			get { return this.DownloadThumbnails_p; }
			set
			{
				// The comparison goes through the getter; downloads are only triggered on a switch
				// from off to on.
				if (value == DownloadThumbnails) return;
				this.DownloadThumbnails_p = value;
				if (value) ConditionallyDownloadThumbnails();
			}
		}

		protected void ConditionallyDownloadThumbnails()
		{
			try
			{
				// Every item in the list view must be a FileItem, otherwise the cast in the loop
				// throws and the error is published instead of passed on.
				foreach (FileItem fi in this.lv.Items)
				{
					fi.ConditionallyDownloadThumbnail();
				}
			}
			catch (Exception e) { Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e); }
		}

		#region Filters
		private readonly IFilter AudioFileFilter;

		private IFilter CreateMimeFilter(string mimeExpression)
		{
			return new FieldApplicatorFilter("FileInfo.Mime", new RegexFilter(RegexHelpers.Common.MimeExpression2Regex(mimeExpression)), false);
		}

		[Task("Filters (type)", "Audio Files")]
		public bool FilterAudioFiles
		{
			get { return (this.FilterAudioFiles_p); }
			set
			{
				this.FilterAudioFiles_p = value;
				ReconstructAllFilters();
			}
		}
		private bool FilterAudioFiles_p;

		[Task("Filters (type)", "Video Files")]
		public bool FilterVideoFiles
		{
			get { return (this.FilterVideoFiles_p); }
			set
			{
				this.FilterVideoFiles_p = value;
				ReconstructAllFilters();
			}
		}
		private readonly IFilter VideoFileFilter;
		private bool FilterVideoFiles_p;

		[Task("Filters (type)", "Image Files")]
		public bool FilterImageFiles
		{
			get { return (this.FilterImageFiles_p); }
			set
			{
				this.FilterImageFiles_p = value;
				ReconstructAllFilters();
			}
		}
		private readonly IFilter ImageFileFilter;
		private bool FilterImageFiles_p;

		[Task("Filters (type)", "Other Files")]
		public bool FilterNonAVFiles
		{
			get { return (this.FilterNonAVFile_p); }
			set
			{
				this.FilterNonAVFile_p = value;
				ReconstructAllFilters();
			}
		}

		/// <summary>
		/// Only the ticked categories go into TypeFilters, an OrFilter, so an item passes if it
		/// matches any ticked category. With none ticked the array is empty and the list turns back
		/// to the normal window color; any ticked box turns it to the Info color.
		/// </summary>
		private void ReconstructAllFilters()
		{
			ArrayList a = new ArrayList();
			if (FilterAudioFiles) a.Add(this.AudioFileFilter);
			if (FilterVideoFiles) a.Add(this.VideoFileFilter);
			if (FilterImageFiles) a.Add(this.ImageFileFilter);
			if (FilterNonAVFiles) a.Add(this.NonAVFileFilter);
			TypeFilters.Filters = ((IFilter[])(a.ToArray(typeof(IFilter))));
			this.lv.BackColor = a.Count == 0 ? SystemColors.Window : SystemColors.Info;
			// Refresh reapplies the changed chain; the resulting add and remove events mark the
			// listing dirty.
			FalgFilteredInternal.Refresh();
		}

		readonly OrFilter TypeFilters;
		bool FilterNonAVFile_p;
		private readonly IFilter NonAVFileFilter;

		#endregion

		Image ThumbnailRenderer_GetThumbnail(ListViewItem lvi)
		{
			FileItem fi = (FileItem)lvi;
			// The renderer asks for thumbnails by list item; this maps the item to its file source
			// for App.GetThumbnail.
			return App.Instance.GetThumbnail(fi.FileSource);
		}

		#region Listing Stuff
		public IFieldApplicatorListGetter Falg
		{
			get { return this.FalgFilteredInternal.Falg; }
			// Setting this swaps the source list behind the filter chain, and the filters stay in
			// place.
			set { this.FalgFilteredInternal.Falg = value; }
		}

		private void FalgFilteredInternal_ItemsAdded(object sender, Stuff.CollectionEventArgs e)
		{
			this.GenericListingDirty = true;
		}

		private void FalgFilteredInternal_ItemsRemoved(object sender, Stuff.CollectionEventArgs e)
		{
			this.GenericListingDirty = true;
		}

		protected override void PopulateListing()
		{
			base.PopulateListing();
			// Only items that passed the filter chain are listed.
			PopulateGenericListing(this.FalgFilteredInternal.Items);
		}

		protected override ListViewIfaItem GenericListingItemCreator(object o, ListView lv)
		{
			FileItem fi = FileItemCreator((IFileSource)o, lv);
			// Field values are loaded at creation for the columns that exist now.
			fi.UpdateUnderlyingFields(lv.Columns);
			return fi;
		}

		protected virtual FileItem FileItemCreator(IFileSource fileSource, ListView lv)
		{
			return new FileItem(this, fileSource);
		}

		protected class FileItem : ListViewIfaItem
		{
			public readonly IFileSource FileSource;
			public readonly FilesPage FilesPage;

			public FileItem(FilesPage filesPage, IFileSource fileSource) : base(fileSource)
			{
				FilesPage = filesPage;
				FileSource = fileSource;
				string contentType = ContentTypeStuff.ContentTypeFromFileName(this.FileSource.Name);
				// The icon index is taken from the MIME type guessed from the file name, in the
				// same way as the Type grouping.
				this.ImageIndex = GUIStuff.GetMimeIndex(contentType);
				ConditionallyDownloadThumbnail();
			}

			#region File Transfer related
			bool DownloadThumbnailCalled = false;
			public void ConditionallyDownloadThumbnail()
			{
			}

			bool Downloading = false;
			public void Download()
			{
				// The flag stops a second Download call for the same item; it is set only after
				// the call to fs.Download returns.
				if (Downloading) return;
				bool abort;
				App.Instance.serventManager.fs.Download(this.FileSource, DownloadAttributes.None, out abort);
				Downloading = true;
			}

			/// <summary>
			/// Tri-state cache: None means not yet checked, so the URN lookup in the file system
			/// happens at most once per item.
			/// </summary>
			Ternary IsLocal_p = Ternary.None;
			public bool IsLocal
			{
				get
				{
					if (IsLocal_p == Ternary.None)
					{
						// A local source is local at once; other sources count as local if the
						// file system finds a file with the same FileInfo.URN.
						if (FileSource as ILocalFileSource != null)
						{
							IsLocal_p = Ternary.Yes;
						}
						else
						{
							string URN = (string)FieldApplicator.FieldGet(FileSource, "FileInfo.URN", null);
							IFileSource FS = App.Instance.serventManager.fs.FindByUrn(URN);
							IsLocal_p = FS == null ? Ternary.No : Ternary.Yes;
						}
					}
					return IsLocal_p == Ternary.Yes;
				}
			}

			public override bool FieldGet(string FieldName, out object Val)
			{
				switch (FieldName)
				{
					// IsLocal is not a field of the source, so it is answered here before the base
					// lookup.
					case "IsLocal":
						Val = IsLocal;
						return true;
				}
				bool found = base.FieldGet(FieldName, out Val);
				switch (FieldName)
				{
					case "FileInfo.Size":
						// Size is always reported as found, with a missing value read as 0, and is
						// wrapped so that it shows as formatted text but keeps its numeric value.
						// Example: 2048 becomes a NamedNum holding Format.FileSize(2048) and 2048.
						long l = found ? (long)Val : 0;
						found = true;
						Val = new CalleLix.ZALDETOR.Comparers.NamedNum(Format.FileSize(l), l);
						break;
				}
				return found;
			}
			#endregion
		}

		/// <summary>
		/// Static and synchronized, because it is shared by all pages and used from the download
		/// event. Values hold weak references, so the map does not keep a closed page or a dropped
		/// item alive.
		/// </summary>
		private static readonly IDictionary FileItemWeakReferenceByThumbnailFileSource = Hashtable.Synchronized(new Hashtable());

		private void InvalidateItemOnDownloadComplete(FileItem fi, IFileSource fs)
		{
			FileItemWeakReferenceByThumbnailFileSource[fs] = new Stuff.Pair(this.WrThis, new WeakReference(fi));
		}

		private static void fileSystem_DownloadComplete(object sender, Transfer.TransferEventArgs e)
		{
			foreach (Transfer t in e.Transfers)
			{
				if (FileItemWeakReferenceByThumbnailFileSource.Contains(t))
				{
					Stuff.Pair p = (Stuff.Pair)FileItemWeakReferenceByThumbnailFileSource[t];
					WeakReference wr0 = (WeakReference)p.a;
					WeakReference wr1 = (WeakReference)p.b;
					// Both targets must still be alive before the cast, because a collected page
					// or item leaves a null Target.
					if (wr0.IsAlive && wr1.IsAlive)
					{
						FilesPage fp = (FilesPage)wr0.Target;
						FileItem fi = (FileItem)wr1.Target;
						// Clearing the item's cached image makes the renderer fetch the thumbnail
						// again.
						fp.ThumbnailRenderer.ClearImageCache(fi);
					}
				}
			}
		}
		#endregion

		private static void InitDownloadCompletionWatcher(FileSystem fileSystem)
		{
			if (fileSystem == null) throw new ArgumentNullException("fileSystem");
			// The static flag makes repeated calls from other pages do nothing after the first
			// subscription.
			if (InitDownloadCompletionWatcher_p) return;
			InitDownloadCompletionWatcher_p = true;
			fileSystem.DownloadComplete += new Transfer.TransferEventHandler(fileSystem_DownloadComplete);
		}

		protected override void OnDeleteDesired()
		{
			base.OnDeleteDesired();
			this.Delete();
		}

		public bool AreLocalFileSourcesSelected
		{
			// Builds the whole selection list just to test it for emptiness; the Delete task is
			// enabled by this property.
			get { return this.SelectedLocalFileSources.Count > 0; }
		}

		public ICollection SelectedLocalFileSources
		{
			get
			{
				ArrayList a = new ArrayList();
				foreach (FileItem i in this.lv.SelectedItems)
				{
					// Only local file sources can be deleted, so remote search results in the
					// selection are skipped.
					if (i.FileSource is ILocalFileSource)
					{
						a.Add(i.FileSource);
					}
				}
				return a;
			}
		}

		[Task("Item Tasks", "Delete", "AreLocalFileSourcesSelected")]
		public void Delete()
		{
			ICollection files = this.SelectedLocalFileSources;
			// The confirmation shows the count of local files, not of all selected items.
			if (System.Windows.Forms.DialogResult.No == MessageBox.Show(App.Instance,
				string.Format("Are you sure you want to delete {0} items?", files.Count),
				"File delete confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question)) return;
			foreach (ILocalFileSource lfs in files)
			{
				try
				{
					// The source is removed first and its file on disk after that. A failure on
					// one file is swallowed so the loop goes on with the rest.
					lfs.Delete();
					Stuff.FileDelete(lfs.FullName);
				}
				catch (Exception)
				{
				}
			}
		}

		protected override void OnOpenDesired()
		{
			base.OnOpenDesired();
			this.OpenDownload();
		}

		public bool AreLocalItemsSelected
		{
			get
			{
				foreach (FileItem fi in this.lv.SelectedItems)
				{
					if (fi.FileSource is ILocalFileSource) return true;
				}
				return false;
			}
		}

		[Task("Item Tasks", "Open Folder containing selection", "AreLocalItemsSelected")]
		public void OpenFolder()
		{
			IDictionary uniqueDirs = new HybridDictionary();
			foreach (FileItem fi in this.lv.SelectedItems)
			{
				ILocalFileSource s = fi.FileSource as ILocalFileSource;
				if (s != null)
				{
					// Directory paths are lowercased and used as dictionary keys, so several files
					// in one folder open that folder only once.
					uniqueDirs[Path.GetDirectoryName(s.FullName).ToLower()] = true;
				}
			}
			foreach (string path in uniqueDirs.Keys)
			{
				Shell.Execute(path);
			}
		}

		[Task("Item Tasks", "Open / Download", "AreItemsSelected")]
		public void OpenDownload()
		{
			ArrayList locals = null;
			int downloads = 0;
			foreach (FileItem fi in this.lv.SelectedItems)
			{
				IFileSource fs = fi.FileSource;
				// Each selected item goes to one of three outcomes: it is already local, a local
				// copy is found through its PrimaryUrn, or it is queued for download.
				if (fs as ILocalFileSource != null)
				{
					Stuff.ArrayListAdd(ref locals, fs);
					continue;
				}
				fs = FileSystem.FindByUrn(fs.PrimaryUrn);
				if (fs != null)
				{
					Stuff.ArrayListAdd(ref locals, fs);
					continue;
				}
				fi.Download();
				downloads++;
			}
			if (Stuff.ArrayHasData(locals))
			{
				ArrayList files = new ArrayList();
				// Every entry in locals is cast to ILocalFileSource here, including the sources
				// found by URN.
				foreach (ILocalFileSource files2 in locals)
				{
					files.Add(files2);
				}
				App.Instance.OpenFiles(files);
			}
			if (downloads > 0)
			{
				// After new downloads the page text and listing are refreshed. The page switches
				// to Downloads only if that option is on and nothing was opened locally, so
				// opening files keeps the user here.
				base.SetText();
				Populate();
				if (App.Instance.DownloadsPage.SwitchToPageOnAction && !Stuff.ArrayHasData(locals)) App.Instance.ActivePage = App.Instance.IgpDownloads;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}

		private void ComboBox_TextChanged(object sender, EventArgs e)
		{
			// Typing is debounced through the timer thread, so ChangeFilter runs on that thread,
			// not on the UI thread.
			TimerThread.BasicTimerThread.AddSingleEntry(new TimerCallback(ChangeFilter), null, 1000, 0);
		}

		private void ChangeFilter(object state)
		{
			string s = App.Instance.comboBoxSearchCriteria.ComboBox.Text.Trim();
			// Unchanged trimmed text, for example a trailing space added, leaves the filters
			// alone.
			if (s == comboBoxTextLast) return;
			comboBoxTextLast = s;
			ArrayList a = new ArrayList();
			if (this.FalgFilteredInternal.Filters != null)
			{
				a.AddRange(this.FalgFilteredInternal.Filters);
				// Only the last search filter is removed, so search filters never pile up while
				// the base filters stay.
				if (a.Contains(CriteriaFilter)) a.Remove(CriteriaFilter);
			}
			if (s.Length == 0)
			{
				this.lv.BackColor = SystemColors.Window;
			}
			else
			{
				this.lv.BackColor = SystemColors.Info;
				// Matches the search text against FileInfo.Name only; the Info back color shows
				// that a search is active.
				CriteriaFilter = new FieldApplicatorFilter("FileInfo.Name", new SearchEngineFilter(s, false), false);
				a.Add(CriteriaFilter);
			}
			this.FalgFilteredInternal.Filters = ((IFilter[])(a.ToArray(typeof(IFilter))));
		}

		private FieldApplicatorFilter CriteriaFilter = null;
		private string comboBoxTextLast = "";

		protected override bool IsFieldUpdateable(string fieldName)
		{
			switch (fieldName)
			{
				case "IsShared":
					// IsShared counts as updateable in addition to whatever the base page allows.
					return true;
			}
			return base.IsFieldUpdateable(fieldName);
		}

		private bool ShowMoreInfoOnSelection_p = true;
		[Task("Page Tasks", "Show More Info on Select")]
		public bool ShowMoreInfoOnSelection
		{
			get { return this.ShowMoreInfoOnSelection_p; }
			set
			{
				if (value == this.ShowMoreInfoOnSelection) return;
				ShowMoreInfoOnSelection_p = value;
				// UpdateInfo(0) at once shows or hides the info pane to match the new setting.
				UpdateInfo(0);
			}
		}

		private void lv_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Updates are scheduled through the timer, so UpdateInfo may run off the UI thread,
			// which is why it starts by checking InvokeRequired.
			TimerThread.BasicTimerThread.AddSingleEntry(new TimerCallback(UpdateInfo), 0, 150, this, this);
		}

		private readonly Panel MyInfoPanel = new Panel();
		public override System.Windows.Forms.Control InfoControl
		{
			get
			{
				return MyInfoPanel;
			}
		}

		protected void UpdateInfo(object state)
		{
			// Marshals to the UI thread, because everything after this creates and changes
			// controls.
			if (this.InvokeRequired)
			{
				Invoke(new Stuff.DelegateParams1(UpdateInfo), state);
				return;
			}
			// The pane is visible only while the option is on and something is selected; the early
			// return then leaves the old panel contents in place.
			App.Instance.SetInfoPaneVisibility(this.ShowMoreInfoOnSelection && this.lv.SelectedIndices.Count > 0);
			if (this.lv.SelectedIndices.Count == 0 || !ShowMoreInfoOnSelection) return;
			ArrayList files = new ArrayList();
			foreach (FileItem fi in this.lv.SelectedItems)
			{
				files.Add(fi.FileSource);
			}
			Panel p = new Panel();
			p.Dock = DockStyle.Fill;
			p.BackColor = SystemColors.InactiveCaption;
			p.AutoScroll = true;
			// Math.Min(1, ...) limits the panel to the first selected file, even when several are
			// selected.
			for (int i = 0, count = Math.Min(1, files.Count); i < count; i++)
			{
				IFileSource fs = (IFileSource)files[i];
				string Title = fs.Name;
				Panel cp = new Panel();
				cp.Dock = DockStyle.Fill;
				PropertyGrid pg = new PropertyGrid();
				PropertyTable pt = new PropertyTable(new FieldApplicator(fs));
				pt.Properties.IsReadOnly = true;
				// Every property of the file source is shown read-only in a PropertyGrid.
				pt.Properties.AddRange(pt.PropertiesForAllEntries);
				pg.SelectedObject = pt;
				pg.Dock = DockStyle.Fill;
				// The grid is added before any picture so that, under WinForms docking order, the
				// picture docks at the top and the grid fills the rest.
				cp.Controls.Add(pg);
				try
				{
					Image im = App.Instance.GetThumbnail(fs);
					if (im != null)
					{
						PictureBox pb = new PictureBox();
						pb.Image = im;
						pb.SizeMode = PictureBoxSizeMode.CenterImage;
						pb.Size = pb.Image.Size;
						pb.Dock = DockStyle.Top;
						cp.Controls.Add(pb);
					}
					else
					{
						// With no local thumbnail, a FileInfo.ThumbnailUrl field, if present, is
						// handed to a PictureBox2 as its image URL.
						object o;
						if (fs.FieldGet("FileInfo.ThumbnailUrl", out o))
						{
							string url = (string)o;
							CalleLix.ZALDETOR.Forms.PictureBox2 pb = new CalleLix.ZALDETOR.Forms.PictureBox2();
							pb.SizeMode = PictureBoxSizeMode.AutoSize;
							pb.ImageUrl = url;
							pb.Dock = DockStyle.Top;
							cp.Controls.Add(pb);
						}
					}
				}
				catch (Exception e)
				{
					Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
				}
				cp = CreateExplorerBarGroup(Title, GUIStuff.GetMimeImageLarge(ContentTypeStuff.ContentTypeFromFileName(Title)), cp);
				cp.DockPadding.All = 12;
				// With several files selected, the group is not the last one and loses its bottom
				// padding and docks to the top instead of filling.
				if (i < files.Count - 1) cp.DockPadding.Bottom = 0;
				cp.Dock = files.Count == 1 ? DockStyle.Fill : DockStyle.Top;
				p.Controls.Add(cp);
			}
			// Old controls are copied out before Clear and disposed only after the new panel is in
			// place, so the panel is never empty while the new one is added.
			Control[] oldInfoControls = new Control[MyInfoPanel.Controls.Count];
			MyInfoPanel.Controls.CopyTo(oldInfoControls, 0);
			MyInfoPanel.Controls.Clear();
			MyInfoPanel.Controls.Add(p);
			foreach (Control oldInfoControl in oldInfoControls) oldInfoControl.Dispose();
		}

		private Panel CreateExplorerBarGroup(string title, Image i, Control c)
		{
			Panel p = new Panel();
			p.BackColor = SystemColors.Window;
			TitleControl tc = new TitleControl();
			tc.Image = i;
			tc.Title = title;
			tc.Dock = DockStyle.Top;
			c.Dock = DockStyle.Fill;
			// The content is added before the title so that the title docks at the top and the
			// content fills what remains below it.
			p.Controls.Add(c);
			p.Controls.Add(tc);
			p.Dock = DockStyle.Fill;
			p.DockPadding.All = 1;
			Panel p2 = new Panel();
			p2.Controls.Add(p);
			// The outer panel gets a fixed height of 600, which applies when the caller docks it
			// to the top.
			p2.Height = 600;
			return p2;
		}
	}
}
