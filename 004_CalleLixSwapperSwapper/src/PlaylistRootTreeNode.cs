/*
 * Root tree node for playlists: it supplies a shared FilesTabPage as its page and builds one
 * PlaylistTreeNode per local file source below it. Its static helpers are also used by
 * PlaylistTreeNode. PlaylistNew asks for a name and creates the playlist, then, if the sending
 * menu item's Tag carries an item array, appends the items through PlaylistAddTo.
 * CreateAddToPlaylistsMenu builds the "Add to playlists" submenu from the current playlist nodes,
 * and dropping "IFieldApplicator[]" data on the root creates a new playlist holding the dropped
 * items.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using System.Drawing;

using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using CalleLix.ZALDETOR.Filters;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.Swapper
{
  public class PlaylistRootTreeNode : FalgTreeNode, IGetPage
  {
    protected readonly FilesTabPage ftp;
    protected readonly ServentManager sm;

    public TabPageBase Page
    {
      get { return ftp; }
    }

    public new Image Image
    {
      // Looked up in the large page icon list by SelectedImageIndex.
      get { return Images.PageIcons.LargeImageList.Images[SelectedImageIndex]; }
    }

    public new string Title
    {
      get { return Text; }
    }

    public TreeNode2 Node
    {
      get { return this; }
    }

    public PlaylistRootTreeNode(FilesTabPage ftp, ServentManager sm, string Text)
      : base(Text, null, sm.fs.FileSourceGetter)
    {
      this.sm = sm;
      this.ftp = ftp;
    }

    protected override TreeNode2 CreateChildTreeNode(object UserData)
    {
      return new PlaylistTreeNode(sm, ftp, (ILocalFileSource)UserData);
    }

    public override MenuItem[] GetMenuItems()
    {
      var lst = new ArrayList(base.GetMenuItems());
      lst.Add(new MenuItem2("Create new playlist...", PlaylistNew, Images.New, true));
      return (MenuItem[])lst.ToArray(typeof(MenuItem));
    }

    /// <summary>
    /// sender must be a MenuItem2; a non-null Tag is taken as the items to add. Nothing is created
    /// unless the dialog closes with Yes, and the items are then passed through a menu item built
    /// here whose Tag is the Pair of new file name and items that PlaylistAddTo expects.
    /// </summary>
    static public void PlaylistNew(object sender, EventArgs e)
    {
      var f = new SimpleTextboxDialog();
      f.Init("Create a new playlist", "The name of the playlist", "");
      GUIStuff.ShowDialogCentered(App.Instance, f);
      if (Ternary.Yes == f.CloseState)
      {
        var p = Playlist.Create(App.Instance.serventManager.fs, f.textBox.Text);
        var m = (MenuItem2)sender;
        if (null != m.Tag)
        {
          var mi = new MenuItem2("Just Created", PlaylistAddTo);
          mi.Tag = new Stuff.Pair(p.Filename, m.Tag);
          PlaylistAddTo(mi, e);
        }
      }
    }

    /// <summary>
    /// Tag must be a Pair of playlist path and IFieldApplicator[]. Loads, appends and saves; does
    /// nothing if the playlist cannot be loaded, and other failures reach the caller.
    /// </summary>
    static public void PlaylistAddTo(object sender, EventArgs args)
    {
      var m = (MenuItem2)sender;
      var p = (Stuff.Pair)m.Tag;
      var o = Playlist.Load(App.Instance.serventManager.fs, (String)p.a);
      if (null == o) return;
      o.AppendItems((IFieldApplicator[])p.b);
      o.Save();
    }

    /// <summary>
    /// The submenu is disabled when Items has no data. Otherwise "New Playlist" comes first with
    /// the bare array as Tag, followed, only when playlist nodes exist, by a separator and one
    /// entry per playlist whose Tag pairs that playlist's full path with Items.
    /// </summary>
    static public MenuItem CreateAddToPlaylistsMenu(IFieldApplicator[] Items)
    {
      var addto = new MenuItem2();
      addto.Text = "Add to playlists";
      addto.Enabled = Stuff.ArrayHasData(Items);
      if (addto.Enabled)
      {
        var mi = new MenuItem2("New Playlist", PlaylistNew);
        mi.Tag = Items;
        addto.MenuItems.Add(mi);
        if (App.Instance.FilesNodes.PlaylistsNode.Nodes.Count > 0)
        {
          addto.MenuItems.Add(new MenuItem2("-"));
          // Each child of the playlists node is cast to PlaylistTreeNode.
          foreach (PlaylistTreeNode n in App.Instance.FilesNodes.PlaylistsNode.Nodes)
          {
            mi = new MenuItem2(n.Text, new EventHandler(PlaylistAddTo));
            mi.Tag = new CalleLix.ZALDETOR.Stuff.Pair(n.i.FullName, Items);
            addto.MenuItems.Add(mi);
          }
        }
      }
      return addto;
    }

    public override void Select()
    {
      base.Select();
      // Filters are set before Populate so the listing is built from them.
      ftp.Filters = AllFilters;
      App.Instance.ActivePage = this;
      ftp.Populate();
      ftp.InitListing("SharedFiles_PlaylistsPage.xml", "FileInfo.Name");
      ftp.ListDirty = true;
    }

    /// <summary>
    /// True only when one of the offered format names is exactly "IFieldApplicator[]".
    /// </summary>
    static public bool IsClipboardItemList(IDataObject ido)
    {
      foreach (var s in ido.GetFormats() as string[])
      {
        if ("IFieldApplicator[]" == s) return true;
      }
      return false;
    }

    /// <summary>
    /// Other data leaves the drag effect unchanged; accepted data selects and expands this node so
    /// the drop target is visible.
    /// </summary>
    protected override void OnDragOver(DragEventArgs e)
    {
      if (!IsClipboardItemList(e.Data)) return;
      e.Effect = DragDropEffects.Link;
      TreeView.SelectedNode = this;
      if (!IsExpanded) Expand();
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
      if (!IsClipboardItemList(e.Data)) return;
      var m = new MenuItem2();
      // The Tag is the bare item array, which PlaylistNew reads as items to add to the playlist it
      // creates.
      m.Tag = e.Data.GetData("IFieldApplicator[]");
      PlaylistNew(m, null);
    }
  }
}
