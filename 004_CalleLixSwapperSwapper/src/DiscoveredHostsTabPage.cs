/*
 * A tab page that lists the hosts the servent manager has discovered, one row per Pong, with
 * columns for host, shared files, shared KBytes, source and extensions. The list is rebuilt
 * whenever the tab is activated or Refresh is chosen, and it is not updated on a timer. A
 * right-click menu works on the selected rows: Browse queues browse downloads for the hosts that
 * share files, and Connect opens connections through the first Gnutella servent found.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

using Microsoft.ApplicationBlocks.ExceptionManagement;

using CalleLix.ZALDETOR;
using static CalleLix.ZALDETOR.Comparers;
using CalleLix.ZALDETOR.Forms;
using static CalleLix.ZALDETOR.Forms.GUIContainer;
using CalleLix.Swapper.P2PStack;

namespace CalleLix.Swapper.Swapper
{
  public class DiscoveredHostsTabPage : TabPageListing
	{
    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

    public DiscoveredHostsTabPage()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
      //
      // Map out our columns
      //
			TableColumn[] cols = new TableColumn[]{
				new TableColumn("Host", typeof(HostStruct), 200),
				new TableColumn("Shared Files", typeof(int), 100),
				new TableColumn("Shared KBytes", typeof(int), 100),
				new TableColumn("Source", typeof(string), 120),
        new TableColumn("Extensions", typeof(string), 300)
			};
			SetColumns(cols, 0);
			// Rows start sorted by the Host column in ascending order.
			SetDefaultSort("Host ASC");
		}

		/// <summary>
		/// The list is refilled every time the tab becomes active, so it shows the discovered hosts
		/// as they are at that moment.
		/// </summary>
		protected override void Activate2()
		{
			base.Activate2();
			Populate();
		}

		/// <summary>
		/// This is left empty, so rows change only on activation or Refresh.
		/// </summary>
		public override void PeriodicUpdate()
		{
		}

    protected override ContextMenu CreateContextMenu()
    {
      var selecteds = listView.SelectedItems;
      var canBrowse=false;
      // Browse is enabled as soon as one selected host reports at least one shared file; the loop
      // stops at that first match.
      foreach(HostItem hi in selecteds) {
        if (hi.p.NumSharedFiles>0) {
          canBrowse=true;
          break;
        }
      }
      var cm=new ContextMenu();
        cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Browse", new EventHandler(buttonBrowse_Click), Images.Browse, canBrowse));
        // Connect needs at least one selected row, and Refresh is always available.
        cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Connect", new EventHandler(buttonConnect_Click), null, 0<selecteds.Count));
        cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Refresh", new EventHandler(buttonRefresh_Click), Images.Refresh, true));
      return cm;
    }

        protected void buttonRefresh_Click(object sender, System.EventArgs e)
		{
            DebugMessages.Assert(!InvokeRequired);
            Populate();
		}

        protected void buttonBrowse_Click(object sender, System.EventArgs e)
		{
			DebugMessages.Assert(!InvokeRequired);
      var al = new ArrayList();
      // Selected hosts that report zero shared files are skipped, so the array passed on may be
      // shorter than the selection, or empty.
      foreach (HostItem hi in lvc.lv.SelectedItems)
      {
        if (hi.p.NumSharedFiles>0)
        {
          al.Add(hi.p.IPEndPoint);
        }
      }
      BrowseHosts((IPEndPoint[]) al.ToArray(typeof(IPEndPoint)));
    }

    /// <summary>
    /// Queues one browse download per endpoint, then saves the download list once and tells the
    /// user how many hosts were queued; an empty array shows the error box instead.
    /// </summary>
    public static void BrowseHosts(IPEndPoint[] gnutellaHostsToBrowse)
    {
      var n = 0;
      foreach(var ipep in gnutellaHostsToBrowse) {
	      App.Instance.serventManager.fs.DownloadBrowseHost(ipep);
	      n++;
      }
      if (0<n) {
	      // The save runs once, after all hosts are queued, and only when at least one was queued.
	      App.Instance.serventDownloads.Save(true);
	      const string msg = "{0} servers are queued to have their contents browsed.\r\nWhen the content from any server becomes available, \r\nit will appear as a new server in the servers tree.";
	      MessageBox.Show(App.Instance, string.Format(msg, n), "Browse in progress...", MessageBoxButtons.OK, MessageBoxIcon.Information);
      } else {
	      const string msg="None of the servers you have chosen to browse support this feature at this given time.";
	      MessageBox.Show(App.Instance, string.Format(msg, n), "Browse not available.", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    protected override void PopulateAProc(GUIContainer gc, object UserData)
    {
      var p=App.Instance.serventManager.GetDiscoveredHosts();
      var a=new ArrayList(p.Count);
      // The view is cleared before rebuilding so that refreshed rows replace the old ones instead
      // of piling up next to them.
      listView.Items.Clear();
      foreach(Pong x in p)
	      a.Add(new HostItem(lvc, lvc.NewRow(), x));
      lvc.AddRemove(a, null);
   }

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if( disposing )
      {
        if(components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

    private class HostItem : ListViewContainer.Item
    {
	    /// <summary>
	    /// Returns the Pong handed to the base constructor as UserData.
	    /// </summary>
	    public Pong p
	    {
		    get
		    {
			    return (Pong)UserData;
		    }
	    }

	    public HostItem(ListViewContainer lvc, object[] dr, Pong p)
		    : base(lvc, dr, p)
	    {
		    // The host name is passed through Stuff.StringLeft with ":6346" before being wrapped
		    // in the HostStruct type the first column was declared with.
		    dr[0]=new HostStruct(Stuff.StringLeft(p.HostName, ":6346", false));
		    dr[1]=p.NumSharedFiles;
		    dr[2]=p.NumSharedKBytes;
		    dr[3]=p.Source;
        // The extension list is shown as the one-line summary text from
        // ExtensionBase.PrintSummary.
        dr[4]=P2PStack.Extensions.ExtensionBase.PrintSummary(p.Extensions);
	    }
    }

    #region Component Designer generated code
    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.SuspendLayout();
      //
      // listView
      //
      this.listView.Size = new System.Drawing.Size(528, 516);
      //
      // DiscoveredHostsTabPage
      //
      this.Controls.AddRange(new System.Windows.Forms.Control[] {this.listView});
      this.Name = "DiscoveredHostsTabPage";
      this.Size = new System.Drawing.Size(782, 546);
      this.ResumeLayout(false);
    }
    #endregion

    private void buttonConnect_Click(object sender, System.EventArgs e)
    {
	    DebugMessages.Assert(!InvokeRequired);
	    try
	    {
    		// Only the first Gnutella servent in the manager's list is used; if there is none,
    		// Connect does nothing.
    		ServentGnutella sg=null;
        foreach (IServent se in App.Instance.serventManager.servents)
        {
          if (se is ServentGnutella) {
  				  sg=(ServentGnutella)se;
            break;
          }
        }
        if (null!=sg) {
          foreach(HostItem i in lvc.lv.SelectedItems) {
            var ipep=i.p.IPEndPoint;
            DebugMessages.WriteLine("Connect to {0}", Format.Host(ipep));
  				  sg.Connect(ipep);
          }
        }
      }
	    catch(Exception exp)
	    {
        ExceptionManager.Publish(exp);
      }
    }
  }
}
