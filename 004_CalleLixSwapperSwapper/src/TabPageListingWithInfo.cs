/*
 * Adds a details panel, docked on the right behind a splitter, to the base listing page. Both
 * start hidden. They open when the info panel data changes and an info control is set, and they
 * close when Close is pressed, when the info control is set to null, or when the no-listing label
 * is shown. The splitter width is set only the first time the panel opens, so a width the user
 * drags to later is kept.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.ApplicationBlocks.ExceptionManagement;

using CalleLix.ZALDETOR;
using static CalleLix.ZALDETOR.Forms.GUIContainer;
using CalleLix.Swapper.P2PStack;

namespace CalleLix.Swapper.Swapper
{
  public class TabPageListingWithInfo : TabPageListing
  {
		MoreInfo moreInfo1;
    private System.Windows.Forms.Splitter splitter1;
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components=null;
    /// <summary>
    /// Counts ResizeSplitter calls; while it is zero, the next opening sets the starting width.
    /// </summary>
    private int ResizeSplitterCalls=0;
    protected int MoreInfoInitialMaxWidth=320;
    protected int MoreInfoInitialMinWidth=48;

		public TabPageListingWithInfo()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// The base page's info content goes into the MoreInfo panel's content area.
			InfoPanel=moreInfo1.panelContent;
			InfoPanelDataChanged+=new EventHandler(TabPageListingWithInfo_InfoPanelDataChanged);
			moreInfo1.ClosePressed+=new EventHandler(moreInfo1_ClosePressed);
		}

		protected override bool LabelNoListingShown
		{
			get
			{
				return base.LabelNoListingShown;
			}
			set
			{
				// This setter can run while splitter1 or moreInfo1 are still null, for example
				// before InitializeComponent has run, so the panel is only toggled once both
				// exist.
				if (null!=splitter1 && null!=moreInfo1)
				{
					if (value)
						moreInfo1_ClosePressed(this, EventArgs.Empty);
					else
						TabPageListingWithInfo_InfoPanelDataChanged(this, EventArgs.Empty);
				}
				base.LabelNoListingShown=value;
			}
		}

		protected override Control InfoPanelControl
		{
			get
			{
				return base.InfoPanelControl;
			}
			set
			{
				base.InfoPanelControl=value;
				if (null==value)
					moreInfo1_ClosePressed(this, EventArgs.Empty);
				else
					TabPageListingWithInfo_InfoPanelDataChanged(this, EventArgs.Empty); 
			}
		}

		private void moreInfo1_ClosePressed(object sender, EventArgs e)
		{
			splitter1.Visible=false;
			moreInfo1.Visible=false;
		}

		private void TabPageListingWithInfo_InfoPanelDataChanged(object sender, EventArgs e)
		{
			// If the panel is already open it is left as it is, including the width the user set.
			if (splitter1.Visible)
				return;
			if (null==InfoPanelControl)
				moreInfo1_ClosePressed(sender, e);
			else
			{
				if (0==ResizeSplitterCalls)
					ResizeSplitter();
				splitter1.Visible=true;
				moreInfo1.Visible=true;
			}
		}

		protected void ResizeSplitter()
		{
			++ResizeSplitterCalls;
			// The panel gets its full starting width only when at least 32 pixels are left for the
			// list. For example, a width of 880 gives 320, while a width of 300 gives 300/2-1 =
			// 149.
			if (Width>MoreInfoInitialMaxWidth+32)
			{
				splitter1.SplitPosition=MoreInfoInitialMaxWidth;
			}
			else
			{
				splitter1.SplitPosition=Math.Max(0, Width/2-1);
			}
		}

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null) 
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
		this.moreInfo1 = new CalleLix.Swapper.Swapper.MoreInfo();
		this.splitter1 = new System.Windows.Forms.Splitter();
		this.SuspendLayout();
		// 
		// labelNoListing
		// 
		this.labelNoListing.Name = "labelNoListing";
		this.labelNoListing.Size = new System.Drawing.Size(880, 616);
		// 
		// listView
		// 
		this.listView.Name = "listView";
		this.listView.Size = new System.Drawing.Size(296, 616);
		// 
		// moreInfo1
		// 
		this.moreInfo1.Dock = System.Windows.Forms.DockStyle.Right;
		this.moreInfo1.Location = new System.Drawing.Point(304, 0);
		this.moreInfo1.Name = "moreInfo1";
		this.moreInfo1.Size = new System.Drawing.Size(576, 616);
		this.moreInfo1.TabIndex = 103;
		this.moreInfo1.Visible = false;
		// 
		// splitter1
		// 
		this.splitter1.Dock = System.Windows.Forms.DockStyle.Right;
		this.splitter1.Location = new System.Drawing.Point(296, 0);
		this.splitter1.Name = "splitter1";
		this.splitter1.Size = new System.Drawing.Size(8, 616);
		this.splitter1.TabIndex = 104;
		this.splitter1.TabStop = false;
		this.splitter1.Visible = false;
		// 
		// TabPageListingWithInfo
		// 
		this.Controls.AddRange(new System.Windows.Forms.Control[] {
																	  this.splitter1,
																	  this.moreInfo1});
		this.Name = "TabPageListingWithInfo";
		this.Size = new System.Drawing.Size(880, 616);
		this.Controls.SetChildIndex(this.labelNoListing, 0);
		this.Controls.SetChildIndex(this.moreInfo1, 0);
		this.Controls.SetChildIndex(this.splitter1, 0);
		this.Controls.SetChildIndex(this.listView, 0);
		this.ResumeLayout(false);

	}
    #endregion
  }
}
