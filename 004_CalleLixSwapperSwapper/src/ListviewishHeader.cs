/*
 * Title and CloseVisible only forward to the label's text and the button's visibility, so the
 * header keeps no state of its own. A click on the button is relayed by xButtonClose_Click to the
 * handlers ClosePressed holds, with the header as sender.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace CalleLix.Swapper.Swapper
{
	/// <summary>
	/// A strip drawn like a list view's column header: a title on the left and, while CloseVisible,
	/// a small close button on the right that raises ClosePressed.
	/// </summary>
	public class ListviewishHeader : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.Label labelTitle;
		private CalleLix.ZALDETOR.Forms.XButton xButtonClose;
		private System.ComponentModel.Container components = null;

		public ListviewishHeader()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Builds a ready header in one step. A null handler adds nothing to the event.
		/// </summary>
		public ListviewishHeader(string title, EventHandler closePressed) : this()
		{
			Title=title;
			ClosePressed+=closePressed;
		}

		[Category("Appearance")]
		[Browsable(true)]
		public string Title
		{
			get {return labelTitle.Text;}
			set {labelTitle.Text=value;}
		}

		[Category("Appearance")]
		[Browsable(true)]
		public bool CloseVisible
		{
			get {return xButtonClose.Visible;}
			set {xButtonClose.Visible=value;}
		}

		event EventHandler closePressed;
		/// <summary>
		/// The Synchronized accessors lock on this instance, so handlers added or removed from
		/// several threads do not lose each other.
		/// </summary>
		public event EventHandler ClosePressed
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {closePressed+=value;}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {closePressed-=value;}
		}

		private void xButtonClose_Click(object sender, System.EventArgs e)
		{
			// With no subscribers a click does nothing.
			if (closePressed!=null)
				closePressed(this,EventArgs.Empty);
		}

		/// <summary>
		/// The raised edge of a column header, over the background colour or image.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			ControlPaint.DrawBorder3D(e.Graphics,ClientRectangle,Border3DStyle.RaisedInner);
		}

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
		private void InitializeComponent()
		{
			this.labelTitle = new System.Windows.Forms.Label();
			this.xButtonClose = new CalleLix.ZALDETOR.Forms.XButton();
			((System.ComponentModel.ISupportInitialize)(this.xButtonClose)).BeginInit();
			this.SuspendLayout();
			// 
			// labelTitle
			// 
			this.labelTitle.BackColor = System.Drawing.Color.Transparent;
			this.labelTitle.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelTitle.Name = "labelTitle";
			this.labelTitle.Padding = new System.Windows.Forms.Padding(4, 0, 0, 0);
			this.labelTitle.TabIndex = 0;
			this.labelTitle.Text = "Title";
			this.labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// xButtonClose
			// 
			this.xButtonClose.MakeTransparent();
			this.xButtonClose.BorderEffects = false;
			this.xButtonClose.Cursor = System.Windows.Forms.Cursors.Hand;
			this.xButtonClose.Dock = System.Windows.Forms.DockStyle.Right;
			this.xButtonClose.ForeColor = System.Drawing.SystemColors.ControlText;
			this.xButtonClose.ImageMissing = new System.Drawing.Size(0, 0);
			this.xButtonClose.Name = "xButtonClose";
			this.xButtonClose.Size = new System.Drawing.Size(20, 20);
			this.xButtonClose.TabIndex = 1;
			this.xButtonClose.Text = "x";
			this.xButtonClose.ToolTipText = "Close";
			this.xButtonClose.Click += new System.EventHandler(this.xButtonClose_Click);
			// 
			// ListviewishHeader
			// 
			this.BackColor = System.Drawing.SystemColors.Control;
			this.Controls.Add(this.labelTitle);
			this.Controls.Add(this.xButtonClose);
			this.Name = "ListviewishHeader";
			this.Size = new System.Drawing.Size(200, 20);
			((System.ComponentModel.ISupportInitialize)(this.xButtonClose)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion
	}
}
