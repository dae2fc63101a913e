/*
 * Adds share-affinity control and playlist tasks to a files page for local items. The Sharing
 * property maps between its own flag values and the share setting of each selected item whose
 * source is a transfer, in both directions. The playlist tasks are paired with the boolean
 * properties named in their Task attributes, which check the current selection. Adding, editing
 * and creating playlists each load or create a Playlist through the application's file system
 * object and then show a dialog centred on the application window.
 */
using System;
using System.Collections;
using System.IO;

namespace CalleLix.Swapper.Swapper
{
  public class LocalFileSourcePage : FilesPage
  {
    private System.ComponentModel.Container components = null;

    /// <summary>
    /// Flags lets the getter combine values across a mixed selection: one selected transfer set to
    /// Always and one set to Never gives Shared | NotShared, which is 3.
    /// </summary>
    [Flags]
    public enum ShareAffinity
    {
      Shared = 1,
      NotShared = 2,
      ParentSetting = 4
    }

    public LocalFileSourcePage()
      : base("Files", Images.PageIcons.LargeImageList.Images[4])
    {
      InitializeComponent();
      this.ColumnHeaderResourceName = "LocalFileSourcePage.xml";
      // Thumbnail view and grouping by collection author are set only when this check is true;
      // otherwise the base defaults stay.
      if (ZALDETOR.Stuff.IsXp)
      {
        this.View = FilesPage.ViewMode.Thumbnail;
        this.Grouping = FilesPage.GroupMode.CollectionAuthor;
      }
    }

    [Task("Sharing", "Sharing", "AreLocalItemsSelected")]
    public ShareAffinity Sharing
    {
      get
      {
        // Stays 0 when no selected item is a transfer, so an empty or non-transfer selection reads
        // as no flags.
        ShareAffinity ret = default(ShareAffinity);
        foreach (FilesPage.FileItem fi in lv.SelectedItems)
        {
          if (fi.FileSource is P2PStack.TransferStuff.Transfer t)
          {
            switch (t.ShareAffinity)
            {
              case ZALDETOR.AlwaysNeverAutomatic.Always: ret |= ShareAffinity.Shared; break;
              case ZALDETOR.AlwaysNeverAutomatic.Never: ret |= ShareAffinity.NotShared; break;
              case ZALDETOR.AlwaysNeverAutomatic.Automatic: ret |= ShareAffinity.ParentSetting; break;
            }
          }
        }
        return ret;
      }
      set
      {
        ZALDETOR.AlwaysNeverAutomatic sha;
        // Only a single flag is accepted; a combined value such as 3, or 0, throws before any item
        // is changed.
        switch (value)
        {
          case ShareAffinity.NotShared: sha = ZALDETOR.AlwaysNeverAutomatic.Never; break;
          case ShareAffinity.Shared: sha = ZALDETOR.AlwaysNeverAutomatic.Always; break;
          case ShareAffinity.ParentSetting: sha = ZALDETOR.AlwaysNeverAutomatic.Automatic; break;
          default:
            throw new ArgumentException("You must pick a single value to set");
        }
        // Selected items that are not transfers are skipped without error.
        foreach (FilesPage.FileItem fi in lv.SelectedItems)
        {
          if (fi.FileSource is P2PStack.TransferStuff.Transfer t)
          {
            t.ShareAffinity = sha;
          }
        }
      }
    }

    protected override bool IsFieldUpdateable(string fieldName)
    {
      // Usage.Rating is editable on this page in addition to whatever fields the base allows.
      if (fieldName == "Usage.Rating") return true;
      return base.IsFieldUpdateable(fieldName);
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

    #region Component Designer generated code
    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
    }
    #endregion

    public bool ArePlaylistItemsSelected
    {
      get
      {
        // Returns true at the first selected source whose name is recognised as a playlist.
        foreach (P2PStack.Interfaces.IFileSource lfs in (IEnumerable)SelectedLocalFileSources)
        {
          if (Playlist.IsPlaylist(lfs.Name)) return true;
        }
        return false;
      }
    }

    public bool ArePlaylistableItemsSelected
    {
      get
      {
        foreach (P2PStack.Interfaces.ILocalFileSource lfs in (IEnumerable)SelectedLocalFileSources)
        {
          // The content type is derived from the file name alone, not from the file's contents.
          var mime = ZALDETOR.ContentTypeStuff.ContentTypeFromFileName(((P2PStack.Interfaces.IFileSource)lfs).Name);
          if (Playlist.IsMediaMime(mime)) return true;
        }
        return false;
      }
    }

    [Task("Playlists", "Add to...", "ArePlaylistableItemsSelected")]
    public void AddToPlaylist()
    {
      var plCombo = new System.Windows.Forms.ComboBox();
      plCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;

      var plArr = new ArrayList();
      // All items on the page are scanned, not just the selected ones, and plArr is filled in the
      // same order as the combo, so the combo's SelectedIndex picks the matching Playlist.
      foreach (FilesPage.FileItem fi in lv.Items)
      {
        if (Playlist.IsPlaylist(fi.FileSource.Name))
        {
          var p = Playlist.Load(App.Instance.serventManager.fs, ((P2PStack.Interfaces.ILocalFileSource)fi.FileSource).FullName);
          plCombo.Items.Add(string.Format("{0} ({1} items)", Path.GetFileNameWithoutExtension(p.Filename), p.Items.Length));
          plArr.Add(p);
        }
      }
      // With no playlists the index stays -1, and the check before appending then skips the
      // append.
      if (plCombo.Items.Count > 0) plCombo.SelectedIndex = 0;
      var items = new ArrayList();
      // Only selected items with a media content type are collected, and their count appears in
      // the dialog title.
      foreach (P2PStack.Interfaces.ILocalFileSource lfs in (IEnumerable)SelectedLocalFileSources)
      {
        var mime = ZALDETOR.ContentTypeStuff.ContentTypeFromFileName(((P2PStack.Interfaces.IFileSource)lfs).Name);
        if (Playlist.IsMediaMime(mime))
        {
          items.Add(lfs);
        }
      }
      var d = new ZALDETOR.Forms.SimpleTextboxDialog();
      d.Init(string.Format("Add {0} items to playlist", items.Count), "The playlist", plCombo);
      ZALDETOR.Forms.GUIStuff.ShowDialogCentered(App.Instance, d);
      if (d.CloseState == ZALDETOR.Ternary.Yes && plCombo.SelectedIndex >= 0)
      {
        var p = (Playlist)plArr[plCombo.SelectedIndex];
        p.AppendItems(ZALDETOR.FieldApplicator.CollectionToArray(items));
        // Items are appended in memory first and written only by this Save call.
        p.Save();
      }
    }

    [Task("Playlists", "Edit...", "ArePlaylistItemsSelected")]
    public void EditPlaylist()
    {
      // Only the first selected playlist is opened; the break stops the loop after it.
      foreach (P2PStack.Interfaces.ILocalFileSource lfs in (IEnumerable)SelectedLocalFileSources)
      {
        if (Playlist.IsPlaylist(((P2PStack.Interfaces.IFileSource)lfs).Name))
        {
          EditPlaylist(Playlist.Load(App.Instance.serventManager.fs, lfs.FullName));
          break;
        }
      }
    }

    private void EditPlaylist(Playlist p)
    {
      if (p == null) throw new ArgumentNullException("p");
      var d = new PlaylistEditor();
      d.fs = App.Instance.serventManager.fs;
      d.p = p;
      ZALDETOR.Forms.GUIStuff.ShowDialogCentered(App.Instance, d);
    }

    [Task("Playlists", "Create...")]
    public void PlaylistNew()
    {
      var d = new ZALDETOR.Forms.SimpleTextboxDialog();
      d.Init("Create a new playlist", "The name of the playlist", "");
      ZALDETOR.Forms.GUIStuff.ShowDialogCentered(App.Instance, d);
      if (d.CloseState == ZALDETOR.Ternary.Yes)
      {
        // The typed text is passed to Create exactly as entered, and the new playlist opens
        // straight away in the editor.
        var p = Playlist.Create(App.Instance.serventManager.fs, d.textBox.Text);
        EditPlaylist(p);
      }
    }
  }
}
