/*
 * Shows trace output in a read-only text box and lets the user pause it, clear it and change the
 * trace detail. A TextBoxTraceListener writes into the text box. The Pause check box and the
 * GUIPaused property keep the listener's Pause flag and the box in step. The Verbose check box
 * sets the level of the general and network trace switches.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using CalleLix.ZALDETOR.Diagnostics;

namespace CalleLix.Swapper.Swapper
{
	public class TraceTabPage : TabPageBase
	{
		public bool GUIPaused
		{
			get
			{
				return tltb.Pause;
			}
			set
			{
				// Setting Checked fires checkBoxPause_Changed, which sets GUIPaused again with the
				// same value. This equality test stops that second call from setting Checked, so
				// the exchange ends after one round.
				if (value != checkBoxPause.Checked)
				{
					checkBoxPause.Checked = value;
				}
				tltb.Pause = value;
			}
		}


		public TraceTabPage() : base()
		{
			InitializeComponent();
			buttonClear.Image = Images.Clear;
			// If this turns the box on, CheckedChanged fires now and the handler sets both
			// switches to Verbose. That handler does not use tltb, so it can run before the
			// listener exists.
			checkBoxVerbose.Checked = CalleLix.Swapper.P2PStack.ServentBase.Vs.tsGeneral.TraceVerbose;
			tltb = new TextBoxTraceListener(this.textBox, true);
			// Needs tltb from the line above, since GUIPaused reads its Pause flag.
			checkBoxPause.Checked = GUIPaused;
		}
        public CalleLix.ZALDETOR.Diagnostics.TextBoxTraceListener tltb;
        private CalleLix.ZALDETOR.Forms.XButton buttonClear;
        private System.Windows.Forms.CheckBox checkBoxVerbose;
        private System.Windows.Forms.TextBox textBox;
        private System.Windows.Forms.CheckBox checkBoxPause;
        private CalleLix.ZALDETOR.Forms.ControlBar controlBar1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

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

		protected void checkBoxPause_Changed(object sender, EventArgs e)
		{
			DebugMessages.Assert(!InvokeRequired);
			CheckBox cb = (CheckBox)sender;
			GUIPaused = cb.Checked;
		}


        protected void checkBoxVerbose_Changed(object sender, System.EventArgs e)
        {
            DebugMessages.Assert(!InvokeRequired);
            CheckBox cb = (CheckBox)sender;
            // Checked sets both switches to Verbose; unchecked drops both to Warning.
            if (cb.Checked)
            {
                CalleLix.Swapper.P2PStack.ServentBase.Vs.tsGeneral.Level = TraceLevel.Verbose;
                CalleLix.Swapper.P2PStack.ServentBase.Vs.tsNetwork.Level = TraceLevel.Verbose;
            }
            else
            {
                CalleLix.Swapper.P2PStack.ServentBase.Vs.tsGeneral.Level = TraceLevel.Warning;
                CalleLix.Swapper.P2PStack.ServentBase.Vs.tsNetwork.Level = TraceLevel.Warning;
            }
        }


        protected void buttonClear_Click(object sender, System.EventArgs e)
        {
            DebugMessages.Assert(!InvokeRequired);
            // The text box is emptied only while m is held.
            m.WaitOne();
            textBox.Text = "";
            m.ReleaseMutex();
        }


		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.textBox = new System.Windows.Forms.TextBox();
			this.checkBoxVerbose = new System.Windows.Forms.CheckBox();
			this.buttonClear = new CalleLix.ZALDETOR.Forms.XButton();
			this.checkBoxPause = new System.Windows.Forms.CheckBox();
			this.controlBar1 = new CalleLix.ZALDETOR.Forms.ControlBar();
			((System.ComponentModel.ISupportInitialize)(this.buttonClear)).BeginInit();
			this.controlBar1.SuspendLayout();
			this.SuspendLayout();
			// 
			// textBox
			// 
			this.textBox.AcceptsReturn = true;
			this.textBox.BackColor = System.Drawing.SystemColors.Window;
			this.textBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textBox.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 7.8F);
			this.textBox.Location = new System.Drawing.Point(0, 64);
			this.textBox.Multiline = true;
			this.textBox.Name = "textBox";
			this.textBox.ReadOnly = true;
			this.textBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBox.Size = new System.Drawing.Size(782, 482);
			this.textBox.TabIndex = 100;
			this.textBox.Text = "";
			// 
			// checkBoxVerbose
			// 
			this.checkBoxVerbose.Location = new System.Drawing.Point(296, 16);
			this.checkBoxVerbose.Name = "checkBoxVerbose";
			this.checkBoxVerbose.Size = new System.Drawing.Size(160, 24);
			this.checkBoxVerbose.TabIndex = 2;
			this.checkBoxVerbose.Text = "&Verbose Trace";
			this.checkBoxVerbose.CheckedChanged += new System.EventHandler(this.checkBoxVerbose_Changed);
			// 
			// buttonClear
			// 
			this.buttonClear.BorderEffects = false;
			this.buttonClear.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonClear.ForeColor = System.Drawing.SystemColors.ControlText;
			this.buttonClear.ImageMissing = new System.Drawing.Size(0, 0);
			this.buttonClear.Location = new System.Drawing.Point(8, 16);
			this.buttonClear.Name = "buttonClear";
			this.buttonClear.Size = new System.Drawing.Size(28, 17);
			this.buttonClear.TabIndex = 0;
			this.buttonClear.Text = "&Clear";
			this.buttonClear.ToolTipText = null;
			this.buttonClear.Click += new System.EventHandler(this.buttonClear_Click);
			// 
			// checkBoxPause
			// 
			this.checkBoxPause.Location = new System.Drawing.Point(80, 16);
			this.checkBoxPause.Name = "checkBoxPause";
			this.checkBoxPause.Size = new System.Drawing.Size(160, 24);
			this.checkBoxPause.TabIndex = 3;
			this.checkBoxPause.Text = "&Pause";
			this.checkBoxPause.CheckedChanged += new System.EventHandler(this.checkBoxPause_Changed);
			// 
			// controlBar1
			// 
			this.controlBar1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.buttonClear,
																					  this.checkBoxPause,
																					  this.checkBoxVerbose});
			this.controlBar1.Dock = System.Windows.Forms.DockStyle.Top;
			this.controlBar1.Name = "controlBar1";
			this.controlBar1.Size = new System.Drawing.Size(782, 64);
			this.controlBar1.TabIndex = 101;
			// 
			// TraceTabPage
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.textBox,
																		  this.controlBar1});
			this.Name = "TraceTabPage";
			this.Size = new System.Drawing.Size(782, 546);
			((System.ComponentModel.ISupportInitialize)(this.buttonClear)).EndInit();
			this.controlBar1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
