/*
 * Lists a set of child pages and keeps it in step with the child nodes of PageTreeNode. AddPage
 * hooks each page's Closed and TitleChanged events and adds the pages to ChildPages and their
 * nodes to the tree; a closed page is taken out of both by RemovePage, and a title change renames
 * its node. OpenPage and RemovePage must run on the UI thread and hold the mutex m while they scan
 * the nodes. PopulateAProc matches list items to ChildPages on each pass, creating missing items
 * and handing new, untouched and dirty items to the container in one call.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;

using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using CalleLix.ZALDETOR.Filters;

namespace CalleLix.Swapper.Swapper
{
  /// <summary>
  /// Summary description for PageListFrameTabPage.
  /// </summary>
  public partial class PageListFrameTabPage : TabPageListing
  {
    /// <summary>
    /// Must be set before AddPage, OpenPage, RemovePage or a title change are used, since all of
    /// them read its Nodes.
    /// </summary>
    public App.PageTreeNode PageTreeNode;
    private IContainer components = null;

    public PageListFrameTabPage()
    {
      InitializeComponent();
      SetText();
    }

    /// <summary>
    /// Flags the empty-listing label exactly when ChildPages has no entries, after the base text is
    /// set.
    /// </summary>
    protected override void SetText2()
    {
      base.SetText2();
      var cnt = ChildPages.Count;
      LabelNoListingShown = (cnt == 0);
    }

    /// <summary>
    /// Makes the node that serves this page the application's active page and marks the listing
    /// dirty; if no child node matches, nothing changes. Errors are published, and the finally
    /// block releases the mutex on the early return too.
    /// </summary>
    protected virtual void OpenPage(TabPageBase page)
    {
      DebugMessages.Assert(!InvokeRequired);
      m.WaitOne();
      try
      {
        foreach (IGetPage igp in PageTreeNode.Nodes)
        {
          if (igp.Page == page)
          {
            App.Instance.ActivePage = igp;
            ListDirty = true;
            return;
          }
        }
      }
      catch (Exception Exc)
      {
        ExceptionManager.Publish(Exc);
      }
      finally
      {
        m.ReleaseMutex();
      }
    }

    /// <summary>
    /// Returns true once the matching page is removed from ChildPages and its node from the tree;
    /// returns false when no node matches or an error was published. Returning right after the
    /// removal means the loop never continues over the changed collection.
    /// </summary>
    protected virtual bool RemovePage(TabPageBase page)
    {
      DebugMessages.Assert(!InvokeRequired);
      m.WaitOne();
      try
      {
        foreach (IGetPage n in PageTreeNode.Nodes)
        {
          if (n.Page == page)
          {
            ChildPages.Remove(n.Page);
            PageTreeNode.Nodes.Remove((TreeNode)n);
            PageTreeNode.SelectNode();
            SetText();
            return true;
          }
        }
      }
      catch (Exception Exc)
      {
        ExceptionManager.Publish(Exc);
      }
      finally
      {
        m.ReleaseMutex();
      }
      return false;
    }

    /// <summary>
    /// A null or empty argument does nothing. igps holds the pages themselves and is what
    /// ChildPages receives, while tns holds the nodes for the tree.
    /// </summary>
    protected void AddPage(params PageToAdd[] pagesToAdd)
    {
      DebugMessages.Assert(!InvokeRequired);
      if (null == pagesToAdd || 0 == pagesToAdd.Length) return;
      var tns = new TreeNode2[pagesToAdd.Length];
      var igps = new object[pagesToAdd.Length];
      for (var i = 0; i < pagesToAdd.Length; i++)
      {
        var page = pagesToAdd[i].igp.Page;
        igps[i] = page;
        page.Closed += page_Closed;
        page.TitleChanged += page_TitleChanged;
        // Each new node takes the image indices of PageTreeNode.
        pagesToAdd[i].tn.ImageIndex = PageTreeNode.ImageIndex;
        pagesToAdd[i].tn.SelectedImageIndex = PageTreeNode.SelectedImageIndex;
        tns[i] = pagesToAdd[i].tn;
      }
      ChildPages.AddRange(igps);
      PageTreeNode.Nodes.AddRange(tns);
      // AfterInsert runs only once the nodes are in the tree, as an override such as
      // PlaylistTreeNode.AfterInsert reads Parent.
      foreach (var tn in tns) tn.AfterInsert();
      PageTreeNode.SortNodes(null);
    }

    /// <summary>
    /// Pairs the tree node to insert with the object that supplies its page.
    /// </summary>
    protected class PageToAdd
    {
      public TreeNode2 tn;
      public IGetPage igp;
      public PageToAdd(TreeNode2 tn, IGetPage igp)
      {
        this.tn = tn;
        this.igp = igp;
      }
    }

    /// <summary>
    /// A list row whose UserData is its page; Open hands that page to the frame's OpenPage, and
    /// Close does nothing unless a derived item overrides it.
    /// </summary>
    protected class PageListItem : TabPageListing.DetailedViewItem
    {
      protected readonly PageListFrameTabPage Frame;

      public TabPageBase Page
      {
        [DebuggerStepThrough]
        get { return (TabPageBase)UserData; }
      }

      public PageListItem(PageListFrameTabPage frame, ListViewContainer lvc, object[] dr, TabPageBase page)
        : base(lvc, dr, null, page)
      {
        Frame = frame;
      }

      public virtual void Close() { }

      public virtual void Open()
      {
        Frame.OpenPage(Page);
      }
    }

    private void page_Closed(object sender, EventArgs e)
    {
      var page = (TabPageBase)sender;
      RemovePage(page);
    }

    /// <summary>
    /// Each child node is cast to App.PageTreeNode, so any other node type in the tree makes the
    /// loop throw. The main title bar changes only when the renamed node is the active page.
    /// </summary>
    private void page_TitleChanged(object sender, EventArgs e)
    {
      var page = (TabPageBase)sender;
      foreach (App.PageTreeNode n in PageTreeNode.Nodes)
      {
        if (n.Page == page)
        {
          n.Text = page.Title;
          if (App.Instance.ActivePage == n)
          {
            App.Instance.titleControl.Title = n.Title;
          }
          return;
        }
      }
    }

    #region Component Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.Name = "PageListFrameTabPage";
    }
    #endregion

    /// <summary>
    /// Every selected item must be a PageListItem; each is asked to close.
    /// </summary>
    protected override void OnDeleteDesired(ICollection colSelected)
    {
      if (null == colSelected || 0 == colSelected.Count) return;
      DebugMessages.Assert(!InvokeRequired);
      foreach (PageListItem i in colSelected) i.Close();
    }

    protected void buttonClose_Click(object sender, EventArgs e)
    {
      OnDeleteDesired(lvc.lv.SelectedItems);
    }

    /// <summary>
    /// Only the first selected item is opened.
    /// </summary>
    protected override void OnOpenDesired(ICollection colSelected)
    {
      foreach (PageListItem i in colSelected)
      {
        i.Open();
        break;
      }
    }

    protected void buttonOpen_Click(object sender, EventArgs e)
    {
      OnOpenDesired(lvc.lv.SelectedItems);
    }

    protected override ContextMenu CreateContextMenu()
    {
      // Both menu entries are enabled only when at least one item is selected.
      var cnt = guicontainer.SelectedItemsCount;
      return new ContextMenu(new MenuItem[] {
					ContextMenuHelpers.CreateItem("Open", buttonOpen_Click, Images.Open, cnt > 0),
          ContextMenuHelpers.CreateItem("Close", buttonClose_Click, Images.Delete, cnt > 0),
				});
    }

    /// <summary>
    /// Does nothing more than the base unless the page is active. Each page in ChildPages gets its
    /// existing item from ItemUserDataMap or a new one, has its row refreshed and is stamped with
    /// the same tcTouch, which FindUntouchedItems is given to compare against; items already shown
    /// in a list view and marked dirty are collected for update.
    /// </summary>
    protected override void PopulateAProc(GUIContainer gc, object UserData)
    {
      base.PopulateAProc(gc, UserData);
      if (!IsActive) return;
      ArrayList colNew = null;
      ArrayList colDirtyItems = null;
      var tcTouch = Environment.TickCount;
      GUIStuff.CanBeSeen(guicontainer.c);
      foreach (TabPageBase page in ChildPages)
      {
        var i = (PageListItem)Stuff.DictionaryFind(ItemUserDataMap, page, null);
        if (null == i)
        {
          i = NewItem(lvc, (object[])lvc.NewRow(), page);
          Stuff.ArrayListAdd(ref colNew, i);
        }
        i.SetRow(ListingItems);
        i.tcTouch = tcTouch;
        if (i.Dirty && i.ListView != null)
        {
          Stuff.ArrayListAdd(ref colDirtyItems, i);
        }
      }
      if (guicontainer.AddRemove(colNew, guicontainer.FindUntouchedItems(tcTouch), colDirtyItems))
      {
        // When AddRemove reports a change, the map is set to null and SetText refreshes the
        // count-based text.
        ItemUserDataMap = null;
        SetText();
      }
    }
  }
}
