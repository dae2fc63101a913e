/*
 * Shows trace output in a read-only monospaced text box through a TextBoxTraceListener built after
 * InitializeComponent. The listener's Pause follows the page's GUIPaused. Task-attributed
 * properties toggle incoming and outgoing header logging on ServentBase.Vs, and Clear empties the
 * box while holding the mutex m.
 */
#region Using directives

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

using TD.SandBar;

using CalleLix.Swapper.P2PStack;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Diagnostics;
using CalleLix.ZALDETOR.Forms;

#endregion

namespace CalleLix.Swapper.Swapper
{
	public class TracePage : PageBase
	{
		private System.Windows.Forms.TextBox textBox;
		public TextBoxTraceListener tltb;
		private System.ComponentModel.Container components = null;

		public TracePage() : base("Trace", Images.PageIcons.LargeImageList.Images[8])
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Created only after InitializeComponent because it needs the text box instance.
			tltb=new TextBoxTraceListener(textBox,true);
		}

		protected override void OnGUIPausedChanged(EventArgs e)
		{
			base.OnGUIPausedChanged (e);
			// Keeps the listener's pause in step with every change to the page's paused state.
			tltb.Pause=this.GUIPaused;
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

		[Task("Page Tasks","Log Incoming Headers")]
		public bool LogIncomingHeaders { set { ServentBase.Vs.LogIncomingHeaders=value; } get { return ServentBase.Vs.LogIncomingHeaders; } }

		[Task("Page Tasks","Log Outgoing Headers")]
		public bool LogOutgoingHeaders { set { ServentBase.Vs.LogOutgoingHeaders=value; } get { return ServentBase.Vs.LogOutgoingHeaders; } }

		[Task("Page Tasks","Clear")]
		public void Clear_Click()
		{
			// Must run on the GUI thread; holding m keeps the clear from interleaving with other
			// holders of that mutex.
			DebugMessages.Assert(!InvokeRequired);
			m.WaitOne();
			this.textBox.Text="";
			m.ReleaseMutex();
		}

		[Task("Page Tasks","Pause",null)]
		public override bool GUIPaused
		{
			set { base.GUIPaused = value; }
			get { return base.GUIPaused; }
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.textBox = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			this.textBox.AcceptsReturn = true;
			this.textBox.BackColor = System.Drawing.SystemColors.Window;
			this.textBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textBox.Font = new System.Drawing.Font("Courier New", 7.8F);
			this.textBox.Location = new System.Drawing.Point(0, 0);
			this.textBox.Multiline = true;
			this.textBox.Name = "textBox";
			this.textBox.ReadOnly = true;
			this.textBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBox.Size = new System.Drawing.Size(782, 546);
			this.textBox.TabIndex = 100;
			this.textBox.Text = "";
			// 
			// TracePage
			// 
			this.Controls.Add(this.textBox);
			this.Name = "TracePage";
			this.Size = new System.Drawing.Size(782, 546);
			this.ResumeLayout(false);

		}

		#endregion
	}
}
