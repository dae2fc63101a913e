/*
 * Shows a live, capped list of the peer-to-peer descriptors a servent manager reports, filtered by
 * direction, message type and connection ID. The page subscribes its handler to the manager only
 * while it is not paused and at least one type box is checked, and RegisterMyself re-checks this
 * whenever a box or the pause state changes. The handler only enqueues matching events into a
 * synchronized queue. PopulateListing later turns them into list items and evicts the oldest
 * beyond the line limit. Selecting rows fills the side text box with full connection, header and
 * payload dumps.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using Microsoft.ApplicationBlocks.ExceptionManagement;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Extensions;


namespace CalleLix.Swapper.Swapper
{
	public class MonitorPage : PageListing
	{
		private System.Windows.Forms.Splitter splitter1;
		private System.Windows.Forms.Panel panel1;
		public System.Windows.Forms.Panel panelControls;
		private System.Windows.Forms.CheckedListBox checkedListBoxMonitor;
		public System.Windows.Forms.NumericUpDown numericUpDownLines;
		/// <summary>
		/// Connection IDs (boxed ints) to keep; when empty, no connection filtering is applied.
		/// </summary>
		private readonly System.Collections.IDictionary ConnectionFilterSet=new Hashtable();
		private System.Windows.Forms.TextBox textBoxConnectionFilter;
		private System.Windows.Forms.Splitter splitter2;
		private System.Windows.Forms.TextBox textBoxInfo;
		/// <summary>
		/// Handler subscribed to the servent manager's NewDescriptor event; ndehRegistered tracks
		/// whether it is currently attached so it is added at most once.
		/// </summary>
		protected readonly ServentManager.NewDescriptorEventHandler ndeh;
		protected bool ndehRegistered=false;

		/// <summary>
		/// Synchronized wrapper because the descriptor handler enqueues into it and PopulateListing
		/// drains it.
		/// </summary>
		private readonly Queue qNew=Queue.Synchronized(new Queue());
		/// <summary>
		/// Items currently shown, oldest first, so eviction can dequeue from the front.
		/// </summary>
		private readonly Queue qByAge=new Queue();

		/// <summary>
		/// Scratch lists passed to lv.Update and cleared after each refresh.
		/// </summary>
		private readonly ArrayList DeadItems=new ArrayList();
		private readonly ArrayList NewItems=new ArrayList();
		
		public MonitorPage()
			: base("Monitor",Swapper.Images.PageIcons.LargeImageList.Images[5])
		{
			this.InitializeComponent();
			this.ColumnHeaderResourceName="MonitorPage.xml";
			this.ndeh=new ServentManager.NewDescriptorEventHandler(this.NewDescriptor);
			// Checking each box raises ItemCheck, whose handler calls RegisterMyself directly
			// while no window handle exists.
			for (int i=0;i<this.checkedListBoxMonitor.Items.Count;i++)
			{
				this.checkedListBoxMonitor.SetItemChecked(i,true);
			}
		}

		public override void PostLoad()
		{
			base.PostLoad ();
			// The page starts paused; while GUIPaused is true, RegisterMyself keeps the handler
			// detached.
			this.GUIPaused=true;
		}

		protected override void ActivateFirstTime()
		{
			base.ActivateFirstTime();
			// Adds a second SelectedIndexChanged subscriber besides lv_SelectedIndexChanged.
			this.lv.SelectedIndexChanged+=new EventHandler(this.TaskPaneGuts.EnablementTriggerHandler);
		}
		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.splitter1 = new System.Windows.Forms.Splitter();
			this.textBoxInfo = new System.Windows.Forms.TextBox();
			this.panel1 = new System.Windows.Forms.Panel();
			this.splitter2 = new System.Windows.Forms.Splitter();
			this.panelControls = new System.Windows.Forms.Panel();
			this.checkedListBoxMonitor = new System.Windows.Forms.CheckedListBox();
			this.textBoxConnectionFilter = new System.Windows.Forms.TextBox();
			this.numericUpDownLines = new System.Windows.Forms.NumericUpDown();
			this.panel1.SuspendLayout();
			this.panelControls.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownLines)).BeginInit();
			this.SuspendLayout();
			// 
			// lv
			// 
			this.lv.Location = new System.Drawing.Point(0, 0);
			this.lv.Name = "lv";
			this.lv.Size = new System.Drawing.Size(594, 520);
			this.lv.SelectedIndexChanged += new System.EventHandler(this.lv_SelectedIndexChanged);
			// 
			// splitter1
			// 
			this.splitter1.BackColor = System.Drawing.SystemColors.InactiveCaption;
			this.splitter1.Dock = System.Windows.Forms.DockStyle.Right;
			this.splitter1.Location = new System.Drawing.Point(594, 0);
			this.splitter1.Name = "splitter1";
			this.splitter1.Size = new System.Drawing.Size(6, 520);
			this.splitter1.TabIndex = 3;
			this.splitter1.TabStop = false;
			// 
			// textBoxInfo
			// 
			this.textBoxInfo.BackColor = System.Drawing.SystemColors.Window;
			this.textBoxInfo.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textBoxInfo.Location = new System.Drawing.Point(0, 206);
			this.textBoxInfo.Multiline = true;
			this.textBoxInfo.Name = "textBoxInfo";
			this.textBoxInfo.ReadOnly = true;
			this.textBoxInfo.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBoxInfo.Size = new System.Drawing.Size(240, 314);
			this.textBoxInfo.TabIndex = 0;
			this.textBoxInfo.Text = "";
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.textBoxInfo);
			this.panel1.Controls.Add(this.splitter2);
			this.panel1.Controls.Add(this.panelControls);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Right;
			this.panel1.Location = new System.Drawing.Point(600, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(240, 520);
			this.panel1.TabIndex = 4;
			// 
			// splitter2
			// 
			this.splitter2.BackColor = System.Drawing.SystemColors.InactiveCaption;
			this.splitter2.Dock = System.Windows.Forms.DockStyle.Top;
			this.splitter2.Location = new System.Drawing.Point(0, 200);
			this.splitter2.Name = "splitter2";
			this.splitter2.Size = new System.Drawing.Size(240, 6);
			this.splitter2.TabIndex = 2;
			this.splitter2.TabStop = false;
			// 
			// panelControls
			// 
			this.panelControls.Controls.Add(this.checkedListBoxMonitor);
			this.panelControls.Controls.Add(this.textBoxConnectionFilter);
			this.panelControls.Controls.Add(this.numericUpDownLines);
			this.panelControls.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelControls.Location = new System.Drawing.Point(0, 0);
			this.panelControls.Name = "panelControls";
			this.panelControls.Size = new System.Drawing.Size(240, 200);
			this.panelControls.TabIndex = 1;
			// 
			// checkedListBoxMonitor
			// 
			this.checkedListBoxMonitor.CheckOnClick = true;
			this.checkedListBoxMonitor.Dock = System.Windows.Forms.DockStyle.Fill;
			this.checkedListBoxMonitor.Items.AddRange(new object[] {
			                                                       	"In Ping",
			                                                       	"In Pong",
			                                                       	"In Query",
			                                                       	"In QueryHit",
			                                                       	"In Push",
			                                                       	"In Route",
			                                                       	"In Bye",
			                                                       	"In VM",
			                                                       	"Out Ping",
			                                                       	"Out Pong",
			                                                       	"Out Query",
			                                                       	"Out QueryHit",
			                                                       	"Out Push",
			                                                       	"Out Route",
			                                                       	"Out Bye",
			                                                       	"Out VM"});
			this.checkedListBoxMonitor.Location = new System.Drawing.Point(0, 40);
			this.checkedListBoxMonitor.MultiColumn = true;
			this.checkedListBoxMonitor.Name = "checkedListBoxMonitor";
			this.checkedListBoxMonitor.Size = new System.Drawing.Size(240, 154);
			this.checkedListBoxMonitor.TabIndex = 0;
			this.checkedListBoxMonitor.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.checkedListBoxMonitor_ItemCheck);
			// 
			// textBoxConnectionFilter
			// 
			this.textBoxConnectionFilter.Dock = System.Windows.Forms.DockStyle.Top;
			this.textBoxConnectionFilter.Location = new System.Drawing.Point(0, 20);
			this.textBoxConnectionFilter.Name = "textBoxConnectionFilter";
			this.textBoxConnectionFilter.Size = new System.Drawing.Size(240, 20);
			this.textBoxConnectionFilter.TabIndex = 2;
			this.textBoxConnectionFilter.Text = "Connection Filter";
			this.textBoxConnectionFilter.TextChanged += new System.EventHandler(this.textBoxConnectionFilter_TextChanged);
			// 
			// numericUpDownLines
			// 
			this.numericUpDownLines.Dock = System.Windows.Forms.DockStyle.Top;
			this.numericUpDownLines.Increment = new System.Decimal(new int[] {
			                                                                 	100,
			                                                                 	0,
			                                                                 	0,
			                                                                 	0});
			this.numericUpDownLines.Location = new System.Drawing.Point(0, 0);
			this.numericUpDownLines.Maximum = new System.Decimal(new int[] {
			                                                               	10000,
			                                                               	0,
			                                                               	0,
			                                                               	0});
			this.numericUpDownLines.Minimum = new System.Decimal(new int[] {
			                                                               	1,
			                                                               	0,
			                                                               	0,
			                                                               	0});
			this.numericUpDownLines.Name = "numericUpDownLines";
			this.numericUpDownLines.Size = new System.Drawing.Size(240, 20);
			this.numericUpDownLines.TabIndex = 1;
			this.numericUpDownLines.Value = new System.Decimal(new int[] {
			                                                             	300,
			                                                             	0,
			                                                             	0,
			                                                             	0});
			// 
			// MonitorPage
			// 
			this.Controls.Add(this.splitter1);
			this.Controls.Add(this.panel1);
			this.Name = "MonitorPage";
			this.Size = new System.Drawing.Size(840, 520);
			this.Controls.SetChildIndex(this.panel1,0);
			this.Controls.SetChildIndex(this.splitter1,0);
			this.Controls.SetChildIndex(this.lv,0);
			this.panel1.ResumeLayout(false);
			this.panelControls.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.numericUpDownLines)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion
		/// <summary>
		/// Rebuilds the filter from a comma-separated ID list: "1,x,7" yields keys 1 and 7, since
		/// unparsable parts fall back to -1 and are skipped. The default text "Connection Filter"
		/// yields an empty set, which means no filtering.
		/// </summary>
		private void textBoxConnectionFilter_TextChanged(object sender, System.EventArgs e)
		{
			this.ConnectionFilterSet.Clear();
			string List=this.textBoxConnectionFilter.Text;
			foreach (string s in List.Split(','))
			{
				int ID=Stuff.ParseInt32(s,-1);
				if (ID>-1) this.ConnectionFilterSet[ID]=true;
			}
		}

		/// <summary>
		/// Attaches the handler when unpaused with at least one type checked; otherwise detaches
		/// it. The lock serialises calls from ItemCheck, the pause change and construction.
		/// </summary>
		protected void RegisterMyself()
		{
			lock (this)
			{
				// ItemCheck fires before the checked state changes, so the handler defers this call
				// until the click has been applied.
				if (!this.GUIPaused && this.checkedListBoxMonitor.CheckedItems.Count > 0)
				{
					if (!this.ndehRegistered)
					{
						App.Instance.serventManager.NewDescriptor+=this.ndeh;
						this.ndehRegistered=true;
					}
				}
				else
				{
					App.Instance.serventManager.NewDescriptor-=this.ndeh;
					this.ndehRegistered=false;
				}
			}
		}

		private void checkedListBoxMonitor_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
		{
			// BeginInvoke needs a window handle, so before one exists the check runs
			// synchronously.
			if (this.IsHandleCreated)
				this.BeginInvoke(new MethodInvoker(this.RegisterMyself));
			else
				this.RegisterMyself();
		}

		protected override void OnGUIPausedChanged(EventArgs e)
		{
			base.OnGUIPausedChanged (e);
			this.RegisterMyself();
		}

		/// <summary>
		/// One list row wrapping a descriptor event; CreateTime records when the row was built in
		/// PopulateListing, not when the event was queued.
		/// </summary>
		class MonitorItem : ListViewIfaItem
		{
			public readonly ServentManager.NewDescriptorEventArgs e;
			readonly DateTime CreateTime=DateTime.Now;

			public MonitorItem(ServentManager.NewDescriptorEventArgs e)
			{
				this.e=e;
			}
			public override bool FieldGet(string FieldName, out object Val)
			{
				switch (FieldName) 
				{                                                              
					case "Time":			{ Val=this.CreateTime; return true; }
					// With one connection, shows its ID. Otherwise shows the count, e.g. three
					// connections give "x3".
					case "ConnectionID":	{ Val=1!=this.e.cs.Count?string.Format("x{0}",this.e.cs.Count):((Connection)Stuff.GetAnyItem(this.e.cs)).ID.ToString(); return true; }
					case "Host":			{ Val=this.e.ep!=null&&this.e.ep is System.Net.IPEndPoint?Format.Host((System.Net.IPEndPoint)this.e.ep):""; return true; }
					case "Dir":				{ Val=this.e.Incoming?"In":"Out"; return true; }
					case "Type":			{ Val=string.Format("{0}",this.e.dh.Type); return true; }
					case "TTL":				{ Val=this.e.dh.TTL; return true; }
					case "Hops":			{ Val=this.e.dh.Hops; return true; }
					case "Size":			{ Val=this.e.p.GetRawData().Length; return true; }
					// Keeps the cell to one line: previews over 128 characters are cut and get
					// "...", and newlines and tabs become spaces.
					case "Data":			{
						string s=this.GetDataPreview();
						if (s==null) Val="[!ERROR!]";
						else
						{
							if (s.Length>128)
							{
								s=s.Substring(0,128);
								s+="...";
							}
							s=s.Replace("\n"," ").Replace("\r"," ").Replace("\t"," ");
							Val=s;
						}
						return true;
					}
				}                                                                         
				Val=null;                                                                   
				return false;
			}
			/// <summary>
			/// Builds a short type-specific summary of the payload. On an exception it publishes it
			/// and returns whatever s held, which is null if the failure came before the first
			/// assignment.
			/// </summary>
			public virtual string GetDataPreview()
			{
				string s=null;
				try
				{
					switch (this.e.dh.Type)
					{
						case DescriptorHeader.PayloadDescriptor.Pong:
							Pong p=(Pong) this.e.p;
							s=string.Format("{0} - {1}/{2}",p.HostName,p.NumSharedFiles,p.NumSharedKBytes);
							break;
						case DescriptorHeader.PayloadDescriptor.Query:
							Query q=(Query) this.e.p;
							s=q.Criteria;
							// For criteria "abc" with MinSpeed 5 and no extensions, the result is
							// "abc; 5".
							foreach (IExtension e in q.Extensions)
							{
								s+="; "+e.DataAsHuman();
							}
							if (q.MinSpeed!=0) s=s+"; "+q.MinSpeed;
							break;
						case DescriptorHeader.PayloadDescriptor.QueryHit:
							QueryHit qh=(QueryHit) this.e.p;
							s=string.Format("{0} Hits from {1}",qh.NumberOfHits,Format.Host(qh.EndPoint));
							break;
						case DescriptorHeader.PayloadDescriptor.Bye:
							Bye bye=(Bye) this.e.p;
							s=string.Format("{0}:{1}",bye.Code,bye.Message);
							break;
						case DescriptorHeader.PayloadDescriptor.Ping:
						case DescriptorHeader.PayloadDescriptor.Push:
						case DescriptorHeader.PayloadDescriptor.RouteTable:
						case DescriptorHeader.PayloadDescriptor.Vendor:
							s=this.e.p.ToString();
							break;	
						default:
							s="Unknown Content.  Length = "+this.e.p.Length;
							break;
					}
				}
				catch (Exception e)
				{
					ExceptionManager.Publish(e);
				}
				return s;
			}
		}

		private void NewDescriptor(object sender, CalleLix.Swapper.P2PStack.ServentManager.NewDescriptorEventArgs e)
		{
			if (this.GUIPaused) return;
			// Maps to the check-box index: incoming types use 0–7 and outgoing 8–15, in the list's
			// order. An outgoing QueryHit gives 8+3 = 11, "Out QueryHit".
			int i=e.Incoming?0:8;
			switch (e.dh.Type)
			{
				case DescriptorHeader.PayloadDescriptor.Ping:				i+=0; break;
				case DescriptorHeader.PayloadDescriptor.Pong:				i+=1; break;
				case DescriptorHeader.PayloadDescriptor.Query:				i+=2; break;
				case DescriptorHeader.PayloadDescriptor.QueryHit:			i+=3; break;
				case DescriptorHeader.PayloadDescriptor.Push:				i+=4; break;
				case DescriptorHeader.PayloadDescriptor.RouteTable:			i+=5; break;
				case DescriptorHeader.PayloadDescriptor.Bye:				i+=6; break;
				case DescriptorHeader.PayloadDescriptor.Vendor:				i+=7; break;
			}
			if (i<0||!this.checkedListBoxMonitor.GetItemChecked(i)) return;
			// Keeps the event if any of its connections has an ID in the filter set.
			if (this.ConnectionFilterSet.Count>0)
			{
				bool match=false;
				foreach (Connection c in e.cs)
				{
					if (this.ConnectionFilterSet.Contains(Convert.ToInt32(c.ID))) match=true;
				}
				if (!match) return;
			}
			this.qNew.Enqueue(e);
		}

		/// <summary>
		/// Runs when events are pending or the list exceeds the line limit, so lowering the limit
		/// trims the list even without new traffic.
		/// </summary>
		protected override void PopulateListing()
		{
			base.PopulateListing ();
			int ItemsPerWindow=Convert.ToInt32(this.numericUpDownLines.Value);
			if (this.qNew.Count!=0||this.lv.Items.Count>ItemsPerWindow)
			{
				while (this.qNew.Count>0)
				{
					ServentManager.NewDescriptorEventArgs nde=(ServentManager.NewDescriptorEventArgs) this.qNew.Dequeue();
					// Only the newest ItemsPerWindow pending events become rows. With a limit of
					// 300 and 500 queued, the first 200 are dropped.
					if (this.qNew.Count < ItemsPerWindow)
					{
						MonitorItem n=new MonitorItem(nde);
						this.NewItems.Add(n);
						this.qByAge.Enqueue(n);
					}
				}
				if (this.qByAge.Count>ItemsPerWindow)
				{
					// Evicts the oldest rows until at most ItemsPerWindow remain, handing them to
					// lv.Update for removal.
					while (this.qByAge.Count>ItemsPerWindow)
					{
						this.DeadItems.Add(this.qByAge.Dequeue());
					}
				}
				this.lv.Update(this.NewItems,this.DeadItems,0);
				this.NewItems.Clear();
				this.DeadItems.Clear();
			}
		}

		/// <summary>
		/// Empties the shown rows and their age queue; events still in qNew will appear on the next
		/// refresh.
		/// </summary>
		[Task("Page Tasks","Clear")]
		public void ClearList()
		{
			this.qByAge.Clear();
			this.lv.Items.Clear();
		}

		/// <summary>
		/// Dumps each selected row: its connections, header text and hex, payload text, payload hex
		/// and ASCII, then a separator. The inner catch confines a payload ToString failure to its
		/// own line; the outer catch appends any other exception and returns the partial text.
		/// </summary>
		protected string InfoString()
		{
			System.Text.StringBuilder sb=new System.Text.StringBuilder();
			try
			{
				foreach (MonitorItem mi in this.lv.SelectedItems)
				{
					foreach (Connection c in mi.e.cs)
					{
						sb.AppendFormat("{0}\n",c.ToString(false));
					}
					sb.AppendFormat("{0}\n",mi.e.dh.ToString());
					sb.AppendFormat("{0}\n",Base16.Encode(mi.e.dh.GetRawData()));
					try
					{
						sb.AppendFormat("{0}\n",mi.e.p);
					}
					catch (Exception e)
					{
						sb.AppendFormat(e.ToString());
						sb.Append("\n");
					}
					sb.AppendFormat("{0}\n",Base16.Encode(mi.e.p.GetRawData()));
					sb.AppendFormat("{0}\n",Raw.Buf2ASCIIString(mi.e.p.GetRawData()));
					sb.Append("==========================\n\n");
				}
			}
			catch (Exception e)
			{
				sb.Append(e.ToString());
			}
			return sb.ToString();
		}

		private void lv_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			string s=this.InfoString();
			s=Stuff.N2RN(s);
			this.textBoxInfo.Text=s;
		}
	}
}
