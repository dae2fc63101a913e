/*
 * Shows tips from an embedded text resource that is read once and shared by every dialog instance.
 * The static TipPointer and ShowOnStartup carry state between dialogs. Each dialog copies
 * TipPointer, steps forward once in the constructor so that a new tip appears, and writes the
 * pointer and checkbox back only when the Close button's click handler runs.
 */
#region Using directives

using System;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Collections.Specialized;

using Ipc = System.Web.Services.Protocols;

using CalleLix.Swapper.P2PStack;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;

#endregion

namespace CalleLix.Swapper.Swapper
{
	public class TipOfTheDay : SimpleDialogForm
	{
		private System.Windows.Forms.Panel panelBottom;
		private System.Windows.Forms.Button buttonNext;
		private System.Windows.Forms.Button buttonPrevious;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.CheckBox checkBoxShowOnStartup;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.TextBox textBoxTip;
		/// <summary>
		/// Position of this dialog within Tips; it may briefly fall out of range until ShowTip
		/// wraps it.
		/// </summary>
		protected int MyTipPointer;

		public static int TipPointer=0;
		public static bool ShowOnStartup=true;

		private static string[] Tips_p;

		/// <summary>
		/// Loaded on first use; each resource line becomes one tip, with a literal backslash-t
		/// turned into a tab and backslash-n into CR LF.
		/// </summary>
		private static string[] Tips
		{
			get
			{
				if (Tips_p==null)
				{
					StreamReader sr=new StreamReader(App.GetEmbeddedResourceAsStream("TipOfTheDay.txt"));
					StringCollection sc=new StringCollection();
					while (true)
					{
						string s=sr.ReadLine();
						if (s==null)
							break;
						s=s.Replace("\\t","\t").Replace("\\n","\r\n");
						sc.Add(s);
					}
					sr.Close();
					Tips_p=Stuff.StringCollectionToStringArray(sc);
				}
				return Tips_p;
			}
		}

		private System.ComponentModel.IContainer components = null;

		public TipOfTheDay()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			MyTipPointer=TipPointer;
			// Advances past the saved position, so a saved TipPointer of 3 shows tip 4.
			buttonNext_Click(this,EventArgs.Empty);
			this.checkBoxShowOnStartup.Checked=ShowOnStartup;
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
			this.panelBottom = new System.Windows.Forms.Panel();
			this.checkBoxShowOnStartup = new System.Windows.Forms.CheckBox();
			this.buttonNext = new System.Windows.Forms.Button();
			this.buttonPrevious = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.panel1 = new System.Windows.Forms.Panel();
			this.textBoxTip = new System.Windows.Forms.TextBox();
			this.panelBottom.SuspendLayout();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// panelBottom
			// 
			this.panelBottom.Controls.Add(this.checkBoxShowOnStartup);
			this.panelBottom.Controls.Add(this.buttonNext);
			this.panelBottom.Controls.Add(this.buttonPrevious);
			this.panelBottom.Controls.Add(this.buttonCancel);
			this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panelBottom.Location = new System.Drawing.Point(0, 226);
			this.panelBottom.Name = "panelBottom";
			this.panelBottom.Size = new System.Drawing.Size(472, 56);
			this.panelBottom.TabIndex = 7;
			// 
			// checkBoxShowOnStartup
			// 
			this.checkBoxShowOnStartup.Checked = true;
			this.checkBoxShowOnStartup.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBoxShowOnStartup.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.checkBoxShowOnStartup.Location = new System.Drawing.Point(16, 16);
			this.checkBoxShowOnStartup.Name = "checkBoxShowOnStartup";
			this.checkBoxShowOnStartup.TabIndex = 1;
			this.checkBoxShowOnStartup.Text = "&Show on startup.";
			// 
			// buttonNext
			// 
			this.buttonNext.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonNext.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonNext.Location = new System.Drawing.Point(264, 16);
			this.buttonNext.Name = "buttonNext";
			this.buttonNext.Size = new System.Drawing.Size(88, 24);
			this.buttonNext.TabIndex = 3;
			this.buttonNext.Text = "&Next";
			this.buttonNext.Click += new System.EventHandler(this.buttonNext_Click);
			// 
			// buttonPrevious
			// 
			this.buttonPrevious.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonPrevious.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonPrevious.Location = new System.Drawing.Point(160, 16);
			this.buttonPrevious.Name = "buttonPrevious";
			this.buttonPrevious.Size = new System.Drawing.Size(88, 24);
			this.buttonPrevious.TabIndex = 2;
			this.buttonPrevious.Text = "&Previous";
			this.buttonPrevious.Click += new System.EventHandler(this.buttonPrevious_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonCancel.Location = new System.Drawing.Point(368, 16);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(88, 24);
			this.buttonCancel.TabIndex = 0;
			this.buttonCancel.Text = "&Close";
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.textBoxTip);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel1.DockPadding.All = 8;
			this.panel1.Location = new System.Drawing.Point(0, 112);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(472, 114);
			this.panel1.TabIndex = 8;
			// 
			// textBoxTip
			// 
			this.textBoxTip.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBoxTip.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textBoxTip.Location = new System.Drawing.Point(8, 8);
			this.textBoxTip.Multiline = true;
			this.textBoxTip.Name = "textBoxTip";
			this.textBoxTip.ReadOnly = true;
			this.textBoxTip.Size = new System.Drawing.Size(456, 98);
			this.textBoxTip.TabIndex = 0;
			this.textBoxTip.Text = "textBoxTip";
			// 
			// TipOfTheDay
			// 
			this.AcceptButton = this.buttonCancel;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(472, 282);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.panelBottom);
			this.MinimumSize = new System.Drawing.Size(480, 320);
			this.Name = "TipOfTheDay";
			this.Text = "Tip of the day";
			this.Controls.SetChildIndex(this.panelBottom, 0);
			this.Controls.SetChildIndex(this.panel1, 0);
			this.panelBottom.ResumeLayout(false);
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Wraps at both ends: with 5 tips, -1 becomes 4 and 5 becomes 0.
		/// </summary>
		private void ShowTip()
		{
			if (MyTipPointer<0)
				MyTipPointer=Tips.Length-1;
			if (MyTipPointer>=Tips.Length)
				MyTipPointer=0;
			textBoxTip.Text=Tips[MyTipPointer];
		}

		private void buttonPrevious_Click(object sender, System.EventArgs e)
		{
			MyTipPointer--;
			ShowTip();
		}

		private void buttonNext_Click(object sender, System.EventArgs e)
		{
			MyTipPointer++;
			ShowTip();
		}

		/// <summary>
		/// This handler is the only place the position and the startup choice are copied back to
		/// the statics.
		/// </summary>
		private void buttonCancel_Click(object sender, System.EventArgs e)
		{
			TipPointer=MyTipPointer;
			ShowOnStartup=this.checkBoxShowOnStartup.Checked;
			Close();
		}
	}
}
