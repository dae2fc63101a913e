/*
 * Shows the results of one Gnutella search and can re-run it. The constructor copies the Vs
 * hit-filtering settings into the QueryFilter, subscribes to its events and calls Search, which
 * registers a fresh search id with the filter and hands the criteria to the servent manager. Hits
 * arrive through qf_NewHit into a synchronized queue. PeriodicUpdate drains that queue in batches,
 * merges sources that share a size and a URN (or name) into one CompositeFileSource per id, and
 * passes the new ones to the base listing. Each row is a SearchItem that can count and queue
 * browse-host downloads, and closing the page cancels the query and detaches it from the
 * SearchListPage.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Crypto;
using CalleLix.ZALDETOR.Filters;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.Swapper.P2PStack.Extensions;
using CalleLix.Swapper.P2PStack.TransferStuff;
using System.Windows.Forms;

namespace CalleLix.Swapper.Swapper
{
  public class SearchPage 
  :
    FilesPage
  {
    #region Variables
    protected readonly FieldApplicatorListGetter MyFalg;
    protected readonly SearchListPage slp;
    public readonly QueryFilter qf;
    
    private System.ComponentModel.Container components = null;
    
    /// <summary>
    /// Row count at the start of the latest Search; qf_AcceptedHitCount discounts two thirds of it.
    /// </summary>
    private int AcceptedHitCountBeforeResearch;
    
    /// <summary>
    /// Time of the last search
    /// </summary>
    private int LastSearch = 0;

    /// <summary>
    /// Hit events are only enqueued here and drained in PeriodicUpdate, so the NewHit handler does
    /// no list work. The Synchronized wrapper locks each Enqueue and Dequeue.
    /// </summary>
    private Queue qHits = Queue.Synchronized(new Queue());

    /// <summary>
    /// DateTime.MinValue means no result has arrived yet, and the search list shows it as an empty
    /// cell.
    /// </summary>
    public System.DateTime LastNewItem = System.DateTime.MinValue;
    public System.DateTime LastNewSource = System.DateTime.MinValue;
    
    /// <summary>
    /// Merged sources created since the last refresh, waiting to be appended to MyFalg.
    /// </summary>
    private readonly System.Collections.IList NewItems = new ArrayList();
    /// <summary>
    /// Maps GetFileSourceId keys to the CompositeFileSource that collects every source with that
    /// id.
    /// </summary>
    protected readonly System.Collections.IDictionary CfsById = new Hashtable();
    #endregion

    public SearchPage()
    {
      InitializeComponent();
    }

    public SearchPage(SearchListPage slp, QueryFilter qf)
    :
      base(qf.FriendlyName, Images.PageIcons.LargeImageList.Images[1])
    {
      if (slp == null) throw new ArgumentNullException(nameof(slp));
      if (qf == null) throw new ArgumentNullException(nameof(qf));

      this.slp = slp;
      this.qf = qf;

      // Handlers are attached before the Search call at the end of the constructor, so hits from
      // the first query reach this page.
      qf.AcceptedHitCount += new QueryFilter.AcceptedHitCountDelegate(qf_AcceptedHitCount);
      qf.NewHit += new QueryFilter.NewHitEventHandler(qf_NewHit);

      // Settings are copied from Vs once, so later changes to Vs only affect pages created
      // afterwards.
      qf.IgnoreFirewall2FirewallHits = Vs.IgnoreFirewall2FirewallHits;
      qf.IgnoreFirewall2NonRouteableHits = Vs.IgnoreFirewall2NonRouteableHits;
      qf.IgnoreSuspiciousPorts = Vs.IgnoreSuspiciousPorts;
      qf.IgnoreNonRouteableNonPushHits = Vs.IgnoreNonRouteableNonPushHits;
      qf.RewriteNonRouteableNonPushHits = Vs.RewriteNonRouteableNonPushHits;
      qf.efInclusion = Vs.ExtensionInclusionFilter;

      // The same getter is kept in MyFalg, where PeriodicUpdate appends the new merged sources.
      MyFalg = this.Falg = new FieldApplicatorListGetter();

      ColumnHeaderResourceName = "SearchPage.xml";

      InitializeComponent();

      Search();
    }

    public override string Title
    {
      get
      {
        return qf.FriendlyName;
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }

      base.Dispose(disposing);
    }

    #region Designer generated code

    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
    }

    #endregion

    #region IGetPage Members

    public override bool CanClose
    {
      get { return true; }
    }

    [Task("Page Tasks", "Close")]
    public void ClosePage()
    {
      base.Close();
    }


    protected override void OnClose(System.EventArgs e)
    {
      base.OnClose(e);
      qf.Cancel();
      // If the page being closed is on screen, the search list is shown instead.
      if (ReferenceEquals(App.Instance.ActivePage.Page, this))
      {
        App.Instance.ActivePage = App.Instance.IgpSearchList;
      }
      // Removing itself from the parent's ChildPages makes the search list rebuild its rows.
      slp.ChildPages.Remove(this);
    }
    #endregion

    public bool BrowseHostsEnabled
    {
      get
      {
        // True as soon as one selected row has a source whose hit advertises browse-host.
        foreach (SearchItem i in lv.SelectedItems)
        {
          if (i.BrowseableHosts > 0) return true;
        }
        return false;
      }
    }

    [Task("Item Tasks", "Browse Hosts", "BrowseHostsEnabled")]
    public void BrowseHosts()
    {
      DebugMessages.Assert(!InvokeRequired);
      int cnt = 0;
      try
      {
        // Shared across all selected rows, so each host name is browsed once per click even when
        // it served several rows.
        Hashtable remoteHostNamesSeen = new Hashtable();
        foreach (SearchItem i in lv.SelectedItems)
        {
          if (i.BrowseableHosts != 0)
          {
            cnt += i.Browse(remoteHostNamesSeen);
          }
        }
      }
      catch (Exception e)
      {
        // A failure stops the loop, but hosts already queued still count toward cnt.
        ExceptionManager.Publish(e);
      }
      if (cnt > 0)
      {
        // Saves the download list with the new browse transfers before telling the user.
        App.Instance.serventDownloads.Save(true);
        const string RES_sServersQueued = "{0} servers are queued to have their contents browsed.  When the content is available, each server will become it's own search result.";
        System.Windows.Forms.MessageBox.Show(App.Instance, string.Format(RES_sServersQueued, cnt), "Browse in progress...", MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
      else
      {
        const string RES_sNoBrowseableHosts = "None of the servers you have chosen to browse support this feature at this given time.";
        System.Windows.Forms.MessageBox.Show(App.Instance, string.Format(RES_sNoBrowseableHosts, cnt), "Browse not available.", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    public void Search()
    {
      qf.Pause = false;
      // Remembers how many rows existed before this query, for the accepted-hit count.
      AcceptedHitCountBeforeResearch = lv.Items.Count;
      // On a re-search with autoconnect on and this node not an ultrapeer, each active connection
      // created before LastSearch + TicksBeforeQueryTooOld is closed with a bye asking for
      // different hosts. Example: with LastSearch 50000 and TicksBeforeQueryTooOld 30000, a
      // connection created at 70000 is closed (50000 > 40000), while one created at 90000 is kept
      // (50000 > 60000 is false).
      if (LastSearch != 0
        && App.Instance.serventManager.AutoConnect
        && !App.Instance.serventGnutella.IsUltraPeer)
      {
        foreach (
          ConnectionGnutellaGnet c
        in
          App.Instance.serventGnutella.GetConnections(typeof(ConnectionGnutellaGnet)))
        {
          if (c.ActiveConnection
            && LastSearch > (c.tcCreated - ResearchManager.Vs.NewConnection.TicksBeforeQueryTooOld)
          )
          {
            c.CloseBye(new Bye(Bye.Codes.ByeAndDie201, "Wants different hosts for research"));
          }
        }
      }
      LastSearch = Environment.TickCount;

      // Every run gets a new search id, and it is registered with the filter before the query is
      // sent.
      Guid SearchId = Salt.CreateGuid();

      qf.WatchSearchId(SearchId);

      SearchParams searchParams = new SearchParams(SearchId, qf.q.Criteria, qf.q.Extensions, false);

      App.Instance.serventManager.Search(searchParams);
    }

    private int qf_AcceptedHitCount(object sender)
    {
      // Example: with 30 rows before the re-query and 45 visible now, the result is 45 - 30*2/3 =
      // 45 - 20 = 25. Integer division turns 10 rows into 6.
      return (VisibleItemCount - (AcceptedHitCountBeforeResearch * 2 / 3));
    }

    private void qf_NewHit(object sender, QueryFilter.NewHitEventArgs e)
    {
      qHits.Enqueue(e);
    }

    public override void PeriodicUpdate()
    {
      // One timestamp serves the whole batch, so every source merged in this call sets the same
      // LastNew times.
      DateTime StartTime = DateTime.Now;
      int cnt = 0;
      // Handles about 100 sources per call. cnt counts sources, but the limit is only checked
      // between hits, so a large hit is always finished.
      while (cnt < 100 && qHits.Count > 0)
      {
        QueryFilter.NewHitEventArgs e = (QueryFilter.NewHitEventArgs)qHits.Dequeue();
        // we loop through them all for dedup
        foreach (IFileSource src in e.FileSources)
        {
          string FileSourceId = null;
          try
          {
            // Sources with the same id go into one CompositeFileSource, which becomes one row. A
            // new id creates a new merged source and also moves LastNewItem.
            FileSourceId = SearchItem.GetFileSourceId(src);
            if (CfsById.Contains(FileSourceId))
            {
              CompositeFileSource cfs = (CompositeFileSource)CfsById[FileSourceId];
              cfs.AddSource(src);
              // do a soft update to the time
              LastNewSource = StartTime;
            }
            else
            {
              CompositeFileSource cfs = new CompositeFileSource(new IFileSource[] { src });
              NewItems.Add(cfs);
              CfsById[FileSourceId] = cfs;
              LastNewSource = LastNewItem = StartTime;
            }
          }
          catch (Exception ex)
          {
            // A source that throws is logged and skipped, and the rest of the hit is still
            // processed.
            ExceptionManager.Publish(ex, "Problem adding {0}", FileSourceId);
          }
          ++cnt;
        }
      }
      // When there are no new items, the base refresh still runs whenever Stuff.random.Next(2)
      // returns 0, so existing rows get updated without a refresh on every tick.
      if (NewItems.Count > 0 || Stuff.random.Next(2) == 0)
      {
        MyFalg.a.AddRange(NewItems);
        NewItems.Clear();
        base.PeriodicUpdate();
      }
    }

    protected override FileItem FileItemCreator(IFileSource fileSource, System.Windows.Forms.ListView lv)
    {
      // Expects the CompositeFileSource objects created in PeriodicUpdate; any other source type
      // throws InvalidCastException.
      return new SearchItem(this, (CompositeFileSource)fileSource);
    }

    #region Helper classes
    /// <summary>
    /// Process-wide defaults, read by each new SearchPage and by the adult-filter check before a
    /// search.
    /// </summary>
    public sealed class Vs
    {
      private Vs() { }

      public static bool IgnoreFirewall2FirewallHits = true;
      public static bool IgnoreFirewall2NonRouteableHits = true;
      public static bool IgnoreSuspiciousPorts = true;
      public static bool IgnoreNonRouteableNonPushHits = false;
      public static bool RewriteNonRouteableNonPushHits = true;

      public static bool Resolve = false;
      public static bool UseAdultFilter = true;
      private static bool AdultFilter_Created = false;
      private static Regex AdultFilter_p = null;
      /// <summary>
      /// Built on first read from the first column of the embedded Adult.csv, trimmed and
      /// lower-cased, with words of two characters or fewer dropped. If building throws, the error
      /// is published and the property returns null. It is not retried, because AdultFilter_Created
      /// is set anyway.
      /// </summary>
      public static Regex AdultFilter
      {
        get
        {
          if (!AdultFilter_Created)
          {

            try
            {
              string s = App.GetEmbeddedResourceAsString("Adult.csv");

              ArrayList RawList = new ArrayList();
              IList Lines = CSV.ParseText(s);
              foreach (IList Line in Lines)
              {
                string t = ((string)Line[0]).Trim().ToLower();
                if (t.Length > 2)
                {
                  RawList.Add(t);
                }
              }
              string Expr = Stuff.RegexStringFromStringList(RawList);
              AdultFilter_p = new Regex(
                Expr,
                RegexOptions.Compiled | RegexOptions.IgnoreCase);
            }
            catch (Exception e)
            {
              ExceptionManager.Publish(e);
            }
            AdultFilter_Created = true;
          }
          return AdultFilter_p;
        }
      }

      public static string ExtensionInclusionFilterString = FileExtensionFilter.Vs.SafeInterestingFiles;
      public static FileExtensionFilter ExtensionInclusionFilter
      {
        get
        {
          // Builds a new filter from the ';'-separated list on every read, so a change to
          // ExtensionInclusionFilterString shows up on the next read.
          return new FileExtensionFilter(ExtensionInclusionFilterString.Split(';'));
        }
      }
    }
    #endregion

    #region SearchItem
    protected class SearchItem : FileItem
    {
      protected readonly CompositeFileSource cfs;

      public static string GetFileSourceId(IFileSource fs)
      {
        // The id is the size plus the lower-cased URN, or the trimmed name when there is no URN.
        // Example: size 1024, no URN and name " Song.MP3 " give "1024:song.mp3".
        string Urn = (fs.PrimaryUrn == null) ? fs.Name.Trim() : fs.PrimaryUrn;
        return string.Format("{0}:{1}", fs.Size, Urn.ToLower());
      }

      #region SearchItem
      public SearchItem(SearchPage searchPage, CompositeFileSource cfs)
      : base(searchPage, cfs)
      {
        this.cfs = cfs;
      }
      #endregion
      #region FieldGet
      public override bool FieldGet(string FieldName, out object Val)
      {
        switch (FieldName)
        {
          case "SourceCount":
            Val = cfs.ConstituentSources.Length;
            return true;
        }
        return base.FieldGet(FieldName, out Val);
      }
      #endregion
      #region BrowseableHosts
      private int BrowseableHostsChildCount_p = 0;
      protected int BrowseableHosts_p = 0;
      public int BrowseableHosts
      {
        get
        {
          // The count is cached and recomputed only when the number of constituent sources differs
          // from the last computation.
          if (BrowseableHostsChildCount_p != cfs.ConstituentSources.Length)
          {
            BrowseableHostsChildCount_p = cfs.ConstituentSources.Length;
            BrowseableHosts_p = 0;
            foreach (IFileSource es in cfs.ConstituentSources)
            {
              QueryHit qh = es.FileServer as QueryHit;
              if (qh != null)
              {
                BrowseableHosts_p += ExtensionBase.Find(qh.Trailer.Extensions, ExtensionDataBrowseHost.ID) == null ? 0 : 1;
              }
            }
          }
          return BrowseableHosts_p;
        }
      }
      #endregion
      #region Browse
      public bool Browsing = false;
      /// <summary>
      /// Queues one browse-host download per source whose hit advertises browse-host and whose host
      /// name is not yet in remoteHostNamesSeen. Returns how many downloads were newly created, not
      /// how many were requested.
      /// </summary>
      public int Browse(IDictionary remoteHostNamesSeen)
      {
        int cnt = 0;
        foreach (IFileSource es in cfs.ConstituentSources)
        {
          QueryHit qh = es.FileServer as QueryHit;
          if (qh != null
            && ExtensionBase.Find(qh.Trailer.Extensions, ExtensionDataBrowseHost.ID) != null
            && !remoteHostNamesSeen.Contains(qh.HostName)
          )
          {
            remoteHostNamesSeen[qh.HostName] = true; // Stash to not duplicate
            DownloadRequestResult drr = App.Instance.serventManager.fs.DownloadBrowseHost(qh.IPEndPoint);
            if (drr.NewlyCreated)
            {
              Transfer t = (Transfer)drr.FileSource;
              ++cnt;
              try
              {
                // Push proxies from the hit are added to the first hit of the new transfer. Any
                // error here is swallowed, and the download stays queued.
                ExtensionDataPush edp = (ExtensionDataPush)ExtensionBase.FindData(qh.Trailer.Extensions, ExtensionDataPush.ID);
                if (edp != null && t != null)
                {
                  t.Hits[0].AddPushProxies(edp.Proxies, true);
                }
              }
              catch (Exception) { }
            }

          }
        }
        // Set even when nothing was queued.
        Browsing = true;
        return cnt;
      }
      #endregion
    }
    #endregion
  }
}
