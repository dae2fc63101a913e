/*
 * Shows the servent manager's connections in a refreshable listing tab and lets the user connect,
 * disconnect and inspect them. Each refresh runs PopulateAProc, which wraps each connection in a
 * ConnectionItem found again by its connection object, then lets the container add new rows, drop
 * untouched ones and redraw changed ones. ConnectionItem.GetField turns a column name into the
 * value shown and sorted. The context menu binds Pause, Show Active Only and Auto Connect to this
 * page's public properties by name, so renaming those properties breaks the menu. Connecting goes
 * through GUIHost, which the dialog fills before it calls the connect handler.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using CalleLix.ZALDETOR;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.Swapper.P2PStack;
using CalleLix.ZALDETOR.Forms;

namespace CalleLix.Swapper.Swapper
{
	public class ConnectionTabPage : TabPageListing
	{
		/// <summary>
		/// Host text for the next connect, as "host" or "host:port"; it is reset to empty when a
		/// connect attempt throws.
		/// </summary>
		public string GUIHost = "";
    /// <summary>
    /// Bound by name to the Pause menu item; while true, refreshes leave the rows as they are.
    /// </summary>
    public bool GUIPaused = false;
		public bool GUIShowActiveOnly;

		private ServentManager serventManager { get { return App.Instance.serventManager; } }

		private System.ComponentModel.IContainer components = null;

		public ConnectionTabPage() {
			InitializeComponent();
			InitListing("Connections.xml","Host ASC");
		}

		protected void buttonConnect_Click(object sender, System.EventArgs e)
		{
			DebugMessages.Assert(!this.InvokeRequired);
			try
			{
				string host = GUIHost;
				int p = host.IndexOf(':');
				ushort port = 6346;
				if (p >= 0) {
					port = Convert.ToUInt16(host.Substring(p+1));
					host = host.Substring(0,p);
				}
				DebugMessages.WriteLine("Connect to {0}:{1}",host,port);

				// A host of the form "vp=text" with port 0, such as "vp=abc:0", opens no
				// connection; it stores "abc" as the view permissions setting instead.
				if (host.StartsWith("vp=") && port == 0)  {
					App.Instance.SettingsViewPermissions = host.Substring(3);
				} else {
					// Only the first Gnutella servent in the manager is asked to connect; if there
					// is none, nothing happens.
					foreach (IServent servent in serventManager.servents)
					{
						if (servent is ServentGnutella)
						{
							((ServentGnutella)servent).Connect(host,port);
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionManager.Publish(ex);
				GUIHost = "";
			}
		}

    private void ConnectToHost(object sender, EventArgs e)
    {
      SimpleTextboxDialog stb = new SimpleTextboxDialog();
      stb.Init("Connect to host...", "The address of the remote host", GUIHost);
      stb.ShowDialog(App.Instance);
      // The connect runs only when the dialog closed with Yes, and the typed text replaces GUIHost
      // first so the handler reads it.
      if (stb.CloseState == Ternary.Yes)
      {
        GUIHost = stb.textBox.Text;
        buttonConnect_Click(sender, e);
      }
    }

		protected override ContextMenu CreateContextMenu()
		{
			int cnt = this.guicontainer.SelectedItemsCount;

			ContextMenu cm = new ContextMenu();
			// Disconnect and Info are enabled only while at least one row is selected.
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Disconnect", this.buttonDisconnect_Click, Images.Delete, cnt > 0));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Info", this.buttonInfo_Click, Images.Info, cnt > 0));
      cm.MenuItems.Add(new MenuItem2("-"));
      // These toggle items name a bool property on this page, which the helper reads for the check
      // mark and flips on click.
      cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Auto Connect", this, "GUIAutoConnect"));
      cm.MenuItems.Add(new MenuItem2("Connect to host...", ConnectToHost));
			cm.MenuItems.Add(new MenuItem2("-"));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Pause", this, "GUIPaused", Images.Pause));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Show Active Only", this, "GUIShowActiveOnly"));
			cm.MenuItems.Add(CreateContextChooseDetails());

			return cm;
		}

		/// <summary>
		/// Rows for the manager's connections, all stamped with one tick, so rows left unstamped
		/// belong to connections that are gone and are removed. Show Active Only keeps the
		/// Requested and Open connections, as the status bar counts them. While paused the rows
		/// stay as they are.
		/// </summary>
		protected override void PopulateAProc(GUIContainer gc, object UserData)
		{
			base.PopulateAProc(gc, UserData);
			if (GUIPaused) return;
			ArrayList colNew = null;
			ArrayList colDirtyItems = null;
			// One tick value marks every row seen in this pass; rows still holding an older value
			// are the ones FindUntouchedItems returns for removal.
			int tcTouch = Environment.TickCount;
			foreach (Connection c in serventManager.GetConnections(null))
			{
				if (GUIShowActiveOnly && Connection.State.Requested != c.state && Connection.State.Open != c.state) continue;
				// Items are looked up by their connection; a miss means the connection is new in
				// this pass and gets a fresh row.
				ConnectionItem i = (ConnectionItem)Stuff.DictionaryFind(ItemUserDataMap, c, null);
				if (null == i)
				{
					i = new ConnectionItem(lvc, (object[])lvc.NewRow(), c);
					Stuff.ArrayListAdd(ref colNew, i);
				}
				i.SetRow(ListingItems);
				i.tcTouch = tcTouch;
				// Only items already shown in a list view are queued for redraw; new ones are
				// drawn when they are added.
				if (i.Dirty && i.ListView != null) Stuff.ArrayListAdd(ref colDirtyItems, i);
			}
			if (guicontainer.AddRemove(colNew, guicontainer.FindUntouchedItems(tcTouch), colDirtyItems))
			{
				// The item lookup map is discarded whenever AddRemove reports true.
				ItemUserDataMap = null;
			}
		}

		protected string GetTextFromSelectedItems(ICollection colSelected)
		{
			StringBuilder sb = new StringBuilder();
			try
			{
				// A failure on any item is published, and the text gathered up to that point is
				// still returned.
				foreach (ConnectionItem ci in colSelected)
				{
					sb.AppendFormat("{0}\n", ci.c.ToString(true));
					sb.Append("==========================\n\n");
				}
			} catch (Exception ex) { ExceptionManager.Publish(ex); }
			return sb.ToString();
		}

		protected override void OnSelectionChanged(ICollection colSelected)
		{
			base.OnSelectionChanged (colSelected);
			this.InfoSetText(GetTextFromSelectedItems(colSelected));
		}

		protected void buttonInfo_Click(object sender, System.EventArgs e)
		{
			DebugMessages.Assert(!this.InvokeRequired);
			TextPopup.Create(App.Instance,"Connection Info",GetTextFromSelectedItems(this.lvc.lv.SelectedItems),true,true);
		}


		protected override void OnDeleteDesired(ICollection colSelected)
		{
			if (colSelected == null || colSelected.Count == 0)
			{
				return;
			}
			DebugMessages.Assert(!this.InvokeRequired);
			foreach (ConnectionItem ci in colSelected)
			{
				// Gnet connections are closed with a Bye carrying the normal-shutdown code; every
				// other kind is closed with a plain reason text.
				if (ci.c is ConnectionGnutellaGnet)
				{
					((ConnectionGnutellaGnet)ci.c).CloseBye(new Bye(Bye.Codes.NormalShutdown,"EndUser Request"));
				}
				else
				{
					ci.c.Close("EndUser Request");
				}
			}
		}
		protected void buttonDisconnect_Click(object sender, System.EventArgs e)
		{
			OnDeleteDesired(this.lvc.lv.SelectedItems);
		}

		public bool GUIAutoConnect
		{
			get { return serventManager.AutoConnect; }
			set
			{
				// Writes to the manager only on a real change, so setting the current value does
				// nothing.
				if (value != GUIAutoConnect)
				{
					serventManager.AutoConnect = value;
				}
			}
		}

		private void checkBoxConnectionAutoConnect_CheckedChanged(object sender, System.EventArgs e)
		{
			DebugMessages.Assert(!this.InvokeRequired);
			GUIAutoConnect = ((CheckBox)sender).Checked;
		}

		protected override void Dispose( bool disposing )
		{
			if(disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// listView
			// 
			this.listView.Size = new System.Drawing.Size(640, 416);
			// 
			// ConnectionTabPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] { this.listView });
			this.Name = "ConnectionTabPage";
			this.Size = new System.Drawing.Size(640, 416);
			this.ResumeLayout(false);
		}

		protected class ConnectionItem : TabPageListing.DetailedViewItem
		{
			public Connection c { get { return (Connection)base.UserData; } }

			public ConnectionItem(ListViewContainer lvc, object[] dr, Connection c) : base(lvc,dr,null,c) { }

			/// <summary>
			/// Field-name-to-column map shared by every item.
			/// </summary>
			static class d
			{
				public static Hashtable ax;
			}

			public override object GetField(string FieldName)
			{
				// The map is built on first use and then reused; a null or unknown field name
				// yields null.
				if (d.ax == null)
				{
					Hashtable h = new Hashtable(20,0.5f);
					h.Add("Host",0);
					h.Add("C#",1);
					h.Add("S#",2);
					h.Add("State",3);
					h.Add("Type",4);
					h.Add("Time",5);
					h.Add("Rate",6);
					h.Add("Agent",7);
					h.Add("Message",8);
					d.ax = h;
				}

				if (FieldName == null)
				{
					return null;
				}
				object index = d.ax[FieldName];
				if (index == null)
				{
					return null;
				}
				switch ((int)index)
				{
					case 0:
						// The readable remote ID is cut at ":" for unsolicited connections and at
						// ":6346" otherwise, then wrapped so the column sorts as hosts.
						return new ZALDETOR.Comparers.HostStruct(Stuff.StringLeft(c.RemoteMachineServiceIDReadable,c.origin==Connection.Origin.Unsolicited ? ":" : ":6346",false));
					case 1:
						return c.ID;
					case 2:
						return c.servent.ID;
					case 3:
						return string.Format("{0}",c.state);
					case 4:
						return string.Format("{0}/{1}",c.type,c.origin);
					case 5:
						TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - c.dtCreated.Ticks);
						// The text shows the age since creation, but the sort key is the negated
						// connection ID, so the column sorts by ID in reverse rather than by the
						// displayed age.
						return new ZALDETOR.Comparers.NamedNum(string.Format("{0}",Format.TimeSpan(ts,false,null)),-c.ID);
					case 6:
            try
            {
							Connection.TransferStats states = c.GetTransferStats();
							if (states != null)
							{
                string s = string.Format("{0}/{1} ({2:0%}) {3}", Format.FileSize(states.BytesProcessed), Format.FileSize(states.BytesDesired),
									states.Percent, Format.BytesPerSecond(states.Rate));

								// The sort key is the done fraction times 1000, so a transfer at
								// 0.25 sorts as 250.
								return new ZALDETOR.Comparers.NamedNum(s,(long)(1000*states.Percent));
							}
						}
            catch (Exception) { }
						// Missing stats, or any failure while reading them, give an empty cell
						// that sorts as 0.
						return new ZALDETOR.Comparers.NamedNum("",0);
					case 7:
            string ua = c.UserAgent;
						if (Stuff.StringHasNoData(ua))
            {
              ua = "None Given";
            }
						return ua;
					case 8:
						return c.Message;
				}
				return null;
			}
		}

	}
}
