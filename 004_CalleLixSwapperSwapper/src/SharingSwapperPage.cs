/*
 * Shows the servent manager's live connections as a list and keeps it in step on each
 * PopulateListing pass. Existing rows are found by their Connection tag and marked dirty so their
 * cached cells are rebuilt. New rows are placed in a group per connection type and handed to
 * lv.Update, together with one tick stamp shared by every row seen in that pass. Owner drawing
 * paints a progress bar from each connection's transfer stats, and the task members toggle
 * auto-connect, filter to active transfers, close selected connections or dial a typed host.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using CalleLix.Swapper.P2PStack;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using ListViewGroup = CalleLix.ZALDETOR.Forms.ListViewGroup;
using DrawListViewSubItemEventArgs = CalleLix.ZALDETOR.Forms.DrawListViewSubItemEventArgs;

namespace CalleLix.Swapper.Swapper
{
	public class ConnectionsPage : PageListing
	{
    /// <summary>
    /// When true, both the counts and the listing skip any connection that is not in a download or
    /// upload in progress state.
    /// </summary>
    [Task("Page Tasks")]
    public bool OnlyShowActiveConnections;
    /// <summary>
    /// Holds the address last entered in the connect dialog, as "host" or "host:port"; it is set to
    /// empty after a failed connect attempt.
    /// </summary>
    public string GUIHost;

    /// <summary>
    /// These indexes must match the order in which ActivateFirstTime adds icons to the small image
    /// list.
    /// </summary>
    private sealed class Icons
    {
      public const int App = 0;
      public const int Downloads = 1;
      public const int Uploads = 2;
      public const int P2P = 3;

      private Icons()
      {
      }
    }

		private System.ComponentModel.Container components = null;
    /// <summary>
    /// Maps a Connection.Type to its ListViewGroup, so each type gets one group, created the first
    /// time a connection of that type appears.
    /// </summary>
    private readonly IDictionary GroupsByHeader = new Hashtable();
	  /// <summary>
	  /// Collects the rows created during one PopulateListing pass; the finally block empties it so
	  /// an exception cannot carry rows into the next pass.
	  /// </summary>
	  private readonly ArrayList NewItemList = new ArrayList();

    #region ConnectionItem
    private class ConnectionItem : ListViewIfaItem
    {
      public readonly Connection c;

      public ConnectionItem(Connection c)
        : base(c)
      {
        this.c = c;
        Tag = c;
        SetImageIndex();
      }

      /// <summary>
      /// Downloads and uploads get their own icons, and Gnutella peers whose user agent contains
      /// the app name (compared in lower case) get the App icon. Any other case keeps P2P.
      /// </summary>
      protected void SetImageIndex()
      {
        ImageIndex = Icons.P2P;
        switch (c.type)
        {
          case Connection.Type.Download:
            ImageIndex = Icons.Downloads;
            return;
          case Connection.Type.Upload:
            ImageIndex = Icons.Uploads;
            return;
          case Connection.Type.Gnutella:
            if (c.UserAgent.ToLower().IndexOf(AppNameLower) > -1)
              ImageIndex = Icons.App;
            return;
        }
      }

      public override bool Dirty
      {
        get { return base.Dirty; }
        // Setting true drops the cached cells so the next FieldGet rebuilds them; setting false
        // recomputes the icon from the connection.
        set
        {
          if (value)
            time = host = rate = null;
          else
          {
            SetImageIndex();
          }
          base.Dirty = value;
        }
      }

      private static readonly string AppNameLower = App.AppName.ToLower();

      /// <summary>
      /// Cached comparer values stay null until first requested after a dirty mark.
      /// </summary>
      private object time;
      private object host;
      private object rate;
      public override bool FieldGet(string FieldName, out object Val)
      {
        switch (FieldName)
        {
          case "Time":
            if (time == null)
            {
              long now = DateTime.Now.Ticks;
              TimeSpan span = new TimeSpan(now - c.dtCreated.Ticks);
              // The sort number is the negated connection ID, not the elapsed span: IDs 5 and 7
              // give -5 and -7.
              time = new Comparers.NamedNum(
                string.Format("{0}", Format.TimeSpan(span, false, null)),
                -c.ID);
            }
            Val = time;
            return true;
          case "Host":
            if (host == null)
            {
              // The separator passed to StringLeft is ":" for incoming connections and ":6346" for
              // any other origin.
              string port = c.origin == Connection.Origin.Incoming ? ":" : ":6346";
              host = new Comparers.HostStruct(Stuff.StringLeft(c.RemoteMachineServiceIDReadable, port, false));
            }
            Val = host;
            return true;
          case "Rate":
            if (rate == null)
            {
              try
              {
                Connection.TransferStats ts = c.GetTransferStats();
                if (ts != null)
                {
                  string sz = string.Format("{0}/{1} ({2:0%}) {3}",
                    Format.FileSize(ts.BytesProcessed),
                    Format.FileSize(ts.BytesDesired),
                    ts.Percent,
                    Format.BytesPerSecond(ts.Rate));
                  // Percent is a fraction, as the {2:0%} format shows, so the key is thousandths:
                  // 0.4567 gives 456.
                  rate = new Comparers.NamedNum(sz, (long)(1000d * ts.Percent));
                }
              }
              catch (Exception)
              {
                // Any failure reading the stats caches an empty cell with key 0 until the row is
                // next marked dirty.
                rate = new Comparers.NamedNum("",0L);
              }
            }
            Val = rate;
            return true;
          default:
            return base.FieldGet(FieldName, out Val);
        }
      }
    }
    #endregion

    public ConnectionsPage()
      : base("Connections", Images.PageIcons.LargeImageList.Images[3])
    {
      InitializeComponent();

      ColumnHeaderResourceName = "ConnectionsPage.xml";
      // Owner drawing of sub items lets lv_DrawSubItem paint the progress bar column.
      lv.OwnerDrawSubItem = true;
      lv.DrawSubItem += lv_DrawSubItem;
    }

    protected override void ActivateFirstTime()
    {
      base.ActivateFirstTime ();
      // Groups are turned on only where supported; PopulateListing assigns groups only while
      // ShowGroups is true.
      if (lv.GroupsSupport)
        lv.ShowGroups = true;
      lv.SmallImageList = new ImageList();
      lv.SmallImageList.ImageSize = new Size(16, 16);
      // Adding in this order gives the App, Downloads, Uploads and P2P indexes 0 to 3.
      foreach (string resname in new string[]{
                                               "Images.Connections.App.ico",
                                               "Images.Connections.Downloads.ico",
                                               "Images.Connections.Uploads.ico",
                                               "Images.Connections.Network.ico"})
      {
        Icon i = new Icon(App.GetEmbeddedResourceAsStream(resname), 16, 16);
        lv.SmallImageList.Images.Add(i);
      }
    }

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose (disposing);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		} 
		#endregion

    private ServentManager serventManager
    {
      get { return App.Instance.serventManager; }
    }

    private bool IsSemiActive(Connection c)
    {
      return c.state == Connection.State.DownloadInProgress ||
        c.state == Connection.State.UploadInProgress;
    }

    public void GetConnectionCountByType(
      out int downloads, 
      out int uploads,
      out int network)
    {
      downloads = uploads = network = 0;
      // Counts go by runtime class: ConnectionDownload counts as downloads and ConnectionWebserver
      // as uploads. Everything else counts as network, whatever its c.type.
      foreach (Connection c in serventManager.GetConnections(null))
      {
        if (OnlyShowActiveConnections && !IsSemiActive(c))
          continue;
        if (c is ConnectionDownload)
          downloads++;
        else if (c is ConnectionWebserver)
          uploads++;
        else
          network++;
      }
    }

    protected override void PopulateListing()
    {
      base.PopulateListing();
      // While paused, the base population still runs, but no rows are touched or added.
      if (GUIPaused)
        return;
      int now = Environment.TickCount;
      IDictionary itemsByTag = lv.ItemsByTag;
      try
      {
        foreach (Connection c in serventManager.GetConnections(null))
        {
          if (OnlyShowActiveConnections && !IsSemiActive(c))
            continue;
          ConnectionItem i;
          // Rows are keyed by the Connection itself, because ConnectionItem sets Tag to it.
          if (itemsByTag.Contains(c))
          {
            i = (ConnectionItem)itemsByTag[c];
            i.Dirty = true;
          }
          else
          {
            i = new ConnectionItem(c);
            if (lv.ShowGroups)
            {
              if (!GroupsByHeader.Contains(c.type))
              {
                // The group header text is the enum member name.
                GroupsByHeader[c.type] = new ListViewGroup(c.type.ToString());
                lv.Groups.Add((ListViewGroup)GroupsByHeader[c.type]);
              }
              i.Group = (ListViewGroup)GroupsByHeader[c.type];
            }
            NewItemList.Add(i);
          }
          i.TouchToken = now;
        }
        lv.Update(NewItemList, null, now);
      }
      finally
      {
        NewItemList.Clear();
      }
    }

    protected override void OnDeleteDesired()
    {
      base.OnDeleteDesired();
      // Gnutella network links are closed with a Bye carrying the UserRequest code; every other
      // connection gets a plain Close.
      foreach (ConnectionItem ci in lv.SelectedItems)
        if (ci.c is ConnectionGnutellaGnet)
          ((ConnectionGnutellaGnet) ci.c).CloseBye(new Bye(Bye.Codes.UserRequest, "EndUser Request"));
        else
          ci.c.Close("EndUser Request");
    }

    [Task("Page Tasks")]
    public bool AutoConnect
    {
      [DebuggerStepThrough] get { return serventManager.AutoConnect; }
      [DebuggerStepThrough] set { serventManager.AutoConnect = value; }
    }

    [Task("Item Tasks", "Close connections", "AreItemsSelected")]
    public void CloseConnections()
    {
      OnDeleteDesired();
    }

    [Task("Item Tasks", "Connect to host...", null)]
    public void ConnectToHost()
    {
      SimpleTextboxDialog stbd = new SimpleTextboxDialog();
      stbd.Init("Connect to host...", "The address of the remote host", this.GUIHost);
      stbd.ShowDialog(App.Instance);
      // Only a confirmed dialog stores the text and starts a connect.
      if (stbd.CloseState == Ternary.True)
      {
        this.GUIHost = stbd.textBox.Text;
        this.buttonConnect_Click(this, System.EventArgs.Empty);
      }
    }

    protected void buttonConnect_Click(object sender, System.EventArgs e)
    {
      DebugMessages.Assert(!InvokeRequired);
      try
      {
        string host = this.GUIHost;
        // "host:1234" splits into "host" and port 1234, while text without a colon keeps port
        // 6346. A port that is not a number or is over 65535 makes ToUInt16 throw, which the catch
        // publishes.
        int portidx = host.IndexOf(':');
        ushort port = 6346;
        if (portidx >= 0)
        {
          port = Convert.ToUInt16(host.Substring(portidx + 1));
          host = host.Substring(0, portidx);
        }
        DebugMessages.WriteLine("Connect to {0}:{1}", host, port);
        // Only the first ServentGnutella is asked to connect; with none present, nothing happens.
        foreach (IServent servent in serventManager.servents)
          if (servent is ServentGnutella)
          {
            ((ServentGnutella)servent).Connect(host, port);
            break;
          }
      }
      catch (Exception Ex)
      {
        ExceptionManager.Publish(Ex);
        this.GUIHost = "";
      } 
    }

    #region lv_DrawSubItem
    private readonly DrawSubItemProgressBarOptions ProgressBarOptions = new DrawSubItemProgressBarOptions();
    private void lv_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
    {
      ColumnHeader ch = lv.Columns[e.ColumnIndex];
      string fieldname = ColumnHeaderIfa.GetFieldName(ch);
      // Only the "Progress Bar" column is painted here.
      if (fieldname != "Progress Bar")
        return;
      ConnectionItem ci = (ConnectionItem)e.Item;
      Connection.TransferStats ts = ci.c.GetTransferStats();
      // The single highlight covers bytes 0 to BytesProcessed. Without stats there are no
      // highlights and the total passed is 0.
      IList highlights = ts != null ? new object[] {
                                                     new Region1D(0L, ts.BytesProcessed) } 
        : Stuff.Empty.listEmpty;
      // The options object is shared by all rows, so this text is reset for each row before
      // drawing.
      ProgressBarOptions.Size0Text = ci.c.type == Connection.Type.Upload || ci.c.type == Connection.Type.Download ? "???" : "N/A";
      DrawSubItemProgressBar(lv, e, highlights,
        ts == null ? 0L : ts.BytesDesired,
        ProgressBarOptions);
    }
    #endregion
	}
}
