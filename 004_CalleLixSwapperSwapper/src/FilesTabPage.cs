/*
 * A list page for file sources: it filters them, shows them as rows in a list view, and lets the
 * user open, download, delete, share, drag and inspect them. Data flows in stages. Falg feeds
 * FalgFilteredInternal, which applies the composed filters. That output becomes the filter bar's
 * input, and the filter bar's output, FalgListing, is what PopulateAProc walks. PopulateAProc
 * drops names that fail the search bar's criteria, then inserts, updates or removes FileItem rows.
 * Most handlers only set ListDirty, and Populate does the work on its next call. Selection changes
 * build the info pane later, on the UI thread.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR.Forms;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Filters;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.Swapper.P2PStack.TransferStuff;

namespace CalleLix.Swapper.Swapper
{
	public class FilesTabPage : TabPageListingWithInfo
	{
    /// <summary>
    /// Tuning values kept as mutable statics. MaxItemsPerInfoPane caps the entries built for the
    /// info pane. MaxNewItemsCountPerPopulate caps the rows inserted in one PopulateAProc run.
    /// InitialMax is the starting value of CurrentMax, and ShowMoreHitsCount is added to it on each
    /// "More files" click.
    /// </summary>
    public sealed class Vs
    {
      private Vs() { }

      public static int MaxItemsPerInfoPane = 16;
      public static int MaxNewItemsCountPerPopulate = 200;
      public static Color DownloadColor = Color.Green;
      public static int ShowMoreHitsCount = 1000;
      public static int InitialMax = 1000;
    }
    #region Controls
    private Filterbar filterbar1;
    private System.Windows.Forms.Splitter splitterFilterBar;
    private System.Windows.Forms.Panel panelPageInfo;
    private CollapsibleSplitter collapsibleSplitterPageInfo;
    private new System.ComponentModel.Container components = null;
    #endregion

    /// <summary>
    /// Number of FalgListing items whose names failed CriteriaFilter in the last PopulateAProc run.
    /// ItemsVisible subtracts it.
    /// </summary>
    private int CriteriaFilterLosses;
    /// <summary>
    /// Copied from the search bar on activation and on every FilterChanged. It is matched against
    /// the file name only, and null lets every item through.
    /// </summary>
    private IFilter CriteriaFilter;

    #region Constructor
    /// <summary>
    /// Both buttons are built here but not added to this page. Activate2 hands them to the title
    /// control, and they start hidden until the filter bar or a populate run shows them.
    /// </summary>
    public FilesTabPage()
		{
      InitializeComponent();
      filterbar1.Visible = splitterFilterBar.Visible = false;
      listView.SmallImageList = GUIStuff.MimeImageListSmall;
      listView.LargeImageList = GUIStuff.MimeImageListLarge;
      GetMoreButton = new System.Windows.Forms.Button();
      GetMoreButton.FlatStyle = FlatStyle.Popup;
      GetMoreButton.Size = new Size(80, 24);
      GetMoreButton.Text = "More files...";
      GetMoreButton.Click += new EventHandler(ShowMore_Click);
      GetMoreButton.Visible = false;
      FilterButton = new System.Windows.Forms.Button();
      FilterButton.FlatStyle = FlatStyle.Popup;
      FilterButton.Size = new Size(80, 24);
      FilterButton.Text = "Filter...";
      FilterButton.Click += new EventHandler(FilterButton_Click);
      FilterButton.Visible = false;
		}
#endregion

    public bool Paused = false;

    public bool AddDownloadFolderToSharedFolderList = true;
    /// <summary>
    /// Read from App.Instance during construction, so the application instance must exist before
    /// any page is created. FileItem uses it for URN lookups and downloads.
    /// </summary>
    public readonly IFileSystem FileSystem = App.Instance.serventManager.fs;
    /// <summary>
    /// The listing name and default sort are read only by InitListing on first activation, so later
    /// changes have no effect on an already initialised page.
    /// </summary>
    public string ListingNameForRun = "SharedFiles.xml";
    public string DefaultSortForRun = "FileInfo.Name ASC, FileInfo.Size ASC";
    #region Activation / DeActivation
    /// <summary>
    /// Order matters. The buttons are placed and hidden first. FilterButton_Set(false) then hides
    /// the filter bar and marks the list dirty. After base activation the page subscribes to the
    /// search bar and calls the handler once, which picks up a filter set while the page was
    /// inactive.
    /// </summary>
    protected override void Activate2()
    {
      App.Instance.titleControl.PageControls = new Control[] { FilterButton, GetMoreButton };
      FilterButton.Visible = GetMoreButton.Visible = false;
      FilterButton_Set(false);
      base.Activate2();
      App.Instance.PageSearches.SearchBar.FilterChanged += new EventHandler(SearchBar_FilterChanged);
      SearchBar_FilterChanged(this, EventArgs.Empty);
      filterbar1.Active = true;
      filterbar1.Clear();
    }
    /// <summary>
    /// Removing a fresh delegate works because delegates compare equal by target and method, so
    /// this undoes the subscription made in Activate2.
    /// </summary>
    protected override void Deactivate2()
    {
      App.Instance.PageSearches.SearchBar.FilterChanged -= new EventHandler(SearchBar_FilterChanged);
      filterbar1.Active = false;
      base.Deactivate2();
    }

    /// <summary>
    /// Only records the filter and marks the list dirty. The names are matched against it in
    /// PopulateAProc.
    /// </summary>
    private void SearchBar_FilterChanged(object sender, EventArgs e)
    {
      CriteriaFilter = App.Instance.PageSearches.SearchBar.Filter;
      ListDirty = true;
    }
    /// <summary>
    /// Links the filter bar's input to FalgFilteredInternal, which makes the filter bar's output
    /// (FalgListing) the list that gets populated. Additions and removals on that output mark the
    /// list dirty. Assigning FileServerForPageInfo to itself reruns its setter for a server stored
    /// earlier. That setter still returns early while Activate_Count is zero.
    /// </summary>
    protected override void ActivateFirstTime()
    {
      InitListing(ListingNameForRun, DefaultSortForRun);
      filterbar1.FalgIn = FalgFilteredInternal;
      filterbar1.FiltersChanged += new EventHandler(filterbar1_FiltersChanged);
      FalgListing.ItemsRemoved += new Stuff.CollectionEventHandler(FalgListing_ItemsRemoved);
      FalgListing.ItemsAdded += new Stuff.CollectionEventHandler(FalgListing_ItemsAdded);
      OnFalgChanged(EventArgs.Empty);
      FileServerForPageInfo = FileServerForPageInfo;
      base.ActivateFirstTime();
    }
    #endregion

    #region playlists
    /// <summary>
    /// Collects the full names of ready items that Playlist.IsPlaylist accepts, in the order the
    /// collection yields them.
    /// </summary>
    protected string[] PlaylistFilenames
    {
      get
      {
        ArrayList a = new ArrayList();
        foreach (ILocalFileSource lfs in serventManager.fs.ReadyItems)
        {
          if (Playlist.IsPlaylist(lfs.FullName)) a.Add(lfs.FullName);
        }
        return Stuff.StringCollectionToStringArray(a);
      }
    }

    /// <summary>
    /// Only local sources reach the editor, because GetSelectedLocalFileSources drops remote hits.
    /// </summary>
    private void buttonPlaylistEdit_Click(object sender, System.EventArgs e)
    {
      foreach (ILocalFileSource lfs in GetSelectedLocalFileSources())
      {
        PlaylistTreeNode.PlaylistEdit(lfs.FullName);
      }
    }
    #endregion

    #region Context Menu
    /// <summary>
    /// Selected rows are counted as local or remote by the IsLocal field. That field checks for a
    /// local copy by primary URN, so a remote hit whose file is already present counts as local.
    /// The share affinities of local Transfer rows go into a set, so the Sharing submenu can check
    /// every state present. The first item's text joins the applicable verbs: a mixed selection
    /// gives "Open / Download".
    /// </summary>
    protected override ContextMenu CreateContextMenu()
    {
      MenuItem2 mi;
      IFileSource[] fss = GetSelectedFileSources();
      int selCount = fss.Length;
      IDictionary shareAffinities = new ListDictionary();
      int filesLocal = 0;
      int filesRemote = 0;
      foreach (FileItem r in listView.SelectedItems)
      {
        if ((bool)r.GetField("IsLocal"))
        {
          filesLocal++;
          Transfer t = r.FileSource as Transfer;
          if (t != null) shareAffinities[t.ShareAffinity] = true;
        }
        else
        {
          filesRemote++;
        }
      }
      ContextMenu cm = new ContextMenu();
      {
        ArrayList l = new ArrayList();
        if (filesLocal > 0) l.Add("Open");
        if (filesRemote > 0) l.Add("Download");
        cm.MenuItems.Add(ContextMenuHelpers.CreateItem(
          Format.List(l, " / "),
          new EventHandler(buttonOpen_Click),
          Images.Play,
          selCount > 0
          ));
        cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Open Folder", new EventHandler(buttonOpenFolder_Click), Images.Open, filesLocal > 0));
        cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Open Default Download Folder", new EventHandler(buttonOpenDefaultFolder_Click), Images.Open, true));
        cm.MenuItems.Add(PlaylistRootTreeNode.CreateAddToPlaylistsMenu(FieldApplicator.CollectionToArray(fss)));
        // Edit is offered only for a single selection whose name Playlist.IsPlaylist accepts.
        if (selCount == 1 && Playlist.IsPlaylist(fss[0].Name)) cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Edit...", new EventHandler(buttonPlaylistEdit_Click), Images.Edit, filesLocal > 0));
        cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Delete", new EventHandler(buttonDelete_Click), Images.Delete, filesLocal > 0));
        cm.MenuItems.Add(CreateContextShareMenu(shareAffinities, filesLocal));
        CreateContextMenuItemOptions(cm);
        cm.MenuItems.Add(new MenuItem2("-"));
        mi = ContextMenuHelpers.CreateItem(
          "Show Path Info",
          this,
          "ShowPathInfo"
          );
        mi.Checked = ShowPathInfo;
        cm.MenuItems.Add(mi);

        mi = ContextMenuHelpers.CreateItem(
          "Show Hidden Files",
          this,
          "ShowHidden"
          );
        mi.Checked = ShowHidden;
        cm.MenuItems.Add(mi);

        cm.MenuItems.Add(CreateContextChooseDetails());
        cm.MenuItems.Add(CreateContextViewMenu());
        CreateContextMenuGroupOptions(cm);
        return cm;
      }
    }

    /// <summary>
    /// Hooks for subclasses, both empty here. Item options land after Sharing and before the
    /// separator, and group options land at the very end of the menu.
    /// </summary>
    protected virtual void CreateContextMenuItemOptions(ContextMenu cm)
    {
    }
    protected virtual void CreateContextMenuGroupOptions(ContextMenu cm)
    {
    }
    /// <summary>
    /// Each of the three items carries its AlwaysNeverAutomatic state in Tag, which
    /// ShareFiles_Click reads back. An item is checked when any selected Transfer has that state,
    /// so a mixed selection shows several checks. The items are enabled only when at least one
    /// local file is selected.
    /// </summary>
    MenuItem CreateContextShareMenu(IDictionary shareAffinitySet, int filesLocal)
    {
      MenuItem2 mi = new MenuItem2();
      mi.Text = "Sharing";
      mi.MenuItems.Add(CreateShareItem("Share Files", shareAffinitySet, AlwaysNeverAutomatic.Always, filesLocal > 0));
      mi.MenuItems.Add(CreateShareItem("Do NOT Share Files", shareAffinitySet, AlwaysNeverAutomatic.Never, filesLocal > 0));
      mi.MenuItems.Add(CreateShareItem("Use Folder Share Settings", shareAffinitySet, AlwaysNeverAutomatic.Automatic, filesLocal > 0));
      return mi;
    }
    MenuItem CreateShareItem(string text, IDictionary shareAffinitySet, AlwaysNeverAutomatic state, bool enabled)
    {
      MenuItem2 mi = ContextMenuHelpers.CreateItem(text, new System.EventHandler(ShareFiles_Click), null, enabled);
      mi.Checked = shareAffinitySet.Contains(state);
      mi.Tag = state;
      return mi;
    }
    #endregion

    /// <summary>
    /// Extra listing fields come from the filter bar's metadata fields. The initial set is null.
    /// </summary>
    protected override System.Collections.ICollection ListingExtraFieldNames()
    {
      return filterbar1.MetadataFieldNames;
    }
    protected override System.Collections.ICollection ListingExtraFieldNamesInitial()
    {
      return null;
    }

    private bool showPathInfo = true;
    /// <summary>
    /// Passing every current row as changed to lvc.AddRemove makes each row refresh.
    /// FileItem.ChangeFields sees that the mode differs and rebuilds the name column.
    /// </summary>
    public bool ShowPathInfo
    {
      get { return showPathInfo; }
      set
      {
        showPathInfo = value;
        lvc.AddRemove(null, null, lvc.Items);
      }
    }

    /// <summary>
    /// Keeps only ILocalFileSource entries, in their original order. Input with none gives an empty
    /// array.
    /// </summary>
    private ILocalFileSource[] PruneLocalSources(System.Collections.ICollection fileSources)
    {
      System.Collections.ArrayList a = new ArrayList();
      foreach (object o in fileSources)
      {
        if (o is ILocalFileSource) a.Add(o);
      }
      return (ILocalFileSource[])a.ToArray(typeof(ILocalFileSource));
    }
    ILocalFileSource[] GetSelectedLocalFileSources()
    {
      return PruneLocalSources(GetSelectedFileSources());
    }

    /// <summary>
    /// Must run on the UI thread, as the assertion checks. If enumeration throws, the exception is
    /// published and the sources gathered so far are returned, so callers always get an array.
    /// </summary>
    IFileSource[] GetSelectedFileSources()
    {
      DebugMessages.Assert(!base.InvokeRequired);
      System.Collections.ArrayList lfss = new ArrayList();
      try
      {
        foreach (FileItem r in listView.SelectedItems)
        {
          lfss.Add(r.FileSource);
        }
      }
      catch (Exception e)
      {
        ExceptionManager.Publish(e);
      }
      return (IFileSource[])lfss.ToArray(typeof(IFileSource));
    }

    /// <summary>
    /// Only Transfer sources whose affinity differs are changed and saved. changeCount keeps an
    /// unchanged selection from redrawing rows and re-filtering.
    /// </summary>
    protected void ShareFiles_Click(object sender, EventArgs e)
    {
      int changeCount = 0;
      AlwaysNeverAutomatic state = (AlwaysNeverAutomatic)((MenuItem2)sender).Tag;
      foreach (object o in GetSelectedLocalFileSources())
      {
        Transfer t = o as Transfer;
        if (t != null)
        {
          if (t.ShareAffinity != state)
          {
            t.ShareAffinity = state;
            t.Save();
            changeCount++;
          }
        }
      }
      if (changeCount > 0) MakeExistingRowsDirty();
      // Filtering again moves the files between the Shared and Not Shared nodes' lists.
      if (changeCount > 0) FalgFilteredInternal.Refresh();
    }

    /// <summary>
    /// Builds three parallel data formats in the same order: file paths for shell FileDrop, primary
    /// URNs under "UrnsLocal", and field applicators under "IFieldApplicator[]". No drag starts
    /// when no local source is selected.
    /// </summary>
    private void dataGrid_ItemDrag(object sender, ItemDragEventArgs e)
    {
      DebugMessages.Assert(!base.InvokeRequired);
      try
      {
        ArrayList als = new ArrayList();
        ArrayList brns = new ArrayList();
        ArrayList fcas = new ArrayList();
        foreach (ILocalFileSource fs in GetSelectedLocalFileSources())
        {
          als.Add(fs.FullName);
          brns.Add(fs.PrimaryUrn);
          fcas.Add(fs);
        }
        if (als.Count > 0)
        {
          DataObject da = new System.Windows.Forms.DataObject();
          da.SetData(DataFormats.FileDrop, als.ToArray(typeof(string)));
          da.SetData("UrnsLocal", brns.ToArray(typeof(string)));
          da.SetData("IFieldApplicator[]", FieldApplicator.CollectionToArray(fcas));
          listView.DoDragDrop(da, DragDropEffects.Copy | DragDropEffects.Link);
        }
      }
      catch (Exception ex)
      {
        ExceptionManager.Publish(ex);
      }
    }

    /// <summary>
    /// The incoming collection holds list rows, so they are mapped to sources and pruned to local
    /// ones first. Each confirmed item is deleted through its own Delete and then removed from
    /// disk. A failure on one item is ignored and the loop goes on. ListDirty lets the next
    /// populate drop the vanished rows.
    /// </summary>
    protected override void OnDeleteDesired(System.Collections.ICollection colSelected)
    {
      colSelected = PruneLocalSources(FileItem.GetFileSourceArray(colSelected));
      if ((colSelected == null) || (colSelected.Count == 0)) return;
      DebugMessages.Assert(!base.InvokeRequired);
      if (DialogResult.No == MessageBox.Show(
        App.Instance,
        string.Format("Are you sure you want to delete {0} items?", colSelected.Count),
        "File delete confirmation",
        MessageBoxButtons.YesNo,
        MessageBoxIcon.Question
        )) return;
      foreach (ILocalFileSource lfs in colSelected)
      {
        try
        {
          lfs.Delete();
          Stuff.FileDelete(lfs.FullName);
        }
        catch (Exception) { }
      }
      ListDirty = true;
    }

    protected void buttonDelete_Click(object sender, System.EventArgs e)
    {
      OnDeleteDesired(listView.SelectedItems);
    }

    /// <summary>
    /// colSelected must hold FileItem rows. Local sources are opened directly. A remote hit is
    /// looked up by primary URN and opened if a local copy exists, and downloaded otherwise. For
    /// example, one local row, one remote row with a copy and one without gives two opened files
    /// and one download. The page switches to Downloads only when downloads started and nothing was
    /// opened.
    /// </summary>
    protected override void OnOpenDesired(System.Collections.ICollection colSelected)
    {
      DebugMessages.Assert(!base.InvokeRequired);
      System.Collections.ArrayList fss = null;
      int downloadThreadsCount = 0;
      foreach (FileItem r in colSelected)
      {
        IFileSource fs = r.FileSource;
        if (fs is ILocalFileSource)
        {
          Stuff.ArrayListAdd(ref fss, fs);
        }
        else
        {
          fs = FileSystem.FindByUrn(fs.PrimaryUrn);
          if (fs != null) Stuff.ArrayListAdd(ref fss, fs);
          else
          {
            r.Download();
            downloadThreadsCount++;
          }
        }
      }

      if (Stuff.ArrayHasData(fss))
      {
        ArrayList alLFSs = new ArrayList();
        foreach (ILocalFileSource lfs in fss) alLFSs.Add(lfs);
        App.Instance.OpenFiles(alLFSs);
      }

      if (downloadThreadsCount > 0)
      {
        SetText();
        Populate();
        if (App.Instance.PageDownloads.SwitchToPageOnAction && !Stuff.ArrayHasData(fss)) App.Instance.ActivePage = App.Instance.igpDownloads;
      }
    }

    protected void buttonOpenDefaultFolder_Click(object sender, System.EventArgs e)
    {
      CalleLix.ZALDETOR.Shell.Execute(serventManager.fs.PathComplete);
    }

    /// <summary>
    /// Folder paths are compared lower-cased, so folders differing only in case open once.
    /// Shell.Execute still receives the original casing.
    /// </summary>
    protected void buttonOpenFolder_Click(object sender, System.EventArgs e)
    {
      Hashtable themHash = new Hashtable();
      foreach (ILocalFileSource lfs in GetSelectedLocalFileSources())
      {
        string path = Path.GetDirectoryName(lfs.FullName).ToLower();
        if (!themHash.Contains(path))
        {
          themHash[path] = true;
          CalleLix.ZALDETOR.Shell.Execute(Path.GetDirectoryName(lfs.FullName));
        }
      }
    }

    #region Playback
    /// <summary>
    /// Routes every row, not just the selection, through OnOpenDesired, so remote rows without a
    /// local copy start downloading.
    /// </summary>
    public void buttonPlayAll_Click(object sender, System.EventArgs e)
    {
      OnOpenDesired(this.listView.Items);
    }

    protected void buttonOpen_Click(object sender, EventArgs e)
    {
      OnOpenDesired(this.listView.SelectedItems);
    }
    #endregion

    #region Info Pane
    /// <summary>
    /// The selected sources are captured now, on the UI thread. The pane is built later through
    /// iqacInfoSetHtml, after pending work on that queue is flushed.
    /// </summary>
    protected override void OnSelectionChanged(System.Collections.ICollection colSelected)
    {
      base.OnSelectionChanged(colSelected);
      iqacInfoSetHtml.FlushQueue();
      iqacInfoSetHtml.QueueUserWorkItem(new WaitCallback(InfoSetHtmlWc), GetSelectedFileSources(), true);
    }

    /// <summary>
    /// The content is added before the title. WinForms docks controls in reverse z-order, so the
    /// title claims the top edge and the content fills the rest. The outer panel has a fixed height
    /// of 600, and callers re-dock it.
    /// </summary>
    Panel CreateExplorerBarGroup(string title, Image i, Control c)
    {
      Panel p = new Panel();
      p.BackColor = SystemColors.Window;
      TitleControl t = new TitleControl();
      t.Image = i;
      t.Title = title;
      t.Dock = DockStyle.Top;
      c.Dock = DockStyle.Fill;
      p.Controls.Add(c);
      p.Controls.Add(t);
      p.Dock = DockStyle.Fill;
      p.DockPadding.All = 1;
      Panel p2 = new Panel();
      p2.Controls.Add(p);
      p2.Height = 600;
      return p2;
    }

    protected readonly InvokeQueueAsyncCall iqacInfoSetHtml = new InvokeQueueAsyncCall(1);
    /// <summary>
    /// Called from the queue's worker, it re-invokes itself on the UI thread. An empty selection
    /// clears the pane. Otherwise each entry is a read-only property grid of all the source's
    /// fields. A local thumbnail from ThumbnailManager is preferred, then a "FileInfo.ThumbnailUrl"
    /// field. A thumbnail failure is ignored, so the entry still shows its properties.
    /// </summary>
    protected void InfoSetHtmlWc(object state)
    {
      if (base.InvokeRequired)
      {
        base.Invoke(new Stuff.DelegateParams1(InfoSetHtmlWc), state);
        return;
      }
      ArrayList als = new ArrayList((System.Collections.ICollection)state);
      if (als.Count == 0)
      {
        this.InfoPanelControl = null;
        return;
      }
      Panel p = new Panel();
      p.BackColor = SystemColors.InactiveCaption;
      p.AutoScroll = true;
      // m = Min(16, count). For example, 20 selected sources give 16 entries.
      for (int i = 0, m = Math.Min(Vs.MaxItemsPerInfoPane, als.Count); i < m; i++)
      {
        IFileSource fs = (IFileSource)als[i];
        ILocalFileSource lfs = fs as ILocalFileSource;
        string fn = fs.Name;
        Panel e = new Panel();
        e.Dock = DockStyle.Fill;

        PropertyGrid pg = new PropertyGrid();
        CalleLix.ZALDETOR.PropertyTable xx = new CalleLix.ZALDETOR.PropertyTable(new CalleLix.ZALDETOR.FieldApplicator(fs));
        xx.Properties.IsReadOnly = true;
        xx.Properties.AddRange(xx.PropertiesForAllEntries);
        pg.SelectedObject = xx;
        pg.Dock = DockStyle.Fill;
        e.Controls.Add(pg);
        
        try
        {
          if ((lfs != null) && (serventManager.fs.ThumbnailManager.GetImage(lfs) != null))
          {
            PictureBox pb = new PictureBox();
            pb.Image = serventManager.fs.ThumbnailManager.GetImage(lfs);
            pb.SizeMode = PictureBoxSizeMode.CenterImage;
            pb.Size = pb.Image.Size;
            pb.Dock = DockStyle.Top;
            e.Controls.Add(pb);
          }
          else
          {
            object thumbnailUrlO;
            string thumbnailUrl;
            if (fs.FieldGet("FileInfo.ThumbnailUrl", out thumbnailUrlO))
            {
              thumbnailUrl = (string)thumbnailUrlO;
              PictureBox2 pb = new PictureBox2();
              pb.SizeMode = PictureBoxSizeMode.AutoSize;
              pb.ImageUrl = thumbnailUrl;
              pb.Dock = DockStyle.Top;
              e.Controls.Add(pb);
            }
          }
        }
        catch (Exception) { }

        // e now becomes the titled group wrapping the entry. Its icon is chosen from the MIME type
        // of the file name.
        e = CreateExplorerBarGroup(fn, GUIStuff.GetMimeImageLarge(ContentTypeStuff.ContentTypeFromFileName(fn)), e);
        e.DockPadding.All = 12;
        // Every entry except the one at the last index of the whole selection loses its bottom
        // padding, so stacked entries do not double the 12-pixel gap. A single selection fills the
        // pane.
        if (i < als.Count - 1) e.DockPadding.Bottom = 0;
        e.Dock = als.Count == 1 ? DockStyle.Fill : DockStyle.Top;
        p.Controls.Add(e);
      }
      InfoPanelControl = p;
    }
    #endregion Info Pane

    #region List
    /// <summary>
    /// Counts what the list can show: the filter bar's output minus the criteria losses from the
    /// last populate. For example, 50 filtered items, 40 passing the filter bar and 5 failing the
    /// criteria give 35. A result of -1 means unknown: either nothing is listed and the page was
    /// never activated, or ItemsTotal is -1.
    /// </summary>
    public int ItemsVisible
    {
      get
      {
        int v = FalgListing.Items.Length - CriteriaFilterLosses;
        if ((v == 0) && (Activate_Count == 0)) return -1;
        if (-1 == ItemsTotal) return -1;
        return v;
      }
    }
    /// <summary>
    /// Counts the items passing FalgFilteredInternal's filters, before the filter bar and the
    /// search criteria are applied.
    /// </summary>
    public int ItemsTotal
    {
      get
      {
        int v = FalgFilteredInternal.Items.Length;
        if ((v == 0) && (Activate_Count == 0)) return -1;
        return v;
      }
    }
    #endregion

    #region Controls disposing and positioning
    protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

    /// <summary>
    /// Lays out this page's controls above the inherited list view. The Location values give the
    /// top-to-bottom order: info panel at 0, its splitter at 100, filter bar at 108, splitter at
    /// 220, list at 228. The SetChildIndex calls fix the z-order that docking follows.
    /// </summary>
    private void InitializeComponent()
    {
      this.filterbar1 = new CalleLix.Swapper.Swapper.Filterbar();
      this.splitterFilterBar = new System.Windows.Forms.Splitter();
      this.panelPageInfo = new System.Windows.Forms.Panel();
      this.collapsibleSplitterPageInfo = new CalleLix.ZALDETOR.Forms.CollapsibleSplitter();
      this.SuspendLayout();
      // 
      // labelNoListing
      // 
      this.labelNoListing.Name = "labelNoListing";
      this.labelNoListing.Size = new System.Drawing.Size(352, 648);
      // 
      // listView
      // 
      this.listView.Location = new System.Drawing.Point(0, 228);
      this.listView.Name = "listView";
      this.listView.Size = new System.Drawing.Size(352, 420);
      this.listView.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.dataGrid_ItemDrag);
      // 
      // filterbar1
      // 
      this.filterbar1.Dock = System.Windows.Forms.DockStyle.Top;
      this.filterbar1.FalgIn = null;
      this.filterbar1.Location = new System.Drawing.Point(0, 108);
      this.filterbar1.Name = "filterbar1";
      this.filterbar1.Size = new System.Drawing.Size(352, 112);
      this.filterbar1.TabIndex = 105;
      this.filterbar1.UseFilters = true;
      this.filterbar1.IsFilterableChanged += new System.EventHandler(this.filterbar1_IsFilterableChanged);
      // 
      // splitterFilterBar
      // 
      this.splitterFilterBar.Dock = System.Windows.Forms.DockStyle.Top;
      this.splitterFilterBar.Location = new System.Drawing.Point(0, 220);
      this.splitterFilterBar.Name = "splitterFilterBar";
      this.splitterFilterBar.Size = new System.Drawing.Size(352, 8);
      this.splitterFilterBar.TabIndex = 106;
      this.splitterFilterBar.TabStop = false;
      // 
      // panelPageInfo
      // 
      this.panelPageInfo.AutoScroll = true;
      this.panelPageInfo.Dock = System.Windows.Forms.DockStyle.Top;
      this.panelPageInfo.Location = new System.Drawing.Point(0, 0);
      this.panelPageInfo.Name = "panelPageInfo";
      this.panelPageInfo.Size = new System.Drawing.Size(352, 100);
      this.panelPageInfo.TabIndex = 107;
      this.panelPageInfo.Visible = false;
      // 
      // collapsibleSplitterPageInfo
      // 
      this.collapsibleSplitterPageInfo.ControlToHide = this.panelPageInfo;
      this.collapsibleSplitterPageInfo.Dock = System.Windows.Forms.DockStyle.Top;
      this.collapsibleSplitterPageInfo.ExpandParentForm = false;
      this.collapsibleSplitterPageInfo.Location = new System.Drawing.Point(0, 100);
      this.collapsibleSplitterPageInfo.Name = "collapsibleSplitterPageInfo";
      this.collapsibleSplitterPageInfo.ParentForm = null;
      this.collapsibleSplitterPageInfo.Size = new System.Drawing.Size(352, 8);
      this.collapsibleSplitterPageInfo.TabIndex = 108;
      this.collapsibleSplitterPageInfo.TabStop = false;
      this.collapsibleSplitterPageInfo.Visible = false;
      this.collapsibleSplitterPageInfo.VisualStyle = CalleLix.ZALDETOR.Forms.CollapsibleSplitter.VisualStyles.Enhanced;
      // 
      // FilesTabPage
      // 
      this.Controls.Add(this.splitterFilterBar);
      this.Controls.Add(this.filterbar1);
      this.Controls.Add(this.collapsibleSplitterPageInfo);
      this.Controls.Add(this.panelPageInfo);
      this.Name = "FilesTabPage";
      this.Size = new System.Drawing.Size(936, 648);
      this.Controls.SetChildIndex(this.labelNoListing, 0);
      this.Controls.SetChildIndex(this.panelPageInfo, 0);
      this.Controls.SetChildIndex(this.collapsibleSplitterPageInfo, 0);
      this.Controls.SetChildIndex(this.filterbar1, 0);
      this.Controls.SetChildIndex(this.splitterFilterBar, 0);
      this.Controls.SetChildIndex(this.listView, 0);
      this.ResumeLayout(false);

    }
    #endregion

    #region PageListing, filters and stuff
    public bool ShowHidden
    {
      get { return ShowHidden_p; }
      set
      {
        ShowHidden_p = value;
        OnFiltersChanged(EventArgs.Empty);
      }
    }
    private bool ShowHidden_p = false;
    /// <summary>
    /// Passes anything that is not a local source, such as a remote hit. A local source passes only
    /// once its State is Complete, which keeps unfinished downloads out of the list.
    /// </summary>
    private static bool CompleteOrRemoteFilter(object sender, object o)
    {
      ILocalFileSource lfs = o as ILocalFileSource;
      return ((null == lfs) || (lfs.State == FileSourceState.Complete));
    }
    /// <summary>
    /// Items reaching this callback must be ILocalFileSource for the cast.
    /// </summary>
    private bool UserFilterCallback(object sender, object o)
    {
      return UserFilter((ILocalFileSource)o);
    }

    public delegate bool FilterCallback(ILocalFileSource fi);
    /// <summary>
    /// Wraps a non-null delegate in a CallbackFilter, or clears FilterUser for null. Either way the
    /// filter chain is then rebuilt.
    /// </summary>
    public FilterCallback UserFilter
    {
      [System.Diagnostics.DebuggerStepThrough]
      get { return UserFilter_p; }
      set
      {
        UserFilter_p = value;
        FilterUser = null;
        if (UserFilter != null) FilterUser = new CallbackFilter(new CallbackFilter.Callback(UserFilterCallback));
        OnFiltersChanged(EventArgs.Empty);
      }
    }
    private FilterCallback UserFilter_p;

    protected static readonly IFilter FilterHidden = new FieldApplicatorFilter("FileInfo.Hidden", BooleanFilter.False, true);
    protected static readonly IFilter FilterCompleteOrRemote = new CallbackFilter(new CallbackFilter.Callback(CompleteOrRemoteFilter), 0);

    protected IFilter FilterUser = null;

    private static readonly IFilter[] NoFilters = new IFilter[0];
    public IFilter[] Filters
    {
      get { return Filters_p; }
      set
      {
        Filters_p = value;
        OnFiltersChanged(EventArgs.Empty);
      }
    }
    private IFilter[] Filters_p = NoFilters;

    /// <summary>
    /// Composes the chain in this order: caller Filters, then FilterHidden unless ShowHidden, then
    /// FilterUser if set, then FilterCompleteOrRemote always. With defaults the chain is
    /// [FilterHidden, FilterCompleteOrRemote]. The filter bar is cleared because its input changes.
    /// </summary>
    protected virtual void OnFiltersChanged(EventArgs e)
    {
      ArrayList filters = new ArrayList(Filters);
      if (!ShowHidden) filters.Add(FilterHidden);
      if (FilterUser != null) filters.Add(FilterUser);
      filters.Add(FilterCompleteOrRemote);
      FalgFilteredInternal.Filters = (IFilter[])filters.ToArray(typeof(IFilter));
      filterbar1.Clear();
      ListDirty = true;
    }
    /// <summary>
    /// The unfiltered source list. Setting it pushes the new value into FalgFilteredInternal.
    /// </summary>
    public IFieldApplicatorListGetter Falg
    {
      get { return Falg_p; }
      set
      {
        Falg_p = value;
        OnFalgChanged(EventArgs.Empty);
      }
    }
    private IFieldApplicatorListGetter Falg_p;
    protected virtual void OnFalgChanged(EventArgs e)
    {
      FalgFilteredInternal.Falg = Falg;
      ListDirty = true;
    }

    private void FalgListing_ItemsRemoved(object sender, Stuff.CollectionEventArgs e)
    {
      ListDirty = true;
    }
    /// <summary>
    /// While the "More files" button is visible the listing already reached CurrentMax. New
    /// arrivals could not get rows then, so additions do not trigger a repopulate.
    /// </summary>
    private void FalgListing_ItemsAdded(object sender, Stuff.CollectionEventArgs e)
    {
      if (!GetMoreButton.Visible) FalgListing_ItemsRemoved(sender, e);
    }

    /// <summary>
    /// When set, it answers every field that FileItem.GetField does not handle itself. Its out
    /// value is returned whatever the delegate returns.
    /// </summary>
    public FieldGetDelegate FileItemFieldGetIntercepter;
    protected readonly Button GetMoreButton;
    protected readonly Button FilterButton;
    protected readonly FilteredFieldApplicatorListGetter FalgFilteredInternal = new FilteredFieldApplicatorListGetter();
    /// <summary>
    /// The filter bar's output. PopulateAProc walks this, not Falg.
    /// </summary>
    protected IFieldApplicatorListGetter FalgListing
    {
      get { return filterbar1.FalgOut; }
    }
    /// <summary>
    /// Handlers only set ListDirty and rely on this check, so a clean list is never rebuilt.
    /// </summary>
    public override void Populate()
    {
      if (ListDirty) base.Populate();
    }

    #region Set Text
    /// <summary>
    /// Runs only for the active page. Status bar counts are updated, and the list is tinted with
    /// the Info colour whenever visible and total differ, such as 35 of 50. Rows are marked dirty
    /// after a colour change so they repaint.
    /// </summary>
    protected override void SetText2()
    {
      base.SetText2();
      if (App.Instance.ActivePage.Page != this) return;
      int iv = ItemsVisible;
      int it = ItemsTotal;
      App.Instance.StatusBarForm.SetFilePanel(iv, it);
      System.Drawing.Color cX = iv == it ? SystemColors.Window : SystemColors.Info;
      if (listView.BackColor != cX)
      {
        listView.BackColor = cX;
        MakeExistingRowsDirty();
      }
    }
    /// <summary>
    /// Can be called from PopulateAProc off the UI thread, so it invokes itself synchronously. The
    /// early Visible check avoids repeated invokes.
    /// </summary>
    protected void ShowGetMoreButton()
    {
      if (GetMoreButton.Visible) return;
      if (base.InvokeRequired)
      {
        base.Invoke(new Stuff.DelegateParams0(ShowGetMoreButton));
        return;
      }
      GetMoreButton.Visible = true;
    }
    #endregion Set Text

    /// <summary>
    /// Cap on rows in the list. It starts at 1000 and grows by 1000 per "More files" click, so two
    /// clicks give 3000.
    /// </summary>
    protected int CurrentMax = Vs.InitialMax;
    /// <summary>
    /// The button is hidden so it can reappear if the raised cap is reached too.
    /// </summary>
    private void ShowMore_Click(object sender, EventArgs e)
    {
      GetMoreButton.Visible = false;
      CurrentMax += Vs.ShowMoreHitsCount;
      ListDirty = true;
    }

    #region Populate
    /// <summary>
    /// Reused buffers, cleared at the start and end of each run.
    /// </summary>
    private readonly ArrayList PopulateInsert = new ArrayList();
    private readonly ArrayList PopulateChanges = new ArrayList();
    /// <summary>
    /// Returns after the base call while Paused, leaving ListDirty set. ListDirty is cleared before
    /// the walk, so changes arriving during the run set it again. Each item failing CriteriaFilter
    /// is counted and skipped. Existing rows are found through ItemUserDataMap. New rows are
    /// created only while rows plus pending inserts stay below CurrentMax and pending inserts stay
    /// below 200. Dirty rows reload their fields, and they are queued as changes only if already in
    /// a view.
    /// </summary>
    protected override void PopulateAProc(GUIContainer gc, object UserData)
    {
      base.PopulateAProc(gc, UserData);
      if (Paused) return;
      ListDirty = false;

      PopulateChanges.Clear();
      PopulateInsert.Clear();
      bool pastMax = false;
      bool newMax = false;
      int tcPopulation = Environment.TickCount;
      int AlreadyInListing = 0;
      CriteriaFilterLosses = 0;
      foreach (IFieldApplicator ifa in FalgListing.Items)
      {
        IFileSource fs = (IFileSource)ifa;
        if ((CriteriaFilter != null) && !CriteriaFilter.IsMatch(fs.Name))
        {
          CriteriaFilterLosses++;
          continue;
        }
        FileItem lvirh = (FileItem)Stuff.DictionaryFind(ItemUserDataMap, fs, null);
        if (lvirh == null)
        {
          // With CurrentMax 1000, 990 rows and 10 pending, 1000 >= 1000 stops insertion and shows
          // the button. pastMax then skips the remaining new items without further calls.
          if (pastMax || ((listView.Items.Count + PopulateInsert.Count) >= CurrentMax))
          {
            if (pastMax) continue;
            ShowGetMoreButton();
            pastMax = true;
            continue;
          }
          // After 200 inserts the rest wait, and ListDirty is forced true below so the next run
          // continues. For example, 450 new items arrive over three runs: 200, 200, 50.
          if (newMax || (PopulateInsert.Count >= Vs.MaxNewItemsCountPerPopulate))
          {
            if (newMax) continue;
            DebugMessages.WriteLine("Will not insert any new items during this run, already past limit of {0}", Vs.MaxNewItemsCountPerPopulate);
            newMax = true;
            continue;
          }
          lvirh = new FileItem(lvc, lvc.NewRow(), fs, this);
          PopulateInsert.Add(lvirh);
        }
        else
        {
          AlreadyInListing++;
        }
        // The stamp lets FindUntouchedItems find rows whose sources were not seen in this run.
        lvirh.tcTouch = tcPopulation;
        if (lvirh.Dirty)
        {
          lvirh.SetFieldsVariable();
          if (lvirh.ListView != null) PopulateChanges.Add(lvirh);
        }
      }

      // An inactive page leaves the view alone, and the buffers are just cleared.
      if (IsActive)
      {
        ArrayList deletes = null;
        // The scan for stale rows runs only when the count of rows found differs from the
        // container's count. Equal counts are taken to mean no row went missing.
        if (AlreadyInListing != guicontainer.Items.Count) deletes = lvc.FindUntouchedItems(tcPopulation);
        if (lvc.AddRemove(
          PopulateInsert,
          deletes,
          PopulateChanges
          ))
        {
          ItemUserDataMap = null; // Dirty map
        }
        // For example, 3 changes, 200 inserts and 5 deletes give 208.
        PopulateAProcRowsTouched = PopulateChanges.Count + PopulateInsert.Count + (deletes == null ? 0 : deletes.Count);
        ListDirty = ListDirty || newMax;
        SetText();
      }

      PopulateChanges.Clear();
      PopulateInsert.Clear();
    }

    /// <summary>
    /// Linear scan that returns the first row whose field compares equal, or null. Fieldval must be
    /// non-null. With Select, the existing selection is cleared first so only the match is
    /// selected.
    /// </summary>
    public ListViewItem FindRow(string Fieldname, IComparable Fieldval, bool Select)
    {
      foreach (FileItem lvirh in listView.Items)
      {
        if (0 == Fieldval.CompareTo(lvirh.GetField(Fieldname)))
        {
          if (Select)
          {
            ListView2.Unselect(listView, null);
            lvirh.Selected = true;
          }
          return lvirh;
        }
      }
      return null;
    }
    #endregion Populate
    #endregion

    #region Filtering
    /// <summary>
    /// Orders hits by BytesDownloaded descending, since h2 is compared to h1, so 500 comes before
    /// 200. Ties are broken by RemoteMachineServiceIDReadable ascending. The private constructor
    /// leaves Instance as the only object.
    /// </summary>
    protected sealed class ComparerHits : IComparer
    {
      private ComparerHits() { }
      public int Compare(object o1, object o2)
      {
        Hit h1 = (Hit)o1;
        Hit h2 = (Hit)o2;
        int c = Stuff.Compare(h2.BytesDownloaded, h1.BytesDownloaded);
        if (c == 0) c = h1.RemoteMachineServiceIDReadable.CompareTo(h2.RemoteMachineServiceIDReadable);
        return c;
      }
      public static readonly IComparer Instance = new ComparerHits();
    }

    /// <summary>
    /// The splitter's visibility tracks the filter bar's, so it serves as the current state.
    /// </summary>
    private void FilterButton_Click(object sender, System.EventArgs e)
    {
      bool vis = !splitterFilterBar.Visible;
      FilterButton_Set(vis);
    }
    /// <summary>
    /// Visibility and UseFilters change together. The list is marked dirty because FalgListing can
    /// change with them.
    /// </summary>
    private void FilterButton_Set(bool vis)
    {
      splitterFilterBar.Visible = vis;
      filterbar1.UseFilters = vis;
      filterbar1.Visible = vis;
      if (vis) filterbar1.Refresh();
      ListDirty = true;
    }

    /// <summary>
    /// Returns while there is no handle, because BeginInvoke needs one.
    /// </summary>
    private void filterbar1_IsFilterableChanged(object sender, EventArgs e)
    {
      if (!base.IsHandleCreated) return;
      // The event comes on the filter bar's worker thread. Under Mono a control without a handle
      // of its own (the button, hidden so far) does not report InvokeRequired, so the page
      // hands the event to its own thread.
      if (base.InvokeRequired)
      {
        base.BeginInvoke(new EventHandler(filterbar1_IsFilterableChanged), new object[] { sender, e });
        return;
      }
      GUIStuff.SetVisible(FilterButton, filterbar1.IsFilterable);
    }
    private void filterbar1_FiltersChanged(object sender, EventArgs e)
    {
      ListDirty = true;
    }
    #endregion
    #region FileServer
    /// <summary>
    /// The value is always stored, but the panel is built only after activation. Null hides the
    /// panel. A byte[] "PageInfo.Archive" is served by the local web server under a fresh unique
    /// URI as message/rfc822. Otherwise the "PageInfo.URL" field is used, and with neither the
    /// panel is hidden. Each set replaces the previous browser.
    /// </summary>
    public IFileServer FileServerForPageInfo
    {
      get { return fileServer; }
      set
      {
        fileServer = value;
        if (Activate_Count == 0) return;
        collapsibleSplitterPageInfo.Visible = panelPageInfo.Visible = (value != null);
        if (value == null) return;
        panelPageInfo.Controls.Clear();
        Control c = null;
        object fo;
        string fs = null;
        if (fileServer.FieldGet("PageInfo.Archive", out fo) && (fo is byte[]))
        {
          byte[] ai = (byte[])fo;
          Uri u = App.Instance.serventWebserver.namedStreamHandler.UniqueLocalUri;
          fs = u.ToString();
          App.Instance.serventWebserver.namedStreamHandler.AddItem(new ServentWebserver.StreamWebItem(ai, ai.Length, "message/rfc822"), u);
        }
        else
        {
          fs = (string)FieldApplicator.FieldGet(fileServer, "PageInfo.URL", null);
        }
        if (fs == null)
        {
          collapsibleSplitterPageInfo.Visible = panelPageInfo.Visible = false;
          return;
        }
        CalleLix.ZALDETOR.Forms.Browser be = new CalleLix.ZALDETOR.Forms.Browser();
        be.NavigateUrl(fs);
        c = be;
        c.Dock = DockStyle.Fill;
        panelPageInfo.Controls.Add(c);
      }
    }
    /// <summary>
    /// Both are read from App.Instance at construction.
    /// </summary>
    protected readonly ServentManager serventManager = App.Instance.serventManager;
    protected readonly ServentWebserver serventWebserver = App.Instance.serventWebserver;
    private IFileServer fileServer;
    #endregion

    #region FileItem
    public delegate bool FieldGetDelegate(IFieldApplicator ifa, string FieldName, out object Val);
    /// <summary>
    /// One row per file source, with the source stored as UserData. It caches server counts and
    /// remembers whether a download was requested.
    /// </summary>
    protected class FileItem : DetailedViewItem
    {
      private readonly FilesTabPage fstp;

      /// <summary>
      /// Every element of col must be a FileItem.
      /// </summary>
      public static IFileSource[] GetFileSourceArray(System.Collections.ICollection col)
      {
        ArrayList a = new ArrayList();
        foreach (FileItem t in col) a.Add(t.FileSource);
        return (IFileSource[])a.ToArray(typeof(IFileSource));
      }

      /// <summary>
      /// Counts the flattened sources whose server reports the field; the values themselves are not
      /// summed. For example, 3 sources, 2 of whose servers have "Server.BrowseHost", give 2.
      /// Sources without a server are skipped.
      /// </summary>
      private int AggregateServerField(string fieldName)
      {
        object o;
        int v = 0;
        foreach (IFileSource if2 in FileSourceHelpers.Flatten(FileSource))
        {
          if (if2.FileServer != null)
          {
            v += if2.FileServer.FieldGet(fieldName, out o) ? 1 : 0;
          }
        }
        return v;
      }


      /// <summary>
      /// A value of -1 means not yet computed. FireNewSource resets it.
      /// </summary>
      private int browsableHostCount = -1;
      public int BrowsableHostCount
      {
        get
        {
          if (-1 == browsableHostCount) browsableHostCount = AggregateServerField("Server.BrowseHost");
          return browsableHostCount;
        }
      }

      private int ppCount = -1;
      public int PPCount
      {
        get
        {
          if (-1 == ppCount) ppCount = AggregateServerField("PP");
          return ppCount;
        }
      }

      public IFileSource FileSource
      {
        [System.Diagnostics.DebuggerStepThrough]
        get { return (IFileSource)this.UserData; }
      }

      public ILocalFileSource LocalFileSource
      {
        [System.Diagnostics.DebuggerStepThrough]
        get { return this.UserData as ILocalFileSource; }
      }

      /// <summary>
      /// Zero means dirty. Otherwise it holds the TickCount at which the row was marked clean.
      /// </summary>
      private int dirtyTicks = 0;
      private bool download = false;

      public FileItem(ListViewContainer lvc, object[] dr, IFileSource i, FilesTabPage fstp)
        : base(lvc, dr, i, i)
      {
        this.fstp = fstp;
      }

      /// <summary>
      /// A row is dirty if never cleaned, or if the source's "M.Internal.MetaModifyTicks" is later
      /// than the clean stamp. For example, a row cleaned at 1000 and modified at 1500 is dirty.
      /// Setting false stamps the current TickCount.
      /// </summary>
      public override bool Dirty
      {
        get
        {
          if (dirtyTicks == 0) return true;
          try
          {
            object t;
            if (FileSource.FieldGet("M.Internal.MetaModifyTicks", out t)) return dirtyTicks < (int)t;
          }
          catch (Exception) { }
          return dirtyTicks == 0;
        }
        set { dirtyTicks = value ? 0 : Environment.TickCount; }
      }

      /// <summary>
      /// The cached counts are reset so they are recomputed with the new source.
      /// </summary>
      public void FireNewSource(IFileSource fs)
      {
        browsableHostCount = -1;
        ppCount = -1;
        // A file already marked for download gets each further source that turns up; HoleFill adds
        // it only to a download still in progress.
        if (download) Download(fs, DownloadAttributes.HoleFill);
      }

      /// <summary>
      /// Returns false if a download was already requested. Otherwise it colours the row and all
      /// sub-items green, starts the download with no attributes and refreshes the fields. The flag
      /// is only ever set, never cleared.
      /// </summary>
      public bool Download()
      {
        if (download) return false;
        download = true;
        ForeColor = Vs.DownloadColor;
        foreach (ListViewSubItem sis in SubItems)
        {
          sis.ForeColor = ForeColor;
        }
        Download(FileSource, DownloadAttributes.None);
        ChangeFields();
        return true;
      }
      /// <summary>
      /// Returns the alreadyQueued flag reported by FileSystem.Download.
      /// </summary>
      protected bool Download(IFileSource fs, DownloadAttributes downloadAttributes)
      {
        bool alreadyQueued;
        fstp.FileSystem.Download(fs, downloadAttributes, out alreadyQueued);
        return alreadyQueued;
      }

      /// <summary>
      /// Computed fields are answered here. Any other field goes to the page's intercepter if set,
      /// and to the base row otherwise. "FileInfo.Mime" uses the base name, not the displayed one.
      /// </summary>
      public override object GetField(string FieldName)
      {
        switch (FieldName)
        {
        case "FileInfo.Name":
          return CreateNameField();
        case "FileInfo.Mime":
          string fn = (string)base.GetField("FileInfo.Name");
          return ContentTypeStuff.ContentTypeFromFileName(fn);
        case "IsLocal":
          return LocalCopyExists;
        case "BH":
          return BrowsableHostCount;
        case "PP":
          return PPCount;
        }
        if (fstp.FileItemFieldGetIntercepter != null)
        {
          object o;
          fstp.FileItemFieldGetIntercepter(FileSource, FieldName, out o);
          return o;
        }
        return base.GetField(FieldName);
      }

      /// <summary>
      /// Looks the file up by primary URN on every read, so the result tracks the current file
      /// system.
      /// </summary>
      protected bool LocalCopyExists
      {
        get { return null != fstp.FileSystem.FindByUrn(FileSource.PrimaryUrn); }
      }
      public void SetFieldsVariable()
      {
        SetRow(fstp.ListingItems);
      }
      /// <summary>
      /// With ShowPathInfo off the directory is stripped, so "music\a.mp3" becomes "a.mp3". The
      /// mode used is recorded for ChangeFields, and the icon follows the name's MIME type.
      /// </summary>
      protected object CreateNameField()
      {
        string FileName = FileSource.Name;
        if (!fstp.ShowPathInfo) FileName = Path.GetFileName(FileName);
        CurrentShowPathInfo = fstp.ShowPathInfo;
        string mime = ContentTypeStuff.ContentTypeFromFileName(FileName);
        ImageIndex = GUIStuff.GetMimeIndex(mime);
        return FileName;
      }
      bool CurrentShowPathInfo = false;
      /// <summary>
      /// dr[0] is the name column. It is rebuilt only when the path mode changed since it was last
      /// built, and the row is marked dirty so the next populate reloads it.
      /// </summary>
      public override void ChangeFields()
      {
        if (CurrentShowPathInfo != fstp.ShowPathInfo)
        {
          Dirty = true;
          dr[0] = CreateNameField();
        }
        base.ChangeFields();
      }
    }
    #endregion
  }
}
