/*
 * Draws a title bar with a title button on the left, a hidden-by-default close button and a right
 * panel of page controls on the right, and a center panel placed by hand in the middle. Set binds
 * the bar to a page through IGetPage. SetSubcontrols fills either panel. ResizeCenterPanel
 * recomputes the center panel's width and position when the title size, right panel size, close
 * button visibility or control size changes, but only after Load.
 */
#region Using directives

using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;

#endregion

namespace CalleLix.Swapper.Swapper
{
	public class TitleControl : System.Windows.Forms.UserControl
	{
		private CalleLix.ZALDETOR.Forms.XButton buttonTitle;
		private CalleLix.ZALDETOR.Forms.XButton xButtonClose;
		private CalleLix.ZALDETOR.Forms.Panel2 panelBackground;
		private System.Windows.Forms.Panel panelRight;
		private System.Windows.Forms.Panel panelCenter;
		/// <summary>
		/// Designer height, kept as the lower bound for Reheight.
		/// </summary>
		private int initialHeight;

		/// <summary>
		/// Clamp bounds for the computed center width; the minimum wins if both cannot hold.
		/// </summary>
		public int CenterPanelMinWidth = 80;
		public int CenterPanelMaxWidth=600;
		public int CenterPadding=32;
		
		protected IGetPage igp;
		private System.ComponentModel.Container components = null;

		public TitleControl()
		{
			InitializeComponent();
			initialHeight=Height;
		}

		public void Reheight(int idealHeight)
		{
			// Never shrinks below the designer height: Reheight(20) with an initial 38 keeps 38.
			Height=Math.Max(idealHeight,initialHeight);
		}

		[Category("Appearance")]
		[Browsable(true)]
		public string Title
		{
			get {return buttonTitle.Text;}
			set	{buttonTitle.Text=value;}
		}

		[Category("Appearance")]
		[Browsable(true)]
		public Image Image
		{
			get {return buttonTitle.Image;}
			set {buttonTitle.Image=value;}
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(TitleControl));
			this.buttonTitle = new CalleLix.ZALDETOR.Forms.XButton();
			this.panelBackground = new CalleLix.ZALDETOR.Forms.Panel2();
			this.panelCenter = new System.Windows.Forms.Panel();
			this.panelRight = new System.Windows.Forms.Panel();
			this.xButtonClose = new CalleLix.ZALDETOR.Forms.XButton();
			((System.ComponentModel.ISupportInitialize)(this.buttonTitle)).BeginInit();
			this.panelBackground.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.xButtonClose)).BeginInit();
			this.SuspendLayout();
			// 
			// buttonTitle
			// 
			this.buttonTitle.BackColor = System.Drawing.Color.Transparent;
			this.buttonTitle.BorderEffects = false;
			this.buttonTitle.Cursor = System.Windows.Forms.Cursors.Arrow;
			this.buttonTitle.Dock = System.Windows.Forms.DockStyle.Left;
			this.buttonTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F);
			this.buttonTitle.ForeColor = System.Drawing.SystemColors.ActiveCaption;
			this.buttonTitle.ImageMissing = new System.Drawing.Size(0, 0);
			this.buttonTitle.Location = new System.Drawing.Point(0, 0);
			this.buttonTitle.MouseEffects = false;
			this.buttonTitle.Name = "buttonTitle";
			this.buttonTitle.Size = new System.Drawing.Size(46, 38);
			this.buttonTitle.SizeChanged += new System.EventHandler(this.ResizeCenterPanel);
			this.buttonTitle.TabIndex = 5;
			this.buttonTitle.Text = "Title";
			this.buttonTitle.ToolTipText = null;
			// 
			// panelBackground
			// 
			this.panelBackground.BackColor = System.Drawing.SystemColors.Window;
			this.panelBackground.BackColor2 = System.Drawing.SystemColors.InactiveCaptionText;
			this.panelBackground.Controls.Add(this.panelCenter);
			this.panelBackground.Controls.Add(this.panelRight);
			this.panelBackground.Controls.Add(this.xButtonClose);
			this.panelBackground.Controls.Add(this.buttonTitle);
			this.panelBackground.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelBackground.Location = new System.Drawing.Point(0, 0);
			this.panelBackground.Name = "panelBackground";
			this.panelBackground.Size = new System.Drawing.Size(536, 38);
			this.panelBackground.TabIndex = 0;
			this.panelBackground.UseBackColorGradient = true;
			// 
			// panelCenter
			// 
			this.panelCenter.BackColor = System.Drawing.Color.Transparent;
			this.panelCenter.Dock = System.Windows.Forms.DockStyle.Right;
			this.panelCenter.Location = new System.Drawing.Point(217, 0);
			this.panelCenter.Name = "panelCenter";
			this.panelCenter.Size = new System.Drawing.Size(0, 38);
			this.panelCenter.TabIndex = 4;
			// 
			// panelRight
			// 
			this.panelRight.BackColor = System.Drawing.Color.Transparent;
			this.panelRight.Dock = System.Windows.Forms.DockStyle.Right;
			this.panelRight.Location = new System.Drawing.Point(417, 0);
			this.panelRight.Name = "panelRight";
			this.panelRight.Size = new System.Drawing.Size(0, 38);
			this.panelRight.TabIndex = 3;
			this.panelRight.SizeChanged += new System.EventHandler(this.ResizeCenterPanel);
			// 
			// xButtonClose
			// 
			this.xButtonClose.BackColor = System.Drawing.Color.Transparent;
			this.xButtonClose.BorderEffects = false;
			this.xButtonClose.Cursor = System.Windows.Forms.Cursors.Hand;
			this.xButtonClose.Dock = System.Windows.Forms.DockStyle.Right;
			this.xButtonClose.ForeColor = System.Drawing.SystemColors.ControlText;
			this.xButtonClose.Image = ((System.Drawing.Image)(resources.GetObject("xButtonClose.Image")));
			this.xButtonClose.ImageMissing = new System.Drawing.Size(0, 0);
			this.xButtonClose.Location = new System.Drawing.Point(505, 0);
			this.xButtonClose.Name = "xButtonClose";
			this.xButtonClose.Size = new System.Drawing.Size(31, 38);
			this.xButtonClose.TabIndex = 2;
			this.xButtonClose.ToolTipText = "Close this window.";
			this.xButtonClose.Visible = false;
			this.xButtonClose.Click += new System.EventHandler(this.xButtonClose_Click);
			this.xButtonClose.VisibleChanged += new System.EventHandler(this.ResizeCenterPanel);
			// 
			// TitleControl
			// 
			this.BackColor = System.Drawing.SystemColors.Control;
			this.Controls.Add(this.panelBackground);
			this.Load += new System.EventHandler(this.TitleControl_Load);
			this.Name = "TitleControl";
			this.Size = new System.Drawing.Size(536, 38);
			this.SizeChanged += new System.EventHandler(this.ResizeCenterPanel);
			((System.ComponentModel.ISupportInitialize)(this.buttonTitle)).EndInit();
			this.panelBackground.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.xButtonClose)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		public void Set(IGetPage igp, bool showTitle)
		{
			this.igp=igp;
			if (showTitle)
			{
				Image=igp.Image;
				Title=igp.Title;
			}
			else
			{
				Image=null;
				Title="";
			}
			CanClose=igp.Page.CanClose;
			// Rebinding always clears any page controls left from the previous page.
			PageControls=null;
		}

		public bool CanClose
		{
			get { return xButtonClose.Visible; }
			set { xButtonClose.Visible=value; }
		}

		/// <summary>
		/// Replaces parent's children and sizes parent to their summed widths. The controls are
		/// added from last to first with BringToFront, so the first array element docks last and
		/// ends up leftmost. Null or empty leaves the panel empty with width 0.
		/// </summary>
		void SetSubcontrols(Control parent,Control[] newOnes)
		{
			parent.Controls.Clear();
			int w=0;
			if (newOnes!=null)
			{
				for (int i=newOnes.Length-1;i>=0;i--)
				{
					Control c=newOnes[i];
					c.Dock=DockStyle.Right;
					parent.Controls.Add(c);
					c.BringToFront();
					w+=c.Width;
				}
			}
			parent.Width=w;
			ResizeCenterPanel(this,EventArgs.Empty);
		}

		public Control[]CenterControls
		{
			// Returns a new array, so changing it does not alter the panel; use the setter.
			get {return (Control[])((ArrayList)ArrayList.Adapter(panelCenter.Controls)).ToArray(typeof(Control)); }
			set {SetSubcontrols(panelCenter,value);}
		}

		public Control[]PageControls
		{
			get {return (Control[])((ArrayList)ArrayList.Adapter(panelRight.Controls)).ToArray(typeof(Control)); }
			set {SetSubcontrols(panelRight,value);}
		}

		event EventHandler closePressed;
		public event EventHandler ClosePressed
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {closePressed+=value;}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {closePressed-=value;}
		}

		private void xButtonClose_Click(object sender, System.EventArgs e)
		{
			// Listeners hear the press before the bound page, if any, is closed.
			if (closePressed!=null)
				closePressed(this,EventArgs.Empty);
			if (igp!=null)
				igp.Page.Close();
		}

		/// <summary>
		/// Example: Width 536, title width 46 and panelRight.Left 417 give RightWidth 119, so
		/// 536-2*(32+119)=234, within [80,600]; the left edge is (536-234)/2=151. The right width
		/// counts from panelRight.Left, so it includes the close button to its right. An empty
		/// center panel gets width 0.
		/// </summary>
		private void ResizeCenterPanel(object sender,EventArgs e)
		{
			if (!loaded)
				return;
			int LeftWidth=buttonTitle.Width;
			int RightWidth=Width-panelRight.Left;
			int mw=Math.Max(LeftWidth,RightWidth);
			mw=Width-2*(this.CenterPadding+mw);
			mw=Math.Min(mw,CenterPanelMaxWidth);
			mw=Math.Max(mw,CenterPanelMinWidth);
			if (this.panelCenter.Controls.Count==0)
				mw=0;

			Size sz=new Size(mw,Height);
			int pcl=(Width-mw)/2;
			if (panelCenter.Size!=sz || pcl!=panelCenter.Left)
			{
				// Docking is dropped so the explicit location holds, and layout is changed only
				// when the size or left edge differs.
				panelCenter.Dock=DockStyle.None;
				panelCenter.Location=new Point(pcl,0);
				panelCenter.BringToFront();
				panelCenter.Size=sz;
			}
		}

		/// <summary>
		/// The resize handlers are wired during InitializeComponent and may fire before Load; until
		/// this flag is set they return without doing anything.
		/// </summary>
		bool loaded=false;
		private void TitleControl_Load(object sender, System.EventArgs e)
		{
			loaded=true;
			ResizeCenterPanel(sender,e);
		}
	}
}
