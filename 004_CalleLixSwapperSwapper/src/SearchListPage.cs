/*
 * Lists the search pages that are open and lets the user start, open and close them. AddSearchPage
 * builds a SearchPage from a QueryFilter, adds it to ChildPages and makes it the active page.
 * SearchPreChecks and CheckConnectedness gate a search by asking the user to drop the adult filter
 * or to turn on autoconnect. Any change to ChildPages marks the generic listing dirty, and
 * PopulateListing then rebuilds one SearchItem row per child page, reading its columns through
 * FieldGet. The Close and Open tasks act on the selected rows through the SearchPage each row
 * holds.
 */
namespace CalleLix.Swapper.Swapper
{
  public partial class SearchListPage
  :
    PageListing
  ,
    IGetChildPages
  {
    private System.ComponentModel.Container components = null;

    public SearchListPage()
    :
      base("Searches", Images.PageIcons.LargeImageList.Images[1])
    {
      InitializeComponent();

      // Under the designer only the empty component container is built, and nothing here touches
      // App.Instance.
      if (DesignMode) return;

      ColumnHeaderResourceName = "SearchListPage.xml";
      App.Instance.SearchRequest += new App.SearchRequestEventHandler(SearchRequest);
      // The image list holds only the page icon, at index 0, which GenericListingItemCreator gives
      // to every row.
      lv.SmallImageList = new System.Windows.Forms.ImageList();
      lv.SmallImageList.ImageSize = new System.Drawing.Size(16, 16);
      lv.SmallImageList.Images.Add(Image);
      EmptyListingMessage = "No searches are in progress.\r\n\r\nTo initiate a new search:\r\n\t1. Enter the criteria in the search toolbar.\r\n\t2. Press the \"Go\" button in the search toolbar.";
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }

      base.Dispose(disposing);
    }

    protected override void ActivateFirstTime()
    {
      base.ActivateFirstTime();
      // From the first activation on, adding or removing a child page marks the listing for
      // rebuild, and SearchPage.OnClose removes itself from ChildPages.
      ChildPages.Changed += new System.EventHandler(ChildPages_Changed);
    }

    protected override void Activate2()
    {
      base.Activate2();
      // Every activation forces a rebuild, so the counts and times in the rows are read again.
      GenericListingDirty = true;
    }

    #region Designer generated code

    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
    }

    #endregion

    #region IGetChildPages Members

    public IGetPage[] ChildIGetPages
    {
      // ChildPages must be an ArrayList whose elements all implement IGetPage, otherwise a cast
      // here throws InvalidCastException.
      get { return (IGetPage[])((System.Collections.ArrayList)ChildPages).ToArray(typeof(IGetPage)); }
    }

    #endregion

    /// <summary>
    /// Returns true when the node is well connected or autoconnect is already on. Otherwise, when
    /// ShowUI is true, a Yes turns autoconnect on, nudges the connection watermark and returns
    /// true. A No, or ShowUI false, returns false and changes nothing.
    /// </summary>
    public bool CheckConnectedness(bool ShowUI)
    {
      var serventManager = App.Instance.serventManager;
      var serventGnutella = App.Instance.serventGnutella;
      if (!serventGnutella.WellConnected && !serventManager.AutoConnect)
      {
        if (ShowUI && System.Windows.Forms.DialogResult.Yes == System.Windows.Forms.MessageBox.Show(App.Instance, "Since you are not well connected to the network\r\nand Autoconnect is turned off, your search will \r\nnot yield good results.\r\n\r\nWould you like Autoconnect turned on so that \r\nyour search can be performed?", @"Search not initiated!", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning))
        {
          serventManager.AutoConnect = true;
          serventGnutella.WatermarkTickle();
        }
        else return false;
      }
      return true;
    }

    /// <summary>
    /// Runs the adult-filter check before the connectedness check, and a false result means the
    /// search must not start. A flagged query only gets through by switching UseAdultFilter off for
    /// the whole process, which affects later searches as well.
    /// </summary>
    protected bool SearchPreChecks(string criteria)
    {
      if (SearchPage.Vs.UseAdultFilter && SearchPage.Vs.AdultFilter.IsMatch(criteria))
      {
        if (System.Windows.Forms.DialogResult.Yes == System.Windows.Forms.MessageBox.Show(App.Instance, "Your search criteria contains words flagged by the adult filter.\r\nPress OK to turn off the filter, or Cancel to abort the search.", @"Adult filter warning", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning))
        {
          SearchPage.Vs.UseAdultFilter = false;
        }
        else return false;
      }
      if (!CheckConnectedness(true))
      {
        return false;
      }

      return true;
    }

    protected void AddSearchPage(CalleLix.Swapper.P2PStack.QueryFilter qf)
    {
      // Must run on the UI thread, because it creates a page control and changes the active page.
      ZALDETOR.DebugMessages.Assert(!InvokeRequired);
      if (qf == null) throw new System.ArgumentNullException(nameof(qf));
      // If the list page has never been activated, it is shown first so that its first-activation
      // setup, including the ChildPages.Changed hook, runs before the child is added.
      if (Activate_Count == 0)
      {
        App.Instance.ActivePage = App.Instance.IgpSearchList;
      }

      var searchPage = new SearchPage(this, qf);
      // Adding the page raises ChildPages.Changed, which marks this listing dirty. The new
      // SearchPage has already sent its first query from its own constructor.
      ChildPages.Add(searchPage);
      App.Instance.ActivePage = searchPage;
    }


    protected override void PopulateListing()
    {
      base.PopulateListing();
      PopulateGenericListing(ChildPages);
    }


    #region Generic listing overrides
    protected override ZALDETOR.Forms.ListViewIfaItem GenericListingItemCreator(object o, System.Windows.Forms.ListView lv)
    {
      var item = new SearchItem((SearchPage)o, lv);
      item.ImageIndex = 0;
      return item;
    }
    #endregion
    [PageListing.Task("Item Tasks", "Close", "AreItemsSelected")]
    public void ClosePage()
    {
      OnDeleteDesired();
    }

    #region Do desired actions
    protected override void OnDeleteDesired()
    {
      base.OnDeleteDesired();
      // Casts every selected row to SearchItem. Each Close goes through SearchPage.OnClose, which
      // cancels the query and removes the page from ChildPages.
      foreach (SearchItem i in lv.SelectedItems)
      {
        i.SearchPage.Close();
      }
    }

    [PageListing.Task("Item Tasks", "Open", "AreItemsSelected")]
    public void OpenPage()
    {
      OnOpenDesired();
    }

    protected override void OnOpenDesired()
    {
      base.OnOpenDesired();
      // Only the first selected row is opened, because the loop breaks after it.
      foreach (SearchItem i in lv.SelectedItems)
      {
        App.Instance.ActivePage = i.SearchPage;
        break;
      }
    }

    #endregion

    /// <summary>
    /// This is the same ServerManager switch that the Servers page offers, so toggling it on one
    /// page changes it on the other.
    /// </summary>
    [PageListing.Task("Page Tasks", "Include servers files in searches")]
    public bool SearchEngineEnabled
    {
      get { return App.Instance.serventManager.ServerManager.SearchEngineEnabled; }
      set { App.Instance.serventManager.ServerManager.SearchEngineEnabled = value; }
    }

    private void ChildPages_Changed(object sender, System.EventArgs e)
    {
      GenericListingDirty = true;
    }

    #region Helpers
    private class SearchItem : ZALDETOR.Forms.ListViewIfaItem
    {
      public readonly SearchPage SearchPage;

      public SearchItem(SearchPage searchPage, System.Windows.Forms.ListView lv)
      {
        SearchPage = searchPage;
        UpdateUnderlyingFields((System.Collections.IList)lv.Columns);
      }

      public override bool FieldGet(string FieldName, out object Val)
      {
        switch (FieldName)
        {
          case "Name":
            Val = SearchPage.Title;
            return true;
          case "CreateTime":
            Val = SearchPage.CreateTime;
            return true;
          case "Cnt":
            Val = SearchPage.VisibleItemCount;
            return true;
          case "LastNewItem":
            Val = SearchPage.LastNewItem;
            // DateTime.MinValue marks that nothing has arrived yet, so the cell is left empty
            // instead of showing year 1.
            Val = System.DateTime.MinValue.Equals(Val) ? null : Val;
            return true;
          case "LastNewSource":
            Val = SearchPage.LastNewSource;
            Val = System.DateTime.MinValue.Equals(Val) ? null : Val;
            return true;
        }
        Val = null;
        return false;
      }
    }
    #endregion
  }
}
