/*
 * Shows a live, size-capped log of the P2P descriptors that pass through the servent manager, with
 * a details panel for the selected rows. RegisterMyself attaches the NewDescriptor handler only
 * while the page is not paused and at least one type box is checked. On the sending thread, the
 * handler keeps descriptors whose direction and type box is checked and queues them in qHits.
 * PeriodicUpdate drains that queue through RunHits, which applies the connection-ID filter, builds
 * MonitorItem rows and trims the oldest rows to the line limit. Registration, clearing and "Watch
 * All" each run while holding the mutex m.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using P2P = CalleLix.Swapper.P2PStack;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using static CalleLix.ZALDETOR.Forms.GUIContainer;

namespace CalleLix.Swapper.Swapper
{
	/// <summary>
	/// Tab page that lists monitored descriptors, one row per descriptor, in the columns set up by
	/// the constructor.
	/// </summary>
	public class MonitorTabPage : CalleLix.Swapper.Swapper.TabPageListing
	{
    private CalleLix.ZALDETOR.Forms.CollapsibleSplitter splitter;
    private CalleLix.ZALDETOR.Forms.XButton buttonClear;
    private CalleLix.ZALDETOR.Forms.XButton buttonAll;
    private System.Windows.Forms.CheckedListBox checkedListBoxMonitor;
    public System.Windows.Forms.NumericUpDown numericUpDownLines;

		/// <summary>
		/// One delegate instance is created in the constructor and reused, so each subscribe and
		/// unsubscribe in RegisterMyself refers to the same handler.
		/// </summary>
		protected readonly CalleLix.Swapper.P2PStack.ServentManager.NewDescriptorEventHandler ndeh;

    /// <summary>
    /// Setting Paused also re-evaluates the subscription, so pausing detaches the handler and no
    /// descriptors are queued.
    /// </summary>
    public bool Paused
    {
      set
      {
        Paused_p = value;
        RegisterMyself();
      }

      get
      {
        return Paused_p;
      }
    }

    /// <summary>
    /// The synchronized wrapper serialises access, because NewDescriptor enqueues here and RunHits
    /// dequeues from PeriodicUpdate.
    /// </summary>
    private readonly Queue qHits = Queue.Synchronized(new Queue());
    /// <summary>
    /// Tracks whether ndeh is attached, so that repeated RegisterMyself calls add the handler at
    /// most once.
    /// </summary>
    protected bool ndehRegistered = false;

    private MoreInfo moreInfo;
    private System.Windows.Forms.Panel panel1;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.TextBox textBoxConnectionFilter;
    /// <summary> Required designer variable.</summary>
    private System.ComponentModel.IContainer components = null;

    private bool Paused_p = false;

    public MonitorTabPage()
    {
      InitializeComponent();
      buttonClear.Image = Images.Clear;
      ndeh = new CalleLix.Swapper.P2PStack.ServentManager.NewDescriptorEventHandler(this.NewDescriptor);

      // There are nine columns, and MonitorItem fills its row array in this same order (index 0 is
      // Time through index 8 is Data).
      CalleLix.ZALDETOR.Forms.GUIContainer.TableColumn[] columns =
        new CalleLix.ZALDETOR.Forms.GUIContainer.TableColumn[]
        {
          new CalleLix.ZALDETOR.Forms.GUIContainer.TableColumn("Time",typeof(DateTime),120),
          new CalleLix.ZALDETOR.Forms.GUIContainer.TableColumn("C#",typeof(string),60),
          new CalleLix.ZALDETOR.Forms.GUIContainer.TableColumn("Host",typeof(string),60),
          new CalleLix.ZALDETOR.Forms.GUIContainer.TableColumn("Dir",typeof(string),40),
          new CalleLix.ZALDETOR.Forms.GUIContainer.TableColumn("Type",typeof(string),80),
          new CalleLix.ZALDETOR.Forms.GUIContainer.TableColumn("TTL",typeof(int),40),
          new CalleLix.ZALDETOR.Forms.GUIContainer.TableColumn("Hops",typeof(int),40),
          new CalleLix.ZALDETOR.Forms.GUIContainer.TableColumn("Size",typeof(int),60),
          new CalleLix.ZALDETOR.Forms.GUIContainer.TableColumn("Data",typeof(string),400)
        };


      SetColumns(columns, 0);
      InfoPanel = moreInfo.panelContent;
    }

    protected override ContextMenu CreateContextMenu()
    {
      ContextMenu cm = new ContextMenu();
      // The string names the Paused property, so keep it in step with that property's name.
      cm.MenuItems.Add(
        ContextMenuHelpers.CreateItem(
          "Pause", this, "Paused", Images.Pause
          )
        );
      return cm;
    }

    /// <summary>
    /// Sets the splitter position from the total width of the visible columns, plus 2 pixels each.
    /// The result is clamped to the range from 25 to Width - 75.
    /// </summary>
    protected void ResizeSplitter()
    {
      int minviable=0;
      foreach(ColumnHeader ch in listView.Columns)
      {
        if(ch.Width > 0)
        {
          minviable += ch.Width + 2;
        }
      }
      try
      {
        // Min is applied before Max, so 25 wins on very narrow pages. Example: the default columns
        // give 900 + 9*2 = 918, and at Width 816 this becomes min(918, 741) = 741.
        minviable = Math.Min(minviable,this.Width - 75);
        minviable = Math.Max(minviable,25);
      }
      catch(Exception e)
      {
        ExceptionManager.Publish(e);
      }
      DebugMessages.WriteLine("Old:{0};New={1}",splitter.SplitPosition,minviable);
      splitter.SplitPosition = minviable;
    }

    protected override void ActivateFirstTime()
    {
      base.ActivateFirstTime();
      ResizeSplitter();
    }

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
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

    #region Component Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.splitter = new CalleLix.ZALDETOR.Forms.CollapsibleSplitter();
      this.moreInfo = new MoreInfo();
      this.buttonClear = new CalleLix.ZALDETOR.Forms.XButton();
      this.buttonAll = new CalleLix.ZALDETOR.Forms.XButton();
      this.checkedListBoxMonitor = new System.Windows.Forms.CheckedListBox();
      this.numericUpDownLines = new System.Windows.Forms.NumericUpDown();
      this.panel1 = new System.Windows.Forms.Panel();
      this.label1 = new System.Windows.Forms.Label();
      this.textBoxConnectionFilter = new System.Windows.Forms.TextBox();
      ((System.ComponentModel.ISupportInitialize)(this.buttonClear)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.buttonAll)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDownLines)).BeginInit();
      this.panel1.SuspendLayout();
      this.SuspendLayout();
      // 
      // labelNoListing
      // 
      this.labelNoListing.Location = new System.Drawing.Point(0, 56);
      this.labelNoListing.Name = "labelNoListing";
      this.labelNoListing.Size = new System.Drawing.Size(604, 456);
      // 
      // listView
      // 
      this.listView.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
      this.listView.Location = new System.Drawing.Point(0, 56);
      this.listView.Name = "listView";
      this.listView.Size = new System.Drawing.Size(604, 456);
      // 
      // splitter
      // 
      this.splitter.ControlToHide = this.moreInfo;
      this.splitter.Dock = System.Windows.Forms.DockStyle.Right;
      this.splitter.ExpandParentForm = true;
      this.splitter.Location = new System.Drawing.Point(604, 56);
      this.splitter.Name = "splitter";
      this.splitter.ParentForm = null;
      this.splitter.Size = new System.Drawing.Size(8, 456);
      this.splitter.TabIndex = 1;
      this.splitter.TabStop = false;
      this.splitter.VisualStyle = CalleLix.ZALDETOR.Forms.CollapsibleSplitter.VisualStyles.XP;
      // 
      // moreInfo
      // 
      this.moreInfo.Dock = System.Windows.Forms.DockStyle.Right;
      this.moreInfo.Location = new System.Drawing.Point(612, 56);
      this.moreInfo.Name = "moreInfo";
      this.moreInfo.Size = new System.Drawing.Size(204, 456);
      this.moreInfo.TabIndex = 0;
      // 
      // buttonClear
      // 
      this.buttonClear.BorderEffects = false;
      this.buttonClear.Cursor = System.Windows.Forms.Cursors.Hand;
      this.buttonClear.Dock = System.Windows.Forms.DockStyle.Left;
      this.buttonClear.ForeColor = System.Drawing.SystemColors.ControlText;
      this.buttonClear.ImageMissing = new System.Drawing.Size(0, 0);
      this.buttonClear.Location = new System.Drawing.Point(274, 0);
      this.buttonClear.Name = "buttonClear";
      this.buttonClear.Size = new System.Drawing.Size(28, 56);
      this.buttonClear.TabIndex = 1;
      this.buttonClear.Text = "&Clear";
      this.buttonClear.ToolTipText = null;
      this.buttonClear.Click += new System.EventHandler(this.buttonClear_Click);
      // 
      // buttonAll
      // 
      this.buttonAll.BorderEffects = false;
      this.buttonAll.Cursor = System.Windows.Forms.Cursors.Hand;
      this.buttonAll.Dock = System.Windows.Forms.DockStyle.Left;
      this.buttonAll.ForeColor = System.Drawing.SystemColors.ControlText;
      this.buttonAll.ImageMissing = new System.Drawing.Size(0, 0);
      this.buttonAll.Location = new System.Drawing.Point(224, 0);
      this.buttonAll.Name = "buttonAll";
      this.buttonAll.Size = new System.Drawing.Size(50, 56);
      this.buttonAll.TabIndex = 2;
      this.buttonAll.Text = "Watch &All";
      this.buttonAll.ToolTipText = null;
      this.buttonAll.Click += new System.EventHandler(this.buttonAll_Click);
      // 
      // checkedListBoxMonitor
      // 
      this.checkedListBoxMonitor.CheckOnClick = true;
      this.checkedListBoxMonitor.Dock = System.Windows.Forms.DockStyle.Left;
      this.checkedListBoxMonitor.Items.AddRange(new object[] {
                                                               "Incoming Ping",
                                                               "Incoming Pong",
                                                               "Incoming Query",
                                                               "Incoming QueryHit",
                                                               "Incoming Push",
                                                               "Incoming Route",
                                                               "Incoming Bye",
                                                               "Incoming VendorMessage",
                                                               "Outgoing Ping",
                                                               "Outgoing Pong",
                                                               "Outgoing Query",
                                                               "Outgoing QueryHit",
                                                               "Outgoing Push",
                                                               "Outgoing Route",
                                                               "Outgoing Bye",
                                                               "Outgoing VendorMessage"});
      this.checkedListBoxMonitor.Location = new System.Drawing.Point(0, 0);
      this.checkedListBoxMonitor.Name = "checkedListBoxMonitor";
      this.checkedListBoxMonitor.Size = new System.Drawing.Size(168, 49);
      this.checkedListBoxMonitor.TabIndex = 4;
      this.checkedListBoxMonitor.SelectedIndexChanged += new System.EventHandler(this.checkBoxPause_Changed);
      // 
      // numericUpDownLines
      // 
      this.numericUpDownLines.Dock = System.Windows.Forms.DockStyle.Left;
      this.numericUpDownLines.Location = new System.Drawing.Point(168, 0);
      this.numericUpDownLines.Maximum = new System.Decimal(new int[] {
                                                                        1000,
                                                                        0,
                                                                        0,
                                                                        0});
      this.numericUpDownLines.Minimum = new System.Decimal(new int[] {
                                                                       1,
                                                                       0,
                                                                       0,
                                                                       0});
      this.numericUpDownLines.Name = "numericUpDownLines";
      this.numericUpDownLines.Size = new System.Drawing.Size(56, 20);
      this.numericUpDownLines.TabIndex = 3;
      this.numericUpDownLines.Value = new System.Decimal(new int[] {
                                                                     300,
                                                                     0,
                                                                     0,
                                                                     0});
      // 
      // panel1
      // 
      this.panel1.Controls.Add(this.textBoxConnectionFilter);
      this.panel1.Controls.Add(this.label1);
      this.panel1.Controls.Add(this.buttonClear);
      this.panel1.Controls.Add(this.buttonAll);
      this.panel1.Controls.Add(this.numericUpDownLines);
      this.panel1.Controls.Add(this.checkedListBoxMonitor);
      this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
      this.panel1.Location = new System.Drawing.Point(0, 0);
      this.panel1.Name = "panel1";
      this.panel1.Size = new System.Drawing.Size(816, 56);
      this.panel1.TabIndex = 101;
      // 
      // label1
      // 
      this.label1.Dock = System.Windows.Forms.DockStyle.Left;
      this.label1.Location = new System.Drawing.Point(302, 0);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(100, 56);
      this.label1.TabIndex = 5;
      this.label1.Text = "Connection Filter:";
      // 
      // textBoxConnectionFilter
      // 
      this.textBoxConnectionFilter.Dock = System.Windows.Forms.DockStyle.Left;
      this.textBoxConnectionFilter.Location = new System.Drawing.Point(402, 0);
      this.textBoxConnectionFilter.Name = "textBoxConnectionFilter";
      this.textBoxConnectionFilter.TabIndex = 6;
      this.textBoxConnectionFilter.Text = "";
      this.textBoxConnectionFilter.TextChanged += new System.EventHandler(this.textBoxConnectionFilter_TextChanged);
      // 
      // MonitorTabPage
      // 
      this.Controls.Add(this.splitter);
      this.Controls.Add(this.moreInfo);
      this.Controls.Add(this.panel1);
      this.Name = "MonitorTabPage";
      this.Size = new System.Drawing.Size(816, 512);
      this.Controls.SetChildIndex(this.panel1, 0);
      this.Controls.SetChildIndex(this.moreInfo, 0);
      this.Controls.SetChildIndex(this.splitter, 0);
      this.Controls.SetChildIndex(this.listView, 0);
      this.Controls.SetChildIndex(this.labelNoListing, 0);
      ((System.ComponentModel.ISupportInitialize)(this.buttonClear)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.buttonAll)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDownLines)).EndInit();
      this.panel1.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    #endregion

    private readonly ArrayList RunHitsInsertList = new ArrayList();
    private readonly ArrayList RunHitsRemoveList = new ArrayList();

    /// <summary>
    /// Holds m so the list is not cleared while a registration change is in progress. Passing null
    /// to InfoSetText empties the details panel.
    /// </summary>
    protected void buttonClear_Click(object sender, System.EventArgs e)
    {
      DebugMessages.Assert(!InvokeRequired);
			m.WaitOne();
      DebugMessages.WriteLine("Clearing Monitor Window vvvvvvvvvvvvvvv");
      try
      {
        listView.Items.Clear();
      }
      catch(Exception ex)
      {
        ExceptionManager.Publish(ex);
      }
      InfoSetText(null);
      DebugMessages.WriteLine("Clearing Monitor Window ^^^^^^^^^^^^^^^");
			m.ReleaseMutex();
    }

    /// <summary>
    /// Any change in the type list may turn the subscription on or off, so it is re-evaluated here.
    /// </summary>
    private void checkBoxPause_Changed(object sender, System.EventArgs e)
    {
      DebugMessages.Assert(!InvokeRequired);
      RegisterMyself();
		}

    protected void buttonAll_Click(object sender, System.EventArgs e)
    {
      DebugMessages.Assert(!InvokeRequired);
			m.WaitOne();
      for(int i=0;i<checkedListBoxMonitor.Items.Count;i++)
        checkedListBoxMonitor.SetItemChecked(i,true);
      // Setting Paused calls RegisterMyself, which waits on m again while m is already held here.
      // A Mutex is re-entrant for the thread that owns it, so this does not block.
      Paused=false;
      m.ReleaseMutex();
      RegisterMyself();
    }

    /// <summary>
    /// Builds the details text for each selected row: its connections, the header and its hex, the
    /// payload text, then the payload hex and ASCII. A failure in the payload's ToString is written
    /// inline and the loop continues. Any other failure ends the text with the exception.
    /// </summary>
    protected string InfoString()
    {
      StringBuilder sb = new StringBuilder();
      try
      {
        foreach(MonitorItem mi in listView.SelectedItems)
        {
          foreach(P2P.Connection c in mi.e.cs)
            sb.AppendFormat("{0}\n",c.ToString(false));
          sb.AppendFormat("{0}\n",mi.e.dh.ToString());
          sb.AppendFormat("{0}\n",Base16.Encode(((P2P.Payload)mi.e.dh).GetRawData()));
          try
          {
            sb.AppendFormat("{0}\n",mi.e.p.ToString());
          }
          catch(Exception exc)
          {
            sb.AppendFormat(exc.ToString());
            sb.Append("\n");
          }
          sb.AppendFormat("{0}\n",Base16.Encode(mi.e.p.GetRawData()));
          sb.AppendFormat("{0}\n",Raw.Buf2ASCIIString(mi.e.p.GetRawData()));
          sb.Append("==========================\n\n");
        }
      }
      catch(Exception e)
      {
        sb.Append(e.ToString());
      }
      return sb.ToString();
    }

    /// <summary>
    /// Subscribes only when the page is not paused and at least one box is checked. In every other
    /// case it unsubscribes and clears the flag.
    /// </summary>
    protected void RegisterMyself()
		{
			m.WaitOne();
      if(!Paused && checkedListBoxMonitor.CheckedItems.Count>0)
      {
        if(!ndehRegistered)
        {
          App.Instance.serventManager.NewDescriptor += ndeh;
          ndehRegistered = true;
        }
      }
      else
      {
        App.Instance.serventManager.NewDescriptor -= ndeh;
        ndehRegistered = false;
      }
      m.ReleaseMutex();
    }

    /// <summary>
    /// Queued descriptors reach the list only here, so rows appear in batches at the update rate.
    /// </summary>
    public override void PeriodicUpdate()
    {
      base.PeriodicUpdate();
      if(qHits.Count>0)
        RunHits();
    }

    protected override void OnSelectionChanged(ICollection colSelected)
    {
      base.OnSelectionChanged(colSelected);
      // Passing null clears the panel when nothing is selected, and building the text is skipped.
      InfoSetText(colSelected.Count==0 ? null : InfoString());
    }
    
    /// <summary>
    /// The index tested matches the order of checkedListBoxMonitor: incoming types use 0 to 7 and
    /// outgoing types use 8 to 15. For example, an outgoing Query gives 8 + 2 = 10.
    /// </summary>
    private void NewDescriptor(object sender,P2P.ServentManager.NewDescriptorEventArgs e) 
    {
      if(Paused)
        return;
      int colToTest = e.Incoming ? 0 : 8;
      switch(e.dh.Type)
      {
        case P2P.DescriptorHeader.PayloadDescriptor.Ping:
					colToTest+=0;
          break;
        case P2P.DescriptorHeader.PayloadDescriptor.Pong:
					colToTest+=1;
          break;
        case P2P.DescriptorHeader.PayloadDescriptor.Query:
          colToTest += 2;
          break;
        case P2P.DescriptorHeader.PayloadDescriptor.QueryHit:
          colToTest += 3;
          break;
        case P2P.DescriptorHeader.PayloadDescriptor.Push:
          colToTest += 4;
          break;
        case P2P.DescriptorHeader.PayloadDescriptor.Route:
          colToTest += 5;
          break;
        case P2P.DescriptorHeader.PayloadDescriptor.Bye:
          colToTest += 6;
          break;
        case P2P.DescriptorHeader.PayloadDescriptor.VendorMessage:
          colToTest += 7;
          break;
        // A type not listed leaves the index at 0 or 8, so it follows the Ping box for its
        // direction.
        default:
          break;
      }
      if(colToTest < 0 || !checkedListBoxMonitor.GetItemChecked(colToTest))
        return;
      qHits.Enqueue(e);
    }

    /// <summary>
    /// Holds the connection IDs parsed from the filter box. When it is empty, every connection
    /// passes.
    /// </summary>
    private readonly IDictionary ConnectionFilterSet = new Hashtable();

    /// <summary>
    /// Drains the queue into new rows, then removes enough of the first existing rows to stay
    /// within numericUpDownLines. The reused lists are emptied in finally, so each run starts empty
    /// even after an exception.
    /// </summary>
    private void RunHits()
    {
      try
      {
        ArrayList insert = RunHitsInsertList;
        while(qHits.Count>0)
        {
          P2P.ServentManager.NewDescriptorEventArgs e = (P2P.ServentManager.NewDescriptorEventArgs)qHits.Dequeue();
          foreach(P2P.Connection c in e.cs)
          {
            // The break adds at most one row per descriptor, even when several of its connections
            // match. A descriptor with no connections adds no row.
            if(0==ConnectionFilterSet.Count || ConnectionFilterSet.Contains(c.ID))
            {
              MonitorItem mi = new MonitorItem(lvc,lvc.NewRow(),e);
              insert.Add(mi);
              break;
            }
          }
        }
        if(insert.Count==0)
          return;
        ArrayList remove = RunHitsRemoveList;
        {
          // Example: limit 300, 10 new rows and 295 existing give leaveRoom 290 and tlen min(295,
          // 5) = 5, so 290 + 10 = 300 rows remain. If there are fewer existing rows than
          // leaveRoom, tlen is negative and nothing is removed. If the new rows exceed the limit,
          // all existing rows are removed.
          int leaveRoom = Convert.ToInt32(numericUpDownLines.Value) - insert.Count;
          IList existing = lvc.lv.Items;
          int tlen = Math.Min(existing.Count,existing.Count - leaveRoom);
          for(int i=0;i<tlen;i++)
            remove.Add(existing[i]);
          guicontainer.AddRemove(insert,remove);
        }
      }
      catch(Exception e2)
      {
        ExceptionManager.Publish(e2);
      }
      finally
      {
        RunHitsInsertList.Clear();
        RunHitsRemoveList.Clear();
      }
    }

    /// <summary>
    /// List row that keeps the descriptor event as UserData and turns it into the nine display
    /// cells.
    /// </summary>
    class MonitorItem : ListViewContainer.Item
    {
      public P2P.ServentManager.NewDescriptorEventArgs e
      {
        set
        {
          UserData = value;
        }
        get
        {
          return (P2P.ServentManager.NewDescriptorEventArgs)UserData;
        }
      }
      /// <summary>
      /// Builds a one-line summary for the payload's type. If building it throws, the error is
      /// logged and the Data cell shows "[!ERROR!]".
      /// </summary>
      public MonitorItem(ListViewContainer lvc,object[] dr,P2P.ServentManager.NewDescriptorEventArgs e) : base(lvc,dr,e)
      {
        string info=null;
        try
        {
          switch(e.dh.Type)
          {
            case P2P.DescriptorHeader.PayloadDescriptor.Ping:
            {
              info = e.p.ToString();
              break;
            }
            case P2P.DescriptorHeader.PayloadDescriptor.Pong:
            {
              P2P.Pong p = (P2P.Pong)e.p;
              info = string.Format("{0} - {1}/{2}",p.HostName,p.NumSharedFiles,p.NumSharedKBytes);
              break;
            }
            case P2P.DescriptorHeader.PayloadDescriptor.Bye:
            {
              P2P.Bye p = (P2P.Bye)e.p;
              info = string.Format("{0}:{1}",p.Code,p.Message);
              break;
            }
            case P2P.DescriptorHeader.PayloadDescriptor.Query:
            {
              P2P.Query p = (P2P.Query)e.p;
              info = p.Criteria;
              foreach(P2P.Extensions.IExtension x in p.Extensions)
                info+="; "+x.DataAsHuman();
              if(0!=p.MinSpeed)
                info+= "; "+p.MinSpeed;
              break;
            }
            case P2P.DescriptorHeader.PayloadDescriptor.QueryHit:
            {
              P2P.QueryHit p = (P2P.QueryHit)e.p;
              info = string.Format("{0} Hits from {1}",p.NumberOfHits,Format.Host(p.EndPoint));
              break;
            }
            case P2P.DescriptorHeader.PayloadDescriptor.Push:
            case P2P.DescriptorHeader.PayloadDescriptor.Route:
            case P2P.DescriptorHeader.PayloadDescriptor.VendorMessage:
            {
              info = e.p.ToString();
              break;
            }
            default:
              info = string.Format("Unknown Content.  Length = {0}",e.p.Length);
              break;
          }
        }
        catch(Exception e2)
        {
          DebugMessages.WriteLine(e2);
        }

        dr[0] = DateTime.Now;
        // A single connection shows its ID. Otherwise the cell shows "x" followed by the count,
        // for example "x3".
        dr[1] = 1==e.cs.Count ? string.Format("{0}",((P2P.Connection)CalleLix.ZALDETOR.Stuff.GetAnyItem(e.cs)).ID) : string.Format("x{0}",e.cs.Count);
        dr[2] = (e.ep!=null && e.ep is IPEndPoint) ? Format.Host((EndPoint)e.ep) : "";
        dr[3] = e.Incoming ? "In" : "Out";
        dr[4] = string.Format("{0}",e.dh.Type);
        dr[5] = e.dh.TTL;
        dr[6] = e.dh.Hops;
        dr[7] = e.p.GetRawData().Length;
        // Summaries longer than 128 characters are cut to 128 and end with "...". Newlines,
        // carriage returns and tabs become spaces, so the Data cell stays on one line.
        if(info!=null && info.Length>128)
        {
          info = info.Substring(0,128);
          info+="...";
        }
        if(info!=null)
          info = info.Replace("\n"," ").Replace("\r"," ").Replace("\t"," ");
        dr[8] = info==null ? "[!ERROR!]" : info;
      }
    }


    /// <summary>
    /// Rebuilds the filter on each edit from a comma-separated list of connection IDs.
    /// </summary>
    private void textBoxConnectionFilter_TextChanged(object sender, System.EventArgs e)
    {
      ConnectionFilterSet.Clear();
      string filterCS = textBoxConnectionFilter.Text;
      foreach(string cs in filterCS.Split(','))
      {
        // Entries that ParseInt32 turns into -1 or less are skipped. If no entry is kept, the set
        // stays empty and the filter lets everything through.
        int c = Stuff.ParseInt32(cs,-1);
        if(-1<c)
          ConnectionFilterSet[c] = true;
      }
    }
	}
}
