/*
 * Hosts the list of running searches and starts new ones. Search and SearchUrn run
 * SearchPreChecks, which checks the adult filter and then network connectedness. They then build a
 * list of query extensions and pass it to Search2, which cleans the criteria, builds a Query and
 * QueryFilter, and hands the filter to AddSearch. AddSearch wraps the filter in a SearchTabPage2
 * and adds it as a tree node under this frame. SearchItem supplies each row's columns, and
 * removing a page cancels its filter.
 */
namespace CalleLix.Swapper.Swapper
{
  public class SearchFrameTabPage : PageListFrameTabPage
  {
    public readonly Searchbar SearchBar;

    public SearchFrameTabPage()
    {
      InitializeComponent();
      App.Starter.SplashScreen.LoadMessage="App::InitializeSearchBar";
      this.InitListing("SearchFrameTabPage.xml","Keywords ASC");

      // The bar receives this frame and becomes the only center control of the title control,
      // docked to fill it; its ideal-height changes resize the title control through
      // bar_IdealHeightChanged.
      SearchBar = new Searchbar();
      SearchBar.Init(this);
      App.Instance.titleControl.CenterControls=new System.Windows.Forms.Control[] {SearchBar};
      SearchBar.Dock = System.Windows.Forms.DockStyle.Fill;
      SearchBar.IdealHeightChanged+=new System.EventHandler(bar_IdealHeightChanged);
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

    /// <summary>
    /// The page's query filter is cancelled only when the base class actually removed the page; the
    /// cast expects every page here to be a SearchTabPage2, which is what AddSearch adds.
    /// </summary>
    protected override bool RemovePage(TabPageBase page)
    {
      if (base.RemovePage(page))
      {
        var stp = (SearchTabPage2)page;
        stp.qf.Cancel();
        return true;
      }
      return false;
    }

    /// <summary>
    /// Must run on the UI thread. The SearchTabPage2 constructor already sends the network search,
    /// so the query is out before the node is added; the frame's node is then expanded and the new
    /// node made active.
    /// </summary>
    public void AddSearch(CalleLix.Swapper.P2PStack.QueryFilter qf)
    {
      CalleLix.ZALDETOR.DebugMessages.Assert(!InvokeRequired);
      // While this frame's activation count is zero, the searches group page is made active before
      // the new node.
      if (Activate_Count==0)
      {
        App.Instance.ActivePage=App.Instance.igpSearches;
      }
      var stp = new Swapper.SearchTabPage2(this,qf);
      var tn = new App.PageTreeNode(stp,qf.FriendlyName);
      AddPage(new PageToAdd[] {new PageToAdd(tn, tn)});
      PageTreeNode.Expand();
      App.Instance.ActivePage=tn;
    }

    #region Component Designer generated code
    //Required by the Windows Form Designer
    private System.ComponentModel.IContainer components = null;

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.SuspendLayout();
      // 
      // labelNoListing
      // 
      this.labelNoListing.BackColor = System.Drawing.SystemColors.Window;
      this.labelNoListing.Location = new System.Drawing.Point(0, 24);
      this.labelNoListing.Name = "labelNoListing";
      this.labelNoListing.Size = new System.Drawing.Size(736, 496);
      this.labelNoListing.Text = "There are no searches in progress.  To intiate a new search, enter the criteria i" +
        "n the Search Bar at the top of the page then press the \'GO\' button.";
      // 
      // listView
      // 
      this.listView.Location = new System.Drawing.Point(0, 24);
      this.listView.Name = "listView";
      this.listView.Size = new System.Drawing.Size(736, 496);
      // 
      // SearchFrameTabPage
      // 
      this.Name = "SearchFrameTabPage";
      this.Size = new System.Drawing.Size(736, 520);
      this.Controls.SetChildIndex(this.labelNoListing, 0);
      this.Controls.SetChildIndex(this.listView, 0);
      this.ResumeLayout(false);

    }
    #endregion
    protected override PageListFrameTabPage.PageListItem NewItem(CalleLix.ZALDETOR.Forms.ListViewContainer lvc, object[] dr, TabPageBase page)
    {
      return new SearchItem(this,this.lvc,(object[]) this.lvc.NewRow(),(SearchTabPage2) page);
    }

    sealed class SearchItem : PageListItem
    {
      public override void Close()
      {
        stp.Close();
      }

      public SearchTabPage2 stp {get {return (SearchTabPage2) UserData;}}

      public SearchItem(PageListFrameTabPage frame, CalleLix.ZALDETOR.Forms.ListViewContainer lvc, object[] dr,SearchTabPage2 stp) : base(frame,lvc,dr,stp)
      {}

      /// <summary>
      /// Started turns the filter's creation tick count into a DateTime, Active is the inverse of
      /// the filter's Pause flag, and any unlisted field name yields null.
      /// </summary>
      public override object GetField(string FieldName)
      {
        switch(FieldName)
        {
          case "Keywords":
            return stp.qf.FriendlyName;
          case "Started": 
            return CalleLix.ZALDETOR.Stuff.TickCount2DateTime(stp.qf.tcCreated);
          case "Active": 
            return !stp.qf.Pause;
          case "Files Filtered":
            return stp.ItemsVisible;
          case "Files Total":
            return stp.ItemsTotal;
        }
        return null;
      }
    }

    #region Starting Searches
    /// <summary>
    /// Returns true if there are no problems and the check can proceed
    /// otherwise returns false.  To avoid user interaction supress the UI
    /// by passing the Ui bit as false.
    /// </summary>
    public bool CheckConnectedness(bool ShowUI)
    {
      // The result is false only when the node is not well connected and autoconnect is off; with
      // ShowUI, answering OK turns autoconnect on, calls WatermarkTickle and returns true, while
      // Cancel or ShowUI false leaves it false.
      var ret = true;
      var sm = App.Instance.serventManager;
      var sg = App.Instance.serventGnutella;
      if (!sg.WellConnected && !sm.AutoConnect)
      {
        ret = false;
        if (ShowUI && System.Windows.Forms.DialogResult.OK==System.Windows.Forms.MessageBox.Show(App.Instance,
          "Since you are not well connected to the network\r\nand Autoconnect is turned off, your search will \r\nnot yield good results.\r\n\r\nWould you like Autoconnect turned on so that \r\nyour search can be performed?",
          "Search not initiated!",System.Windows.Forms.MessageBoxButtons.OKCancel,System.Windows.Forms.MessageBoxIcon.Question))
        {
          sm.AutoConnect=true;
          sg.WatermarkTickle();
          ret =true;
        }
      }
      return ret;
    }

    protected bool SearchPreChecks(string criteria)
    {
      // The adult check runs first: OK turns the filter off in the static settings, so later
      // SearchTabPage2 instances skip it too, while Cancel aborts before any connectedness prompt.
      if (SearchTabPage2.Vs.UseAdultFilter && SearchTabPage2.Vs.AdultFilter.IsMatch(criteria))
      {
        if (System.Windows.Forms.DialogResult.OK==System.Windows.Forms.MessageBox.Show(App.Instance,
          "Your search criteria contains words flagged by the adult filter.\r\nPress OK to turn off the filter, or Cancel to abort the search.",
          "Adult filter warning",System.Windows.Forms.MessageBoxButtons.OKCancel,System.Windows.Forms.MessageBoxIcon.Question))
        {
          SearchTabPage2.Vs.UseAdultFilter=false;
        }
        else
        {
          return false;
        }
      }
      if (!CheckConnectedness(true))
      {
        return false;
      }
      return true;
    }

    public bool Search(string Criteria)
    {
      // Minimum 0, maximum long.MaxValue and no MIME expression are exactly the values for which
      // Search2 adds no size or type extension.
      return Search(Criteria,0,long.MaxValue,null,null);
    }
    
    public bool Search(string Criteria, long Min, long Max, string MimeExpressions, string MimeExpressionsFriendlyName)
    {
      if (!SearchPreChecks(Criteria)) return false;
      try
      {
        var extensions = new System.Collections.ArrayList();
        if (null != P2PStack.Query.Vs.urnFilterDefaultOut)
        {
          extensions.Add(P2PStack.Extensions.ExtensionLegacy.Create(P2PStack.Query.Vs.urnFilterDefaultOut));
        }
        return Search2(null, extensions, Criteria, true, Min,Max,MimeExpressions,MimeExpressionsFriendlyName);
      }
      catch(System.Exception ex)
      {
        // Errors while building the query, including a fatal keyword-length error rethrown by
        // Search2, end in a message box and a false result.
        ShowSearchException(ex);
        return false;
      }
    }

    public bool SearchUrn(string urn, string displayName)
    {
      // The display name is the text the adult filter checks; the query itself has null criteria,
      // no cleaning and the full size range, and is identified only by its URN extension.
      if (!SearchPreChecks(displayName)) return false;
      try
      {
        var extensions = new System.Collections.ArrayList();
        extensions.Add(P2PStack.Extensions.ExtensionLegacy.Create((P2PStack.Extensions.ExtensionDataBase)P2PStack.Extensions.ExtensionDataURN.Create(urn)));
        return Search2(displayName, extensions, null,false,0,long.MaxValue,null,null);
      }
      catch(System.Exception ex)
      {
        ShowSearchException(ex);
        return false;
      }
    }

    void ShowSearchException(System.Exception ex)
    {
      System.Windows.Forms.MessageBox.Show(App.Instance, string.Format("There was a problem with your search:\n{0}", ex.Message), "Search NOT initiated!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Stop);
    }

    bool Search2(string FriendlyName,System.Collections.ArrayList extensions, string Criteria, bool CleanCriteria, long FileSizeMin, long FileSizeMax, string MimeExpressions, string MimeExpressionsFriendlyName)
    {
      if (CalleLix.ZALDETOR.Stuff.StringHasNoData(MimeExpressions))
      {
        MimeExpressions = "*/*";
      }
      var sm = App.Instance.serventManager;

      if (MimeExpressions != "*/*" || FileSizeMin > 0 || FileSizeMax < long.MaxValue)
      {
        var esd = new P2PStack.Extensions.ExtensionDataQueryStuff();
        esd.MimeExpressions = MimeExpressions;
        esd.Min = FileSizeMin;
        esd.Max = FileSizeMax;
        extensions.Add(P2PStack.Extensions.ExtensionGGEP.Create(esd, "Query"));
      }

      CalleLix.Swapper.P2PStack.Query q = null;
      try
      {
        if (CleanCriteria)
        {
          Criteria=P2PStack.Query.Clean(Criteria, P2PStack.Query.Vs.MinSearchCriteriaLength);
        }
      }
      catch(CalleLix.Swapper.P2PStack.Query.KeywordLengthException ex)
      {
        // A fatal length error is rethrown to the caller's catch; a non-fatal one asks the user,
        // and on Yes the search proceeds with the uncleaned criteria because the assignment never
        // happened.
        if (ex.Fatal)
        {
          throw;
        }
        if (System.Windows.Forms.DialogResult.No == System.Windows.Forms.MessageBox.Show(App.Instance, string.Format("There was a problem with your search:\n{0}\n\nWould you like to continue anyway?", ex.Message), "Problem with search parameters", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question))
        {
          return false;
        }
      }
      q = new P2PStack.Query(Criteria, extensions);
      var qf = new P2PStack.QueryFilter(sm.queryFilters, q);
      qf.MimeExpressions = MimeExpressions;
      qf.FilterFileSize = true;
      qf.FileSizeMin = FileSizeMin;
      qf.FileSizeMax = FileSizeMax;
      qf.MimeExpressionsFriendlyName = MimeExpressionsFriendlyName;
      // An explicit name, such as the URN search's display name, wins; otherwise the filter
      // generates one.
      if (CalleLix.ZALDETOR.Stuff.StringHasData(FriendlyName))
      {
        qf.FriendlyName = FriendlyName;
      }
      else
      {
        qf.FriendlyName = qf.FriendlyNameGenerate();
      }
      AddSearch(qf);
      AppStats.SearchCount++;
      return true;
    }

    private void bar_IdealHeightChanged(object sender, System.EventArgs e)
    {
      App.Instance.titleControl.Reheight(SearchBar.IdealHeight);
    }

    #endregion
  }
}
