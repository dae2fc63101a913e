/*
 * Shows the downloads in progress as a list tab with an HTML info panel and a drawn progress bar
 * per row. Init supplies the FileSystem, and fs stays null until then. PopulateAProc walks the
 * pending transfers and finds or creates one DownloadItem row per visible, non-aborted transfer.
 * It refreshes each row's counters and hands added, untouched and selected rows to the container
 * in one AddRemove call. Aborted transfers are remembered by hash code, so they stay hidden from
 * both the list and the empty-list check. Completion events are moved to the UI thread and then
 * raise a beep, flash and popup, depending on the Vs flags.
 */
using System;
using System.Drawing;
using System.Collections;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using System.Web;
using Microsoft.ApplicationBlocks.ExceptionManagement;

using Transfer = CalleLix.Swapper.P2PStack.TransferStuff.Transfer;
using Span = CalleLix.Swapper.P2PStack.TransferStuff.Span;
using Hit = CalleLix.Swapper.P2PStack.TransferStuff.Hit;
using Connection = CalleLix.Swapper.P2PStack.Connection;

using DebugMessages = CalleLix.ZALDETOR.DebugMessages;
using Format = CalleLix.ZALDETOR.Format;
using ListView2 = CalleLix.ZALDETOR.Forms.ListView2;
using Forms = CalleLix.ZALDETOR.Forms;
using MenuItem2 = CalleLix.ZALDETOR.Forms.MenuItem2;
using GUIStuff = CalleLix.ZALDETOR.Forms.GUIStuff;
using MsnStyleWindow = CalleLix.ZALDETOR.Forms.MsnStyleWindow;
using ListViewContainer = CalleLix.ZALDETOR.Forms.ListViewContainer;

namespace CalleLix.Swapper.Swapper
{
	public class DownloadsTabPage : TabPageListingWithInfo
	{
		/// <summary>
		/// Display settings for this page. The const flags are fixed at compile time, while the
		/// static ones can be changed at runtime. SuspendedColor is the text colour that the
		/// Suspended setter applies to suspended rows.
		/// </summary>
		public sealed class Vs
		{
			public const bool SolidProgressBar = true;
			public const bool DisplayPercentInBar = false;
			public const bool BorderAroundProgressBar = true;
			public static bool BeepOnDownloadComplete = true;
			public static bool FlashOnDownloadComplete = true;
			public static bool PopupOnDownloadComplete = true;

			public static System.Drawing.Color SuspendedColor = SystemColors.GrayText;
		}


		private CalleLix.Swapper.P2PStack.FileSystem fs;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private Container components = null;


		public bool SwitchToPageOnAction = true;

		/// <summary>
		/// The label shown when the list is empty gets its own context menu with Download URL, so
		/// that action is reachable with no rows. PaintSubitemNoticesRequested plus the
		/// PaintSubitem handler route cell painting through PaintSubitem, which draws the progress
		/// bar column.
		/// </summary>
		public DownloadsTabPage()
		{
			this.InitializeComponent();

			labelNoListing.ContextMenu = new ContextMenu();
			labelNoListing.ContextMenu.MenuItems.Add(new MenuItem("Download URL...",
				new EventHandler(this.SelectUrlToDownload)));
			labelNoListing.Text = "There are no downloads in progress.  \r\nTo intiate a new download, \r\nselect a file from the search page and press the Download button.";
			InitListing("Downloads.xml", "Name ASC");

			listView.SmallImageList = GUIStuff.MimeImageListSmall;
			listView.LargeImageList = GUIStuff.MimeImageListLarge;
			listView.PaintSubitemNoticesRequested = true;
			listView.PaintSubitem += new ListView2.PaintSubitemEventHandler(this.PaintSubitem);
		}

		#region Item Operations
		/// <summary>
		/// Setting Suspended saves the transfer's flag when it changes. Closing every download
		/// connection bound to the same transfer then stops data flow now, not only on the next
		/// connect attempt.
		/// </summary>
		protected void Suspend(object sender, EventArgs e)
		{
			foreach (DownloadItem i in listView.SelectedItems)
			{
				i.Suspended = true;
				i.Dirty = true;
				foreach (P2PStack.ConnectionDownload cd in App.Instance.serventManager.GetConnections(typeof(P2PStack.ConnectionDownload)))
				{
					if (cd.transfer == i.t)
					{
						cd.Close("User request to suspend.");
					}
				}
			}
		}
		/// <summary>
		/// After clearing the flag it calls ClearTimeouts, so the resumed transfers' sources are
		/// eligible for an immediate retry.
		/// </summary>
		protected void Resume(object sender, EventArgs e)
		{
			foreach (DownloadItem i in listView.SelectedItems)
			{
				i.Suspended = false;
				i.Dirty = true;
			}
			ClearTimeouts(sender, e);
		}
		/// <summary>
		/// Zeroing both retry-timing fields on every hit of the selected transfers removes any wait
		/// before reconnecting. WatermarkTickle is then called on the download servent.
		/// </summary>
		protected void ClearTimeouts(object sender, EventArgs e)
		{
			foreach (DownloadItem i in listView.SelectedItems)
			{
				foreach (Hit h in i.t.Hits)
				{
					h.tcEarliestPossibleRetryAttempt = 0;
					h.tcLastConnectAttempt = 0;
				}
			}
			App.Instance.serventDownloads.WatermarkTickle();
		}
		#endregion

		/// <summary>
		/// Items are enabled from counts over the selection. protectedCnt counts items without the
		/// Protected flag, so Abort is enabled only if at least one item can be aborted. Example:
		/// with 3 items selected and 1 suspended, Suspend is enabled (1 &lt; 3) and so is Resume (0
		/// &lt; 1).
		/// </summary>
		protected override System.Windows.Forms.ContextMenu CreateContextMenu()
		{
			int cnt = 0;
			int protectedCnt = 0;
			int suspended = 0;
			foreach (DownloadItem i in listView.SelectedItems)
			{
				suspended += i.Suspended ? 1 : 0;
				cnt++;
				protectedCnt += ZALDETOR.Stuff.FlagAny(i.t.DownloadAttributes, CalleLix.Swapper.P2PStack.Interfaces.DownloadAttributes.Protected) ? 0 : 1;
			}

			ContextMenu cm = new ContextMenu();
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Open",
				new EventHandler(this.buttonOpen_Click), Images.Play, (0 < cnt)));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Abort",
				new EventHandler(this.buttonDelete_Click), Images.Delete, (0 < protectedCnt)));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Suspend",
				new EventHandler(this.Suspend), Images.Pause, (0 < cnt && suspended < cnt)));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Resume",
				new EventHandler(this.Resume), Images.Forward, (0 < cnt && 0 < suspended)));
			cm.MenuItems.Add(ContextMenuHelpers.CreateItem("Retry",
				new EventHandler(this.ClearTimeouts), Images.Redo, (0 < cnt)));
			cm.MenuItems.Add(new MenuItem2("-"));
			cm.MenuItems.Add(new MenuItem2("Download URL...",
				new EventHandler(this.SelectUrlToDownload)));
			cm.MenuItems.Add(new MenuItem2("-"));
			cm.MenuItems.Add(this.CreateContextChooseDetails());
			cm.MenuItems.Add(CreateContextViewMenu());
			return cm;
		}

		/// <summary>
		/// Nothing happens unless the dialog's CloseState is True. Malformed text makes new Uri
		/// throw, and any exception from creating the source or starting the download is logged and
		/// reported with the entered URL. The out flag from Download is discarded.
		/// </summary>
		protected void SelectUrlToDownload(object sender, System.EventArgs args)
		{
			ZALDETOR.Forms.SimpleTextboxDialog d = new CalleLix.ZALDETOR.Forms.SimpleTextboxDialog();
			d.Init("Download URL...", "Enter a URL to download", "http://");
			d.ShowDialog(App.Instance);
			if (d.CloseState != ZALDETOR.Ternary.True) return;
			string url = d.textBox.Text;
			try
			{
				fs.Download(P2PStack.FileSourceHelpers.Create(new Uri(url)), P2PStack.Interfaces.DownloadAttributes.None, out bool dummy);
			}
			catch (Exception e)
			{
				DebugMessages.WriteLine(e);
				MessageBox.Show(App.Instance, string.Format("There was a problem with the specified url\n{0}\nPlease correct and try again.", url), "Download not initiated", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Stores the file system, subscribes to its DownloadComplete event and refreshes the text.
		/// Code that reads fs depends on this having run.
		/// </summary>
		public void Init(CalleLix.Swapper.P2PStack.FileSystem fs)
		{
			this.fs = fs;
			this.fs.DownloadComplete += new Transfer.TransferEventHandler(this.DownloadFinished);
			SetText();
		}

		/// <summary>
		/// The event can be raised off the UI thread. In that case the handler re-posts itself with
		/// the same arguments through BeginInvoke and returns, so the rest always runs on the UI
		/// thread.
		/// </summary>
		private void DownloadFinished(object sender, Transfer.TransferEventArgs e)
		{
			if (App.Instance.InvokeRequired)
			{
				App.Instance.BeginInvoke(new CalleLix.Swapper.P2PStack.TransferStuff.Transfer.TransferEventHandler(this.DownloadFinished), sender, e);
				return;
			}

			foreach(Transfer t in e.Transfers)
			{
				// Only transfers with Purpose.None and without the Invisible flag notify. Each one
				// that qualifies refreshes the page and raises its own sound, flash and popup, so
				// several completions in one event give several popups.
				if(t.purpose == Transfer.Purpose.None && 0 == (t.DownloadAttributes & CalleLix.Swapper.P2PStack.Interfaces.DownloadAttributes.Invisible))
				{
					CalleLix.ZALDETOR.DebugMessages.WriteLine("Download completed {0}", t.Name);
					SetText();
					Populate();

					if(Vs.BeepOnDownloadComplete)
					{
						// Uses the sound file when it exists. Otherwise it falls back to the
						// system beep, which is skipped on Unix.
						string fn = @"c:\windows\media\notify.wav";
						if(File.Exists(fn))
						{
							CalleLix.ZALDETOR.Feedback.PlaySound(fn, CalleLix.ZALDETOR.Feedback.PlaySoundOptions.SND_FILENAME | CalleLix.ZALDETOR.Feedback.PlaySoundOptions.SND_ASYNC);
						}
						// MessageBeep is a Windows call; elsewhere there is no beep.
						else if (Environment.OSVersion.Platform != PlatformID.Unix)
						{
							CalleLix.ZALDETOR.Feedback.MessageBeep(CalleLix.ZALDETOR.Feedback.MessageBeepType.Default);
						}
					}
					// FlashWindow is a Windows call; elsewhere the window is not flashed.
					if(Vs.FlashOnDownloadComplete && Environment.OSVersion.Platform != PlatformID.Unix)
					{
						CalleLix.ZALDETOR.Feedback.FlashWindow(App.Instance, false);
					}

					if(Vs.PopupOnDownloadComplete)
					{
						// The banner is an embedded image, made transparent and padded by 8 pixels
						// on each axis. The completed transfer goes into the popup's Tag so
						// msn_Clicked can open it.
						Image i = Image.FromStream(App.GetEmbeddedResourceAsStream("Images.Caption.png"));
						ZALDETOR.Forms.GUIStuff.MakeTransparent(i);
						PictureBox pb = new PictureBox();
						pb.Image = i;
						pb.BackColor = Color.White;
						pb.Height = i.Height + 8;
						pb.Width = i.Width + 8;
					
						pb.Dock = DockStyle.Top;
						pb.SizeMode = PictureBoxSizeMode.CenterImage;

						MsnStyleWindow msn = new MsnStyleWindow("Download Complete", string.Format("Click here to open: {0}", Path.GetFileName(t.Name)));
						msn.Banner = pb;
						msn.Tag = t;
						msn.BodyClicked += new EventHandler(this.msn_Clicked);
						msn.TitleClicked += new EventHandler(this.msn_Clicked);
						CalleLix.ZALDETOR.Forms.TaskbarPopup.Show(msn);
					}
				}
			}
		}

		/// <summary>
		/// Clicking the popup's body or title reads back the Transfer stored in Tag by
		/// DownloadFinished. It casts it to ILocalFileSource and passes it as a one-element array
		/// to OpenFiles.
		/// </summary>
		private void msn_Clicked(object sender, EventArgs e)
		{
			Form msn = sender as Form;
			P2PStack.Interfaces.ILocalFileSource fs = (P2PStack.Interfaces.ILocalFileSource)msn.Tag;
			App.Instance.OpenFiles(new P2PStack.Interfaces.ILocalFileSource[] { fs });
		}

		/// <summary>
		/// Shows or hides the empty-list label only when the active state changes. cntActive is
		/// only ever 0 or 1 because the loop breaks at the first hit. Example: last 1, now 0 shows
		/// the label; last 0, now 1 hides it; last 1, now 1 changes nothing.
		/// </summary>
		protected override void SetText2()
		{
			int cntActive = 0;
			foreach(Transfer t in fs.PendingItems)
			{
				if(t.State == P2PStack.Interfaces.FileSourceState.Incomplete && !htAbortedTransferHashCodes.Contains(t.GetHashCode()))
				{
					cntActive++;
					// Stops at the first incomplete transfer, because only zero versus nonzero
					// matters here.
					break;
				}
			}
			if(0==cntActive && 0 != SetText2LastCnt) LabelNoListingShown = true;
			else if(0 < cntActive && 1 > SetText2LastCnt) LabelNoListingShown = false;
			SetText2LastCnt = cntActive;
		}
		/// <summary>
		/// Starts at -1 so that the first call always sets the label, whether it finds 0 or 1.
		/// </summary>
		private int SetText2LastCnt = -1;

		/// <summary>
		/// Keys are Transfer.GetHashCode values of aborted transfers. Both the population pass and
		/// the empty-list check skip any transfer whose hash code is present.
		/// </summary>
		protected readonly Hashtable htAbortedTransferHashCodes = new Hashtable();

		/// <summary>
		/// Text is refreshed even when the page is inactive, but rows are only rebuilt while it is
		/// active.
		/// </summary>
		protected override void PopulateAProc(Forms.GUIContainer gc, object UserData)
		{
			base.PopulateAProc(gc, UserData);
			SetText();
			if (!IsActive) return;

			ArrayList alMove = null;
			ArrayList alSelect = null;
			// Every row seen in this pass is stamped with this tick count. FindUntouchedItems(tc)
			// then returns the rows whose transfers are gone, and AddRemove removes them.
			int tc = Environment.TickCount;

			DownloadItem lvi;
			foreach (Transfer t in fs.PendingItems)
			{
				if (!ZALDETOR.Stuff.FlagAny(t.DownloadAttributes, CalleLix.Swapper.P2PStack.Interfaces.DownloadAttributes.Invisible)
					&& !htAbortedTransferHashCodes.Contains(t.GetHashCode()))
				{
					lvi = (DownloadItem)ZALDETOR.Stuff.DictionaryFind(ItemUserDataMap, t, null);
					if (lvi == null)
					{
						// A transfer without a row gets a new DownloadItem on a fresh container
						// row and is queued in alMove for adding.
						lvi = new DownloadItem(lvc, (object[])lvc.NewRow(), t, this);
						ZALDETOR.Stuff.ArrayListAdd(ref alMove, lvi);
					}
					lvi.tcTouch = tc;
					lvi.SetFieldsVariable();
					// Only rows already attached to a ListView go into alSelect. New rows are
					// passed through alMove instead.
					if (null != lvi.ListView) ZALDETOR.Stuff.ArrayListAdd(ref alSelect, lvi);
				}
			}
			// When AddRemove returns true, the transfer-to-row map is set to null.
			if (lvc.AddRemove(alMove, lvc.FindUntouchedItems(tc), alSelect))
			{
				ItemUserDataMap = null;
			}
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if(components!=null)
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
			this.SuspendLayout();
			// 
			// labelNoListing
			// 
			this.labelNoListing.BackColor = System.Drawing.SystemColors.Window;
			// 
			// listView
			// 
			this.listView.Size = new System.Drawing.Size(0, 448);
			this.listView.Click += new System.EventHandler(this.listView_Clicked);
			// 
			// DownloadsTabPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] { this.labelNoListing, this.listView });
			this.Name = "DownloadsTabPage";
			this.Size = new System.Drawing.Size(688, 496);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Must run on the UI thread. For each selected item it writes a file table, a server table
		/// sorted by ComparerHits and the connection log. Section breaks go only between items, not
		/// after the last one.
		/// </summary>
		protected string InfoString()
		{
			DebugMessages.Assert(!InvokeRequired);
			HtmlTextWriter2 s = new HtmlTextWriter2(new StringWriter());
			s.WriteBeginPage();
			ArrayList al = new ArrayList(listView.SelectedItems);
			int cnt = al.Count;
			for(int i=0; i<cnt; i++)
			{
				DownloadItem li = (DownloadItem)al[i];
				CalleLix.Swapper.P2PStack.TransferStuff.Transfer t = li.t;


				s.WriteBeginTable("FileInfo:");
				s.WriteTableRowNameValue("Filename", li.t.Name);
				s.WriteTableRowNameValue("Content-Type", li.t.ContentType);
				s.WriteTableRowNameValue("BytesDownloaded", t.BytesDownloaded);
				s.WriteTableRowNameValue("Size", t.Size);
				s.WriteTableRowNameValue("Attributes", t.DownloadAttributes);
				s.WriteEndTable();
				s.WriteNewline();


				s.WriteBeginTable("Servers:");
				s.WriteTableColumnHeadings("Server", "Vendor", "Attempts", "Push", "Active", "Amt", "Err");
				ArrayList alHits = new ArrayList(t.Hits);
				alHits.Sort(ComparerHits.Instance);
				foreach(Hit h in alHits)
				{
					// The Push column shows the flag alone when false. When true it adds the proxy
					// count, for example True(3) for three push proxies.
					s.WriteTableRow(h.RemoteMachineServiceIDReadable,
						P2PStack.ServentBase.vendors.UserAgentFromVendorCode(h.VendorCode),
						h.AttemptsThisSession,
						string.Format(h.Push ? "{0}({1})" : "{0}", h.Push, h.PushProxies.Length),
						h.ActiveSpans,
						Format.FileSize(h.BytesDownloaded),
						h.Error);
				}
				s.WriteEndTable();
				s.WriteNewline();

				s.WriteBeginTable("Connection Log:");
				s.WriteTableColumnHeadings("Time", "Server", "Message");
				foreach (Connection.CLog l in li.t.SLogs.List())
				{
					s.WriteTableRow(l.dt, l.cRemoteMachineServiceIDReadable, l.Message);
				}
				s.WriteEndTable();
				if(i<cnt-1) s.WriteSectionBreak();
			}
			s.WriteEndPage();
			return s.InnerWriter.ToString();
		}

		/// <summary>
		/// An empty selection removes the info panel. Otherwise the panel is rebuilt from
		/// InfoString for the whole selection.
		/// </summary>
		protected override void OnSelectionChanged(ICollection colSelected)
		{
			base.OnSelectionChanged(colSelected);

			if (0 == colSelected.Count) InfoPanelControl = null;
			else
			{
				InfoSetHtml(InfoString());
			}
		}

		/// <summary>
		/// Re-running the selection handler on every click refreshes the info panel even when the
		/// selection itself has not changed.
		/// </summary>
		protected void listView_Clicked(object sender, System.EventArgs e)
		{
			OnSelectionChanged(listView.SelectedItems);
		}

		/// <summary>
		/// Asks each selected transfer to search for more sources right away.
		/// </summary>
		protected void buttonMoreSources_Click(object sender, System.EventArgs e)
		{
			foreach(DownloadItem i in listView.SelectedItems)
			{
				i.t.ResearchNow();
			}
		}
	
		/// <summary>
		/// Null or empty input returns at once. Otherwise every selected row's transfer is passed
		/// to OpenFiles in one call.
		/// </summary>
		protected override void OnOpenDesired(ICollection colSelected)
		{
			if(null==colSelected || 0==colSelected.Count) return;
			DebugMessages.Assert(!InvokeRequired);
			ArrayList alTransfers = new ArrayList();
			foreach(DownloadItem li in colSelected)
			{
				alTransfers.Add(li.t);
			}
			App.Instance.OpenFiles(alTransfers);
		}

		protected void buttonOpen_Click(object sender, System.EventArgs e)
		{
			OnOpenDesired(listView.SelectedItems);
		}

		#region DeleteHandling
		/// <summary>
		/// Protected transfers are filtered out and the prompt reports how many were skipped.
		/// Example: 5 selected with 2 protected asks to abort 3 and notes 2 protected items. If all
		/// items are protected, the prompt still shows a count of zero and Yes deletes nothing.
		/// </summary>
		protected override void OnDeleteDesired(ICollection colSelected)
		{
			if(null==colSelected || 0==colSelected.Count) return;
			DebugMessages.Assert(!InvokeRequired);
			ArrayList alDelete = new ArrayList(colSelected.Count);
			foreach(DownloadItem li in colSelected)
			{
				if(0==(li.t.DownloadAttributes & CalleLix.Swapper.P2PStack.Interfaces.DownloadAttributes.Protected))
				{
					alDelete.Add(li);
				}
			}
			string msg = string.Format("Are you sure you want to abort downloading {0} items?", alDelete.Count);
			if(alDelete.Count != colSelected.Count)
			{
				msg += string.Format("\n({0} items you selected were protected and cannot be deleted)",
					colSelected.Count - alDelete.Count);
			}
			if(DialogResult.No==MessageBox.Show(App.Instance,
				msg,
				"Download abort confirmation",
				MessageBoxButtons.YesNo,
				MessageBoxIcon.Question)) return;
			foreach(DownloadItem li in alDelete)
			{
				// The hash code is recorded before Delete, so the row disappears on the next
				// Populate even if the delete or the file removal throws. Such exceptions are
				// published and the loop goes on to the next item.
				ZALDETOR.Stuff.HashTableAdd(htAbortedTransferHashCodes, li.t.GetHashCode(), true);
				try
				{
					li.t.Delete();
					ZALDETOR.Stuff.FileDelete(li.t.FullName);
				}
				catch(Exception exc)
				{
					Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(exc);
				}
			}
			SetText();
			Populate();
		}

		protected void buttonDelete_Click(object sender, System.EventArgs e)
		{
			OnDeleteDesired(listView.SelectedItems);
		}
		#endregion

		/// <summary>
		/// Orders hits by bytes downloaded, largest first, with ties broken by readable server ID
		/// in ascending order. The protected constructor leaves Instance as the only instance.
		/// </summary>
		protected class ComparerHits : IComparer
		{
			protected ComparerHits() {}
			public static readonly IComparer Instance = new ComparerHits();
			#region IComparer Members

			public int Compare(object o1, object o2)
			{
				Hit h1 = (Hit)o1;
				Hit h2 = (Hit)o2;
				// The arguments are swapped to sort in descending order. Example: a hit with 500
				// bytes sorts ahead of one with 200.
				int q = ZALDETOR.Stuff.Compare(h2.BytesDownloaded, h1.BytesDownloaded);
				if(0 == q) q = h1.RemoteMachineServiceIDReadable.CompareTo(h2.RemoteMachineServiceIDReadable);
				return q;
			}

			#endregion
		}

		/// <summary>
		/// Handles only the Progress Bar column and sets SkipDefault so the list does not draw over
		/// it. It fills the cell, draws a border inset by 2, then insets again for the bar.
		/// Example: a 100x20 cell gives a 95x15 border at offset 2 and a 93x12 bar at offset 4.
		/// </summary>
		protected void PaintSubitem(object sender, ListView2.PaintSubitemEventArgs e)
		{
			int idxProgressBar = guicontainer.ColNameToIndex("Progress Bar");
			if (idxProgressBar == e.Col)
			{
				DownloadItem lvi = (DownloadItem)listView.Items[e.Row];
				Rectangle r = e.r;
				Graphics g = e.g;
				bool selected = ZALDETOR.Stuff.FlagAny(e.drawItemState, System.Windows.Forms.DrawItemState.Selected);
				g.FillRectangle(selected ? SystemBrushes.Highlight : SystemBrushes.Window, r);
				r.Offset(2, 2);
				r.Width -= 5;
				r.Height -= 5;
				g.DrawRectangle(selected ? SystemPens.HighlightText : SystemPens.ControlText, r);
				r.Offset(2, 2);
				r.Width -= 2;
				r.Height -= 3;
				Transfer t = lvi.t;
				// The finished regions of the transfer are drawn in green over the range 0 to
				// Size. The rest of the bar keeps the background brush.
				System.Collections.IList q = t.RegionsDone(true, (Span)null);
				System.Collections.IList colors = new object[] { Color.Green };
				ZALDETOR.Region1D.Draw(q, new ZALDETOR.Region1D(0, t.Size), colors, g, r.X, r.Y, r.Width, r.Height, selected ? SystemBrushes.Highlight : SystemBrushes.Window);
				e.SkipDefault = true;
			}
		}

		/// <summary>
		/// A list row backed by one Transfer, which is stored as the row's UserData.
		/// </summary>
		private class DownloadItem : TabPageListing.DetailedViewItem
		{
			public CalleLix.Swapper.P2PStack.TransferStuff.Transfer t
			{
				get { return (CalleLix.Swapper.P2PStack.TransferStuff.Transfer)UserData; }
			}

			private DownloadsTabPage dtp;

			public DownloadItem(ListViewContainer lvc, object[] dr, CalleLix.Swapper.P2PStack.TransferStuff.Transfer t, DownloadsTabPage dtp)
				: base(lvc, dr, t, t)
			{
				this.dtp = dtp;
				ImageIndex = GUIStuff.GetMimeIndex(t.ContentType);
			}
			/// <summary>
			/// Re-applies Suspended from the transfer's flag after the base update, so row colours
			/// follow flag changes made elsewhere.
			/// </summary>
			public override void ChangeFields()
			{
				base.ChangeFields ();
				Suspended = ZALDETOR.Stuff.FlagAny(t.DownloadAttributes, CalleLix.Swapper.P2PStack.Interfaces.DownloadAttributes.Suspended);
			}
			public bool Suspended
			{
				get
				{
					return ZALDETOR.Stuff.FlagAny(t.DownloadAttributes, CalleLix.Swapper.P2PStack.Interfaces.DownloadAttributes.Suspended);
				}
				// The transfer is changed and saved only when the flag actually differs. The row
				// and every subitem are recoloured on each set, including a set to the current
				// value.
				set
				{
					if (value != ZALDETOR.Stuff.FlagAny(t.DownloadAttributes, CalleLix.Swapper.P2PStack.Interfaces.DownloadAttributes.Suspended))
					{
						if (value)
							t.DownloadAttributes |= CalleLix.Swapper.P2PStack.Interfaces.DownloadAttributes.Suspended;
						else
							t.DownloadAttributes &= ~CalleLix.Swapper.P2PStack.Interfaces.DownloadAttributes.Suspended;
						t.Save(true);
					}
					UseItemStyleForSubItems = true;
					Color c = value ? Vs.SuspendedColor : lvc.lv.ForeColor;
					ForeColor = c;
					foreach(ListViewItem.ListViewSubItem i in SubItems)
					{
						i.ForeColor = c;
					}
				}
			}
			/// <summary>
			/// hitsgood counts hits in the Good state. Among those, hitsactive counts hits that
			/// have an active span, and hitsactivewithdata counts hits whose first active span has
			/// processed bytes. Only the first active span per hit is examined. An exception while
			/// enumerating is swallowed and leaves the partial counts.
			/// </summary>
			public void SetFieldsVariable()
			{
				int tc = Environment.TickCount;
				this.hitsgood = this.hitsactive = this.hitsactivewithdata = 0;
				try
				{
					foreach(Hit h in t.Hits)
					{
						if(CalleLix.Swapper.P2PStack.TransferStuff.Hit.State.Good==h.state)
						{
							hitsgood++;
							foreach(Span hs in h.Spans)
							{
								if(hs.Active)
								{
									hitsactive++;
									if(0 >= hs.bytesProcessed) break;
									hitsactivewithdata++;
									break;
								}
							}
						}
					}
				}
				catch(Exception){}
				this.ucposs = 0;
				long bd = t.BytesDownloaded;
				// Fraction done as a double. Example: 250 of 1000 bytes gives 0.25.
				pct = (((double)bd)/t.Size);		
				SetRow(dtp.ListingItems);
			}
			double pct;
			int ucposs;

			int hitsgood, hitsactive, hitsactivewithdata;

			public override object GetField(string FieldName)
			{
				// Values below 1 are capped at 0.999, so an unfinished download never shows 100%.
				// Example: 0.9996 displays as 99.9% with a sort key of 999.
				double pct=(1==this.pct) ? this.pct : System.Math.Min(0.999, this.pct);
				switch (FieldName)
				{
					case "Name": return t.Name;
					case "Size": return t.Size;
					case "Downloaded": return t.BytesDownloaded;
					case "Progress Bar": return new CalleLix.ZALDETOR.Comparers.ProgressBar(pct);
					case "Progress": return new CalleLix.ZALDETOR.Comparers.NamedNum(string.Format("{0:0.#%}", pct), (long)(pct*1000));
					case "Active": return hitsactivewithdata;
					case "Connecting": return hitsactive;
					case "Known": return hitsgood;
					case "UCPoss": return ucposs;
					case "RHits": return t.ResearchHits;
					// Returns null when no research time is queued. Otherwise the tick count at
					// the head of the queue is converted to a DateTime.
					case "RLast": return 0==t.ResearchTimes.Count ? null : (object)ZALDETOR.Stuff.TickCount2DateTime((int)t.ResearchTimes.Peek());
					default: return base.GetField (FieldName);
				}
			}
		}
	}
}
