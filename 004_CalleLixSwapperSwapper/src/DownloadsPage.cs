/*
 * Shows pending downloads as list rows, one per transfer, and runs user actions on the selected
 * rows. PopulateListing reuses or creates a DownloadItem for each pending transfer and calls
 * Prepare to recompute its cached hit counts. The list view then asks FieldGet for column values,
 * which are built from those counts. Completion events are moved onto the UI thread, repopulate
 * the list and give feedback according to the Vs flags. Changing the selection schedules
 * UpdateInfo, which renders an HTML summary through the local web server into a browser control.
 */
#region Using directives

using System;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using System.Drawing;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Comparers;
using CalleLix.ZALDETOR.Forms;
using CalleLix.ZALDETOR.TimerThread;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.Swapper.P2PStack.TransferStuff;
using Microsoft.ApplicationBlocks.ExceptionManagement;

#endregion

namespace CalleLix.Swapper.Swapper
{
  public class DownloadsPage : PageListing
  {
    /// <summary>
    /// Static switches for completion feedback and the open threshold; the private constructor
    /// prevents instances.
    /// </summary>
    public sealed class Vs
    {
      #region Visual settings

      /// <summary>
      /// Open and ArePreviewableMediaItemsSelected both require at least this many downloaded
      /// bytes, here 2 KB.
      /// </summary>
      public const long MinSizeToOpen = 2048L;

      #endregion

      private Vs()
      {
      }

      /// <summary>
      /// DownloadFinished reads these three flags for each qualifying transfer, and each flag turns
      /// on its own kind of feedback independently.
      /// </summary>
      public static bool BeepOnDownloadComplete = true;
      public static bool FlashOnDownloadComplete = true;
      public static bool PopupOnDownloadComplete = true;
    }

    #region DownloadItem

    /// <summary>
    /// One list row bound to one transfer; Prepare caches hit statistics so FieldGet can answer
    /// column queries without walking the hits again.
    /// </summary>
    class DownloadItem : ListViewIfaItem
    {
      public readonly Transfer t;

      public DownloadItem(Transfer t)
      {
        this.t = t;
        this.ImageIndex = GUIStuff.GetMimeIndex(t.ContentType);
      }

      /// <summary>
      /// Reads and writes the Suspended bit of the transfer's own DownloadAttributes, so setting it
      /// changes the transfer and not just the row.
      /// </summary>
      public bool Suspended
      {
        get { return Stuff.FlagAny(t.DownloadAttributes, DownloadAttributes.Suspended); }
        set
        {
          // Writes only when the value actually changes, leaving the other attribute bits
          // untouched.
          if (value != Stuff.FlagAny(t.DownloadAttributes, DownloadAttributes.Suspended))
          {
            if (value) t.DownloadAttributes |= DownloadAttributes.Suspended;
            else t.DownloadAttributes &= ~DownloadAttributes.Suspended;
          }
        }
      }

      /// <summary>
      /// PopulateListing calls this on every refresh, before the row is shown; it recomputes the
      /// text colour and every counter from scratch.
      /// </summary>
      public void Prepare()
      {
        // Suspended rows are greyed, and all subitems copy the same colour.
        this.ForeColor = (Suspended ? System.Drawing.SystemColors.GrayText : System.Drawing.SystemColors.WindowText);
        this.UseItemStyleForSubItems = true;
        foreach (ListViewSubItem itm in this.SubItems) itm.ForeColor = this.ForeColor;

        hitsactivewithdata = hitsactive = hitsGood = ucposs = hitsError = 0;
        int now = Environment.TickCount;
        try
        {
          // Ok hits count as good and the rest as errors; the first active span of a good hit
          // counts it as connecting, and also as active-with-data if that span has processed
          // bytes. Hits A (Ok, active span 500 bytes), B (Ok, active span 0 bytes) and C (error)
          // give good 2, active 2, with-data 1, error 1.
          foreach (Hit h in t.Hits)
          {
            if (Hit.State.Ok == h.state)
            {
              hitsGood++;
              foreach (Span s in h.Spans)
              {
                if (s.Active)
                {
                  ++hitsactive;
                  if (s.bytesProcessed <= 0) break;
                  ++hitsactivewithdata;
                  break;
                }
              }
            }
            else hitsError++;
          }
        }
        catch (Exception) { /* We may have enumeration issues. Those will be sorted out next time */ }

        // The fraction downloaded, for example 750 of 1000 bytes gives 0.75.
        long b4 = t.BytesDownloaded;
        pct = (double)b4 / t.Size;
      }

      double pct;
      int ucposs;
      int hitsGood;
      int hitsactive;
      int hitsactivewithdata;
      int hitsError;

      public override bool FieldGet(string FieldName, out object Val)
      {
        Val = null;
        // Below 100% unless the download is exactly complete: 0.9996 would format as "100%", but
        // capped at 0.999 it shows "99.9%", and the integer value truncates to 99.
        double PctDone = pct == 1 ? pct : Math.Min(.999, pct);
        switch (FieldName)
        {
          case "Name": Val = t.Name; return true;
          case "Size": Val = t.Size; return true;
          case "Downloaded": Val = t.BytesDownloaded; return true;
          case "Progress Bar": Val = new CalleLix.ZALDETOR.Comparers.ProgressBar(PctDone); return true;
          case "Progress": Val = new NamedNum(String.Format("{0:0.#%}", PctDone), (int)(100 * PctDone)); return true;
          // "Active" counts only hits whose active span has moved data, and "Connecting" counts
          // every hit with an active span, including those.
          case "Active": Val = hitsactivewithdata; return true;
          case "Connecting": Val = hitsactive; return true;
          case "Known.Good": Val = hitsGood; return true;
          case "Known.Error": Val = hitsError; return true;
          case "Known.Total": Val = hitsError + hitsGood; return true;
          case "UCPoss": Val = ucposs; return true;
          case "RHits": Val = t.ResearchHits; return true;
          // Leaves Val null when no research attempt was made, but still returns true so the field
          // counts as handled.
          case "RLast":
            if (t.ResearchAttempts > 0)
            {
              int tc = t.ResearchLastAttemptTicks;
              Val = Stuff.TickCount2DateTime(tc);
            }
            return true;
          // Any field not listed here is passed on to the transfer's own FieldGet.
          default: return t.FieldGet(FieldName, out Val);
        }
      }
    }

    #endregion

    #region HitsComparer

    /// <summary>
    /// Orders hits by bytes downloaded, largest first (the arguments are swapped for that), and
    /// breaks ties by readable remote id in ascending order; InfoString uses it for the server
    /// table.
    /// </summary>
    sealed class ComparerHits : IComparer
    {
      public static readonly IComparer Instance = new ComparerHits();

      private ComparerHits()
      {
      }

      public int Compare(object o1, object o2)
      {
        Hit h1 = (Hit)o1, h2 = (Hit)o2;
        int dl = CompareHelpers.CompareTo(h2.BytesDownloaded, h1.BytesDownloaded);
        if (dl == 0)
          dl = h1.RemoteMachineServiceIDReadable.CompareTo(h2.RemoteMachineServiceIDReadable);
        return dl;

      }
    }

    #endregion

    /// <summary>
    /// Created on first access through InfoControl; UpdateInfo uses it directly.
    /// </summary>
    Browser InfoBrowser;

    /// <summary>
    /// Holds hash codes of transfers aborted on this page; PopulateListing skips any transfer whose
    /// code is present, even if it is still pending.
    /// </summary>
    readonly IDictionary AbortedTransferHashCodeSet = new Hashtable();

    public bool SwitchToPageOnAction = true;

    /// <summary>
    /// Holds the rows created during one PopulateListing pass; that method's finally block empties
    /// it.
    /// </summary>
    readonly ArrayList NewItems = new ArrayList();

    /// <summary>
    /// Subscribes to the store's DownloadComplete event and turns on owner drawing so the progress
    /// bar column can be painted.
    /// </summary>
    public DownloadsPage() : base("Downloads", Images.PageIcons.LargeImageList.Images[2])
    {
      InitializeComponent();

      this.ColumnHeaderResourceName = "DownloadsPage.xml";

      App.Instance.serventManager.fs.DownloadComplete += new CalleLix.Swapper.P2PStack.TransferStuff.Transfer.TransferEventHandler(DownloadFinished);

      lv.OwnerDrawSubItem = true;
      lv.DrawSubItem += new CalleLix.ZALDETOR.Forms.DrawListViewSubItemEventHandler(lv_DrawSubItem);

      this.lv.SmallImageList = GUIStuff.MimeImageListSmall;
      this.lv.LargeImageList = GUIStuff.MimeImageListLarge;
    }

    /// <summary>
    /// Re-queues itself through BeginInvoke when called off the UI thread, so everything below runs
    /// on that thread. Only download-purpose transfers without DreamingOfOtherThings trigger a
    /// refresh and feedback.
    /// </summary>
    private void DownloadFinished(object sender, Transfer.TransferEventArgs e)
    {
      if (App.Instance.InvokeRequired)
      {
        App.Instance.BeginInvoke(new Transfer.TransferEventHandler(DownloadFinished), new object[] { sender, e });
        return;
      }
      foreach (Transfer t in e.Transfers)
      {
        if (Transfer.Purpose.Download == t.purpose && !Stuff.FlagAny(t.DownloadAttributes, DownloadAttributes.DreamingOfOtherThings))
        {
          DebugMessages.WriteLine("Download completed {0}", t.Name);
          base.SetText();
          this.Populate();

          if (Vs.BeepOnDownloadComplete)
          {
            // Plays this wave file asynchronously if it exists, and otherwise falls back to the
            // default message beep.
            string fn = @"c:\windows\media\notify.wav";
            if (File.Exists(fn)) Feedback.PlaySound(fn, Feedback.PlaySoundOptions.Async | Feedback.PlaySoundOptions.FileName);
            else Feedback.MessageBeep(Feedback.MessageBeepType.Default);
          }
          if (Vs.FlashOnDownloadComplete)
          {
            Feedback.FlashWindow(App.Instance, false);
          }

          if (Vs.PopupOnDownloadComplete)
          {
            // The banner is an embedded caption image padded by 8 pixels each way and docked at
            // the top of the popup.
            System.Drawing.Image captionImg = System.Drawing.Image.FromStream(App.GetEmbeddedResourceAsStream("Images.Caption.png"));
            GUIStuff.MakeTransparent(captionImg);
            PictureBox pb = new PictureBox();
            pb.Image = captionImg;
            pb.BackColor = System.Drawing.Color.White;
            pb.Height = captionImg.Height + 8;
            pb.Width = captionImg.Width + 8;
            pb.Dock = DockStyle.Top;
            pb.SizeMode = PictureBoxSizeMode.CenterImage;


            MsnStyleWindow msn = new MsnStyleWindow("Download Complete", String.Format("Click here to open: {0}", Path.GetFileName(t.Name)));
            msn.Banner = pb;
            // The tag carries the transfer so msn_Clicked can open it when the body or title is
            // clicked.
            msn.Tag = t;
            msn.BodyClicked += new EventHandler(msn_Clicked);
            msn.TitleClicked += new EventHandler(msn_Clicked);
            TaskbarPopup.Show(msn);
          }
        }
      }
    }

    /// <summary>
    /// Casts the tag to ILocalFileSource, so whatever DownloadFinished stores there must implement
    /// it.
    /// </summary>
    private void msn_Clicked(object sender, EventArgs e)
    {
      Form msn = sender as Form;
      ILocalFileSource lfs = (ILocalFileSource)msn.Tag;
      App.Instance.OpenFiles(new ILocalFileSource[] { lfs });
    }

    /// <summary>
    /// Does nothing unless the dialog closes with Yes. A malformed URL throws in the Uri
    /// constructor; any failure is published and reported to the user, and no download starts.
    /// </summary>
    [Task("Page Tasks", "Download URL")]
    public void SelectUrlToDownload()
    {
      SimpleTextboxDialog dlg = new SimpleTextboxDialog();
      dlg.Init("Download URL...", "Enter a URL to download", "http://");
      dlg.ShowDialog(App.Instance);
      if (dlg.CloseState != Ternary.Yes) return;
      string sUrl = dlg.textBox.Text;
      try
      {
        IFileSource fnd = FileSourceHelpers.Create(new Uri(sUrl));
        bool wasDuplicate;
        App.Instance.serventManager.fs.Download(fnd, DownloadAttributes.Merit|DownloadAttributes.UserRequested, out wasDuplicate);
      }
      catch (Exception ex)
      {
        ExceptionManager.Publish(ex);
        MessageBox.Show(App.Instance, String.Format("There was a problem with the specified url\n{0}\nPlease correct and try again.", sUrl), "Download not initiated", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    #region .Net Generated

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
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
      // 
      // lv
      // 
      this.lv.Name = "lv";
      this.lv.Size = new System.Drawing.Size(640, 440);
      this.lv.Click += new EventHandler(this.lv_SelectedIndexChanged);
      this.lv.SelectedIndexChanged += new System.EventHandler(this.lv_SelectedIndexChanged);
      // 
      // DownloadsPage
      // 
      this.Name = "DownloadsPage";
      this.Size = new System.Drawing.Size(640, 440);
    }
    #endregion

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

    #endregion

    /// <summary>
    /// Each pending transfer's row gets the same TouchToken tc and is marked dirty, then lv.Update
    /// receives only the newly created rows along with that token.
    /// </summary>
    protected override void PopulateListing()
    {
      base.PopulateListing();

      IDictionary ItemsByTag = this.lv.ItemsByTag;

      int tc = Environment.TickCount;

      // The finally block empties NewItems even if enumeration throws, so half-built rows never
      // carry over into the next call.
      try
      {
        foreach (Transfer t in App.Instance.serventManager.fs.PendingItems)
        {
          // Transfers flagged DreamingOfOtherThings, or aborted from this page, get no row.
          if (Stuff.FlagAny(t.DownloadAttributes, DownloadAttributes.DreamingOfOtherThings) ||
            AbortedTransferHashCodeSet.Contains(t.GetHashCode())) continue;

          // Looks up an existing row by its transfer tag, with null as the not-found result; the
          // new row's Tag is set to the transfer so the next lookup finds it.
          DownloadItem itm = (DownloadItem)Stuff.DictionaryFind(ItemsByTag, t, null);
          if (itm == null)
          {
            itm=new DownloadItem(t);
            itm.Tag = t;
            NewItems.Add(itm);
          }

          itm.TouchToken = tc;
          itm.Dirty = true;
          itm.Prepare();
        }
        this.lv.Update(NewItems, null, tc);
      }
      finally { NewItems.Clear(); }
    }

    /// <summary>
    /// For each selected row, writes file info, a server table sorted by ComparerHits and the
    /// connection log. Section breaks go between items, not after the last one.
    /// </summary>
    string InfoString()
    {
      HtmlInfopane hpi = new HtmlInfopane();
      hpi.WriteStart();
      ArrayList al = new ArrayList(this.lv.SelectedItems);
      int n = al.Count;
      for (int i = 0; i < n; i++)
      {
        DownloadItem itm = (DownloadItem)al[i];
        Transfer t = itm.t;
        hpi.WriteTableStart("FileInfo:");
        hpi.WriteTableRowNameValue("Filename", itm.t.Name);
        hpi.WriteTableRowNameValue("Content-Type", itm.t.ContentType);
        hpi.WriteTableRowNameValue("BytesDownloaded", t.BytesDownloaded);
        hpi.WriteTableRowNameValue("Size", t.Size);
        hpi.WriteTableRowNameValue("Attributes", t.DownloadAttributes);
        hpi.WriteTableStop();
        hpi.WriteNewline();

        hpi.WriteTableStart("Servers:");
        hpi.WriteTableColumnHeadings(new object[] { "Server", "Vendor", "Attempts", "Push", "Active", "Amt", "PSFP", "Err" });
        ArrayList hits = new ArrayList(t.Hits);
        hits.Sort(ComparerHits.Instance);
        foreach (Hit h in hits)
        {
          // The Push cell reads "True(3)" for a push hit with three proxies, and plain "False"
          // otherwise.
          hpi.WriteTableRow(new object[] {
              h.RemoteMachineServiceIDReadable,
              ServentBase.vendors.UserAgentFromVendorCode(h.VendorCode),
              h.AttemptsThisSession,
              String.Format(h.Push?"{0}({1})":"{0}", h.Push, h.PushProxies.Length), 
              h.ActiveSpans,
              Format.FileSize(h.BytesDownloaded),
              h.PartialFileShared,
              h.Error
              , });
        }
        hpi.WriteTableStop();
        hpi.WriteNewline();

        hpi.WriteTableStart("Connection Log:");
        hpi.WriteTableColumnHeadings(new object[] { "Time", "Server", "Message" });
        foreach (Connection.CLog cl in itm.t.SLogs.List())
        {
          hpi.WriteTableRow(new object[] { cl.dt, cl.cRemoteMachineServiceIDReadable, cl.Message });
        }
        hpi.WriteTableStop();

        if (i < n - 1) hpi.WriteSectionBreak();
      }
      hpi.WriteStop();
      return hpi.ToString();
    }

    [Task("Item Tasks", "Abort Download", "AreItemsSelected")]
    public void AbortDownload()
    {
      OnDeleteDesired();
    }

    /// <summary>
    /// Must run on the UI thread. Primary-flagged rows are excluded and counted as protected: with
    /// 5 selected and 2 primary, the prompt asks about 3 items and notes 2 protected.
    /// </summary>
    protected override void OnDeleteDesired()
    {
      base.OnDeleteDesired();
      DebugMessages.Assert(!InvokeRequired);

      ArrayList al = new ArrayList();
      foreach (DownloadItem itm in this.lv.SelectedItems)
      {
        if (!Stuff.FlagAny(itm.t.DownloadAttributes, DownloadAttributes.Primary)) al.Add(itm);
      }

      {
        string msg = String.Format("Are you sure you want to abort downloading {0} items?", al.Count);
        {
          int cSelectedItems = this.lv.SelectedIndices.Count;
          if (al.Count != cSelectedItems) msg += String.Format("\n({0} items you selected were protected and cannot be deleted)", cSelectedItems - al.Count);
          if (DialogResult.No == MessageBox.Show(App.Instance, msg, "Download abort confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question)) return;

          foreach (DownloadItem itm in al)
          {
            // Recorded before Delete, so the row stays hidden on repopulation even if Delete or
            // the file removal throws; failures are published and the loop goes on.
            Stuff.HashTableAdd(AbortedTransferHashCodeSet, itm.t.GetHashCode(), true);
            try
            {
              itm.t.Delete();
              Stuff.FileDelete(itm.t.FullName);
            }
            catch (Exception ex) { ExceptionManager.Publish(ex); }
          }

          Populate();
        }
      }
    }

    /// <summary>
    /// Returns errored hits to Ok with an empty message, then clears timeouts so they can be
    /// retried at once.
    /// </summary>
    [Task("Item Tasks", "Reset Errors", "AreItemsSelected")]
    public void ResetErrors()
    {
      foreach (DownloadItem itm in this.lv.SelectedItems)
      {
        foreach (Hit h in itm.t.Hits)
        {
          if (h.Error)
          {
            h.ErrorMessage = "";
            h.state = Hit.State.Ok;
          }
        }
      }
      this.ClearTimeouts();
    }

    /// <summary>
    /// Zeroes the retry and last-connect ticks of every hit on the selected transfers, then tickles
    /// the download servent.
    /// </summary>
    [Task("Item Tasks", "Clear Timeouts", "AreItemsSelected")]
    public void ClearTimeouts()
    {
      foreach (DownloadItem itm in this.lv.SelectedItems)
      {
        foreach (Hit h in itm.t.Hits)
        {
          h.tcEarliestPossibleRetryAttempt = 0;
          h.tcLastConnectAttempt = 0;
        }
      }
      App.Instance.serventDownloads.WatermarkTickle();
    }

    /// <summary>
    /// Sets the Suspended flag and closes any open download connection for that transfer, giving
    /// the user request as the reason.
    /// </summary>
    [Task("Item Tasks", "Suspend Download", "AreSelectedItemsNotSuspended")]
    public void Suspend()
    {
      foreach (DownloadItem itm in this.lv.SelectedItems)
      {
        itm.Suspended = true;
        itm.Dirty = true;
        foreach (ConnectionDownload cd in App.Instance.serventManager.GetConnections(typeof(ConnectionDownload)))
        {
          if (cd.transfer == itm.t) cd.Close("User request to suspend.");
        }
      }
    }

    public bool ArePreviewableMediaItemsSelected
    {
      get
      {
        foreach (DownloadItem itm in this.lv.SelectedItems)
        {
          if (itm.t.BytesDownloaded >= Vs.MinSizeToOpen) return true;
        }
        return false;
      }
    }

    protected override void OnOpenDesired()
    {
      base.OnOpenDesired();
      Open();
    }

    /// <summary>
    /// Only transfers with at least MinSizeToOpen downloaded bytes are opened; the rest of the
    /// selection is skipped without notice.
    /// </summary>
    [Task("Item Tasks", "Open File", "ArePreviewableMediaItemsSelected")]
    public void Open()
    {
      ArrayList al = new ArrayList();
      foreach (DownloadItem itm in this.lv.SelectedItems)
      {
        if (itm.t.BytesDownloaded >= Vs.MinSizeToOpen) al.Add(itm.t);
      }
      App.Instance.OpenFiles(al);
    }

    /// <summary>
    /// Clears the Suspended flag, then clears timeouts so the hits are retried immediately.
    /// </summary>
    [Task("Item Tasks", "Resume Download", "AreSelectedItemsSuspended")]
    public void Resume()
    {
      foreach (DownloadItem itm in this.lv.SelectedItems)
      {
        itm.Suspended = false;
        itm.Dirty = true;
      }
      this.ClearTimeouts();
    }

    /// <summary>
    /// True if any selected row is not suspended; with a mixed selection this and
    /// AreSelectedItemsSuspended are both true.
    /// </summary>
    public bool AreSelectedItemsNotSuspended
    {
      get
      {
        foreach (DownloadItem itm in this.lv.SelectedItems) if (!itm.Suspended) return true;
        return false;
      }
    }

    public bool AreSelectedItemsSuspended
    {
      get
      {
        foreach (DownloadItem itm in this.lv.SelectedItems) if (itm.Suspended) return true;
        return false;
      }
    }

    #region GUI Handlers

    /// <summary>
    /// Custom-draws only the "Progress Bar" column, from the transfer's finished regions and its
    /// size; other columns return early.
    /// </summary>
    private void lv_DrawSubItem(object sender, CalleLix.ZALDETOR.Forms.DrawListViewSubItemEventArgs e)
    {
      ColumnHeader ch = lv.Columns[e.ColumnIndex];
      string sFieldName = ColumnHeaderIfa.GetFieldName(ch);
      if ("Progress Bar" != sFieldName) return;
      DownloadItem itm = (DownloadItem)e.Item;
      Transfer t = itm.t;
      IList l = t.RegionsDone(true, null);
      PageListing.DrawSubItemProgressBar(lv, e, l, t.Size, null);
    }

    /// <summary>
    /// Wired to both Click and SelectedIndexChanged; it schedules UpdateInfo through
    /// BasicTimerThread instead of calling it directly.
    /// </summary>
    private void lv_SelectedIndexChanged(object sender, System.EventArgs e)
    {
      BasicTimerThread.AddSingleEntry(new System.Threading.TimerCallback(UpdateInfo), 0, 150, this, this);
    }

    public override Control InfoControl
    {
      get
      {
        if (InfoBrowser == null) InfoBrowser = new Browser();
        return InfoBrowser;
      }
    }

    /// <summary>
    /// Shows the info pane only while something is selected, registers the HTML under a fresh local
    /// URI and points the browser at it.
    /// </summary>
    private void UpdateInfo(object state)
    {
      App.Instance.SetInfoPaneVisibility(this.lv.SelectedIndices.Count>0);
      if (this.lv.SelectedIndices.Count > 0)
      {
        string info = InfoString();
        Uri localUri = App.Instance.serventWebserver.namedStreamHandler.UniqueLocalUri;
        App.Instance.serventWebserver.namedStreamHandler.AddItem(new StreamWebItem(Stuff.String2Stream(info), info.Length, "text/html", new string[0]), localUri);
        InfoBrowser.NavigateUrl(localUri.ToString());
      }
    }

    #endregion
  }
}
