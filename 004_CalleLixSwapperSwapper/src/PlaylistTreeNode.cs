/*
 * Tree node for one playlist file. The constructor loads the playlist and maps each item's
 * "M.Internal.FilePath" to its position; the node's only filter keeps files whose path is in that
 * map, and on selection it installs an intercepter so the "Playlist.Order" column shows that
 * position counted from one. Its menu adds Edit, which opens a PlaylistEditor dialog, and Delete,
 * and items dropped on it are appended to this playlist through
 * PlaylistRootTreeNode.PlaylistAddTo.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Specialized;

using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using CalleLix.ZALDETOR.Filters;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.Swapper
{
  public class PlaylistTreeNode : FilesNodes.FileTreeNode
  {
    public readonly ServentManager serventManager;
    public readonly ILocalFileSource i;
    public readonly Playlist playlist;
    /// <summary>
    /// Built with case-insensitive keys, so paths differing only in letter case share one entry.
    /// </summary>
    protected readonly IDictionary IndexByPath = new HybridDictionary(true);

    public PlaylistTreeNode(ServentManager serventManager, FilesTabPage fstp, ILocalFileSource i)
      : base(fstp, Path.GetFileNameWithoutExtension(i.FullName), "SharedFiles_Playlists.xml", "Playlist.Order")
    {
      this.i = i;
      this.UserData = i;
      this.serventManager = serventManager;
      playlist = Playlist.Load(serventManager.fs, i.FullName);
      // If Load returns null the map stays empty and the filter matches no file. A repeated path
      // is overwritten with the later count: for paths A, B, A the map ends as A→2, B→1.
      for (var j = 0; null != playlist && j < playlist.Items.Length; j++)
      {
        var ifa = playlist.Items[j];
        // Items without a path are skipped and do not take a position.
        var FileName = (String)FieldApplicator.FieldGet(ifa, "M.Internal.FilePath", null);
        if (FileName != null)
        { // The number of entries seen so far gives the item's position in the playlist
          IndexByPath[FileName] = IndexByPath.Count;
        }
      }
      Filters = new IFilter[] { new CallbackFilter(IsInPlaylistFilterCallback) };
      AllFiltersEqualsMyFilters = true;
    }

    public override void Select()
    {
      base.Select();
      // Installed after base.Select, so the page reads "Playlist.Order" through this node.
      fstp.FileItemFieldGetIntercepter = FieldGetIntercepter;
    }

    /// <summary>
    /// Example: the item at position 0 reads 1; with three mapped paths, a path not in the map
    /// reads 4, after every listed item. All other fields are read straight from the item.
    /// </summary>
    protected bool FieldGetIntercepter(IFieldApplicator ifa, string FieldName, out object Val)
    {
      if (FieldName == "Playlist.Order")
      {
        var fp = (String)FieldApplicator.FieldGet(ifa, "M.Internal.FilePath", null);
        Val = 1 + (int)Stuff.DictionaryFind(IndexByPath, fp, IndexByPath.Count);
        return true;
      }
      return ifa.FieldGet(FieldName, out Val);
    }

    protected bool IsInPlaylistFilterCallback(object sender, object Test)
    {
      // A file with no path is never shown.
      var fp = (String)FieldApplicator.FieldGet((IFieldApplicator)Test, "M.Internal.FilePath", null);
      if (null == fp) return false;
      IndexByPath.Contains(fp);
      return IndexByPath.Contains(fp);
    }

    public override MenuItem[] GetMenuItems()
    {
      var lst = new ArrayList(base.GetMenuItems());
      lst.Add(new MenuItem2("Edit...", PlaylistEdit, Images.Edit, true));
      lst.Add(new MenuItem2("Delete", PlaylistDelete, Images.Delete, true));
      return (MenuItem[])lst.ToArray(typeof(MenuItem));
    }

    protected void PlaylistDelete(object sender, EventArgs e)
    {
      i.Delete();
      // As the library's Delete does: the file goes too, or the next start indexes it again.
      Stuff.FileDelete(i.FullName);
    }

    protected void PlaylistEdit(object sender, EventArgs e)
    {
      PlaylistEdit(i.FullName);
    }

    /// <summary>
    /// Errors while loading or showing the editor are published, not thrown to the menu handler.
    /// </summary>
    static public void PlaylistEdit(String Filename)
    {
      try
      {
        var f = new PlaylistEditor();
        f.fs = App.Instance.serventManager.fs;
        f.p = Playlist.Load(f.fs, Filename);
        GUIStuff.ShowDialogCentered(App.Instance, f);
      }
      catch (Exception Exc) { ExceptionManager.Publish(Exc); }
    }

    protected override void OnDragOver(DragEventArgs e)
    {
      // Other data leaves the drag effect unchanged.
      if (PlaylistRootTreeNode.IsClipboardItemList(e.Data))
      {
        e.Effect = DragDropEffects.Link;
        TreeView.SelectedNode = this;
      }
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
      if (!PlaylistRootTreeNode.IsClipboardItemList(e.Data)) return;
      var m = new MenuItem2();
      // The Tag is the Pair of this playlist's path and the dropped items that PlaylistAddTo
      // expects.
      m.Tag = new Stuff.Pair(i.FullName, e.Data.GetData("IFieldApplicator[]"));
      PlaylistRootTreeNode.PlaylistAddTo(m, null);
    }

    public override void AfterInsert()
    {
      base.AfterInsert();
      // Runs once the node has a Parent, whose image indices it copies.
      SelectedImageIndex = Parent.SelectedImageIndex;
      ImageIndex = Parent.ImageIndex;
    }
  }
}
