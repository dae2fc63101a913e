/*
 * Shows the results of one search, merged by file. The constructor copies the static Vs settings
 * onto the QueryFilter, hooks its events, and then sends the search under a fresh id that the
 * filter watches. Hits arrive through qf_NewHit into a synchronized queue. PeriodicUpdate drains
 * that queue in batches, merging sources of the same file into CompositeFileSource objects that
 * are appended to the list read through MyFalg. Closing the page cancels the filter and every
 * watched search.
 */
namespace CalleLix.Swapper.Swapper
{
  public class SearchTabPage2 : FilesTabPage
  {
    public readonly CalleLix.Swapper.P2PStack.QueryFilter qf;
    protected readonly SearchFrameTabPage sftp;

    public SearchTabPage2() : this(null,null)
    {}

    public SearchTabPage2(SearchFrameTabPage sftp, CalleLix.Swapper.P2PStack.QueryFilter qf)
    {
      // This call is required by the Windows Form Designer.
      InitializeComponent();
      this.sftp = sftp;

      // MyFalg is set by a field initializer, so it exists before this body runs; PeriodicUpdate
      // appends new results to its list.
      Falg = MyFalg;

      ListingNameForRun="SearchResults.xml";
      DefaultSortForRun = Vs.DefaultSort;

      this.qf = qf;
      // The filter asks the page for its accepted hit count and gets ItemsTotal.
      qf.AcceptedHitCount+=new CalleLix.Swapper.P2PStack.QueryFilter.AcceptedHitCountDelegate(qf_AcceptedHitCount);
      // qf_NewHit is subscribed here; further down it is removed before being subscribed again, so
      // each hit is enqueued once.
      qf.NewHit+=new CalleLix.Swapper.P2PStack.QueryFilter.NewHitEventHandler(qf_NewHit);

      // Vs.ExtensionInclusionFilter builds a new filter on each read, so extensions added below
      // change this search only.
      qf.efInclusion=Vs.ExtensionInclusionFilter;

      // A trailing extension in the friendly name is allowed when ContentTypeFromExtension returns
      // data for it, e.g. a name ending in .mp3 adds .mp3 to this search's inclusion filter;
      // LastIndexOf gives -1 when there is no dot.
      int i = qf.FriendlyName.LastIndexOf(".");
      if (i > -1)
      {
        string ext = qf.FriendlyName.Substring(i);
        string tt = CalleLix.ZALDETOR.ContentTypeStuff.ContentTypeFromExtension(ext);
        if (CalleLix.ZALDETOR.Stuff.StringHasData(tt))
        {
          qf.efInclusion.AddExtensions(new string[]{ext});
        }
      }

      // The adult regex is applied only while enabled, and it can be null if loading it failed.
      qf.RegexFilter = Vs.UseAdultFilter ? Vs.AdultFilter : null;
      qf.UseExtensionInclusionFilter = Vs.UseExtensionInclusionFilter;
      qf.IgnoreFirewall2FirewallHits = Vs.IgnoreFirewall2FirewallHits;
      qf.IgnoreFirewall2NonRouteableHits = Vs.IgnoreFirewall2NonRouteableHits;
      qf.IgnoreSuspiciousPorts = Vs.IgnoreSuspiciousPorts;
      

      qf.IgnoreNonRouteableNonPushHits = Vs.IgnoreNonRouteableNonPushHits;
      qf.RewriteNonRouteableNonPushHits = Vs.RewriteNonRouteableNonPushHits;

      qf.BehindFirewall = !App.Instance.serventManager.IncomingTcpVerified;
      qf.Pause = false;
      qf.NewHit-=new CalleLix.Swapper.P2PStack.QueryFilter.NewHitEventHandler(qf_NewHit);
      qf.NewHit+=new CalleLix.Swapper.P2PStack.QueryFilter.NewHitEventHandler(qf_NewHit);
      SetText();

      // The search is sent only after every filter setting and handler is in place.
      Search();
    }

    protected void Search()
    {
      // Each call registers a new id with the filter before the servent manager sends the query,
      // so OnClose can cancel it later through WatchedSearchIds.
      var searchID = CalleLix.ZALDETOR.Crypto.Salt.CreateGuid();
      qf.WatchSearchId(searchID);
      App.Instance.serventManager.Search(new CalleLix.Swapper.P2PStack.Interfaces.SearchParams(searchID,qf.q.Criteria, qf.q.Extensions, false));
    }

    public override bool CanClose
    {
      get
      {
        return true; 
      }
    }

    protected override void OnClose(System.EventArgs e)
    {
      qf.Cancel();
      foreach(System.Guid searchId in qf.WatchedSearchIds)
      {
        App.Instance.serventManager.Cancel(searchId);
      }
      base.OnClose(e);
    }

    protected override void SetText2()
    {
      base.SetText2();

      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      sb.Append(qf.FriendlyName);
      // For example, 12 hits all visible give name(12), and 5 of 12 visible give name(5/12); a
      // paused page appends (P).
      sb.AppendFormat(ItemsTotal==ItemsVisible ? "({0})" : "({0}/{1})",ItemsVisible,ItemsTotal);
      if (Paused)
      {
        sb.Append(" (P)");
      }
      Title=sb.ToString();
    }

    protected override void CreateContextMenuItemOptions(System.Windows.Forms.ContextMenu cm)
    {
      base.CreateContextMenuItemOptions(cm);
      bool InArray=false;
      foreach(FileItem f in listView.SelectedItems)
      {
        if (f.BrowsableHostCount > 0)
        {
          InArray=true;
          break;
        }
      }
      cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Browse Host", new System.EventHandler(this.buttonBrowseHost_Click),Images.Browse, InArray));
    }

    protected void buttonBrowseHost_Click(object sender, System.EventArgs e)
    {
      CalleLix.ZALDETOR.DebugMessages.Assert(!InvokeRequired);
      try
      {
        // Endpoints are keyed by their string form, so a host behind several results is browsed
        // once; servers without the Server.BrowseHost field or without an IP endpoint are skipped.
        System.Collections.IDictionary h = new System.Collections.Specialized.HybridDictionary();
        foreach(FileItem gl in listView.SelectedItems)
        {
          foreach(var fs in P2PStack.FileSourceHelpers.Flatten(gl.FileSource))
          {
            object o;
            if (fs.FileServer!=null && fs.FileServer.FieldGet("Server.BrowseHost", out o))
            {
              var ep = fs.FileServer.EndPoint as System.Net.IPEndPoint;
              if (ep!=null)
              {
                h[ep.ToString()]=ep;
              }
            }
          }
        }
        System.Net.IPEndPoint[] items = (System.Net.IPEndPoint[]) new System.Collections.ArrayList(h.Values).ToArray(typeof(System.Net.IPEndPoint));
        DiscoveredHostsTabPage.BrowseHosts(items);
      }
      catch(System.Exception ex)
      {
        Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(ex);
      }
    }

    #region Component Designer generated code
    //Required by the Windows Form Designer
    private System.ComponentModel.Container components = null;
    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
    }
    #endregion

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

    protected readonly CalleLix.ZALDETOR.FieldApplicatorListGetter MyFalg = new CalleLix.ZALDETOR.FieldApplicatorListGetter();

    #region Adding Hits

    /// <summary>
    /// Only queues the hit; the synchronized queue lets this handler and PeriodicUpdate share it
    /// without further locking.
    /// </summary>
    private void qf_NewHit(object sender, P2PStack.QueryFilter.NewHitEventArgs e)
    {
      qHits.Enqueue(e);
    }

    private int qf_AcceptedHitCount(object sender)
    {
      return ItemsTotal;
    }

    int SearchCalls = 0;

    System.Collections.Queue qHits =System.Collections.Queue.Synchronized(new System.Collections.Queue());
    readonly System.Collections.ArrayList NewOnes = new System.Collections.ArrayList();

    protected readonly System.Collections.Hashtable FileSourcesById = new System.Collections.Hashtable();

    public override void PeriodicUpdate()
    {
      base.PeriodicUpdate();
      if (Paused) return;
      // At most 50 queued events are handled per update, so 120 queued take three updates (50, 50,
      // 20); the loop counter only counts, and dequeueing stays first in, first out.
      int Count = System.Math.Min(qHits.Count,50);
      var idm = ItemUserDataMap;
      for(int i=Count-1;i>=0;i-- )
      {
        var args = (P2PStack.QueryFilter.NewHitEventArgs) qHits.Dequeue();
        foreach(var fs in args.FileSources)
        {
          // A failure on one source is swallowed so the rest of the batch is still handled.
          try
          {
            var id = GetFileSourceId(fs);
            // A known file gains the source, and if it already has a list item (found through
            // ItemUserDataMap) that item is told of it; an unknown file gets a new composite that
            // is held in NewOnes.
            if (FileSourcesById.Contains(id))
            {
              var o = (CalleLix.Swapper.P2PStack.CompositeFileSource) FileSourcesById[id];
              o.AddSource(fs);
              var gl = (FileItem) CalleLix.ZALDETOR.Stuff.DictionaryFind(idm, o, null);
              if (gl!=null)
              {
                gl.FireNewSource(fs);
              }
            }
            else
            {
              FileSourcesById[id] = new P2PStack.CompositeFileSource(new P2PStack.Interfaces.IFileSource[]{fs});
              NewOnes.Add(FileSourcesById[id]);
            }
          }
          catch(System.Exception)
          {
          }
        }
      }
      // New composites are appended to the list in one step, and ListDirty marks the listing for a
      // rebuild.
      if (NewOnes.Count > 0)
      {
        ((System.Collections.ArrayList) MyFalg.a).AddRange( NewOnes);
        NewOnes.Clear();
        ListDirty=true;
      }
    }

    /// <summary>
    /// Sources are grouped by primary URN when present, otherwise by size plus the trimmed
    /// lower-case name, e.g. size 1024 and " Song.MP3 " give 1024:song.mp3.
    /// </summary>
    protected string GetFileSourceId(P2PStack.Interfaces.IFileSource fs)
    {
      if (fs.PrimaryUrn != null)
      {
        return fs.PrimaryUrn;
      }
      return string.Format("{0}:{1}",fs.Size,fs.Name.Trim().ToLower());
    }

    #endregion

    /// <summary>
    /// Static settings read by each new SearchTabPage2 and by SearchFrameTabPage; the private
    /// constructor prevents instances.
    /// </summary>
    public sealed class Vs
    {
      private Vs(){}

      private static System.Text.RegularExpressions.Regex _AdultFilter=null;
      private static bool _AdultFilterCreated = false;
      /// <summary>
      /// Built on first read from the Adult.csv resource: the first column of each row is trimmed
      /// and lower-cased, and entries of three or more characters are joined into one compiled,
      /// case-insensitive regex. The created flag is set even when loading fails, so a failure is
      /// published once and the property then returns null.
      /// </summary>
      public static System.Text.RegularExpressions.Regex AdultFilter
      {
        get
        {
          if (!_AdultFilterCreated)
          {
            try
            {
              var doc = CalleLix.ZALDETOR.Raw.Buf2String((byte[]) App.RM.GetObject("Adult.csv"));
              System.Collections.ArrayList items = new System.Collections.ArrayList();
              foreach(System.Collections.IList validate in CalleLix.ZALDETOR.CSV.ParseText(doc))
              {
                var s = ((string) validate[0]).Trim().ToLower();
                if (s.Length > 2)
                {
                  items.Add(s);
                }
              }
              var pat = CalleLix.ZALDETOR.Stuff.RegexStringFromStringList(items);
              _AdultFilter = new System.Text.RegularExpressions.Regex( pat, System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch(System.Exception ex)
            {
              Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(ex);
            }
            _AdultFilterCreated=true;
          }
          return _AdultFilter;
        }
      }
      public static bool IgnoreFirewall2FirewallHits=true;
      public static bool IgnoreFirewall2NonRouteableHits=true;
      public static bool IgnoreSuspiciousPorts=true;
      public static bool IgnoreNonRouteableNonPushHits = false;
      public static bool RewriteNonRouteableNonPushHits = true;
      public static bool Resolve = false;
      public static int RefreshManualTimeout=60000;
      public static bool UseAdultFilter=true;

      public static bool UseExtensionInclusionFilter = true;
      public static string ExtensionInclusionFilterString=CalleLix.ZALDETOR.Filters.FileExtensionFilter.Vs.SafeInterestingFiles;
      /// <summary>
      /// Returns a new filter, built from the semicolon-separated string, on every read.
      /// </summary>
      public static CalleLix.ZALDETOR.Filters.FileExtensionFilter ExtensionInclusionFilter
      {
        get {return new CalleLix.ZALDETOR.Filters.FileExtensionFilter(ExtensionInclusionFilterString.Split(';'));}
      }

      public static string DefaultSort="FileInfo.Name ASC, FileInfo.Size ASC";
    }
  }
}
