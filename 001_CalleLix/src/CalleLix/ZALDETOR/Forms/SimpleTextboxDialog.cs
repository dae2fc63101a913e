/*
 * A prompt dialog showing a message, one input control and OK/Cancel buttons. Init sets the title
 * and message and can swap the built-in text box for any control, which takes over the box's size,
 * place and docking. On Load, the last control in the input panel gets focus and, if enabled,
 * Enter handling. The form's height follows the message text, and CloseState records which button
 * closed it.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms {

	public class SimpleTextboxDialog : SimpleDialogForm {

		public System.Windows.Forms.Label labelMessage;
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Panel panel2;
		public System.Windows.Forms.TextBox textBox;
		private System.Windows.Forms.Panel panelDialogButtons;
		private System.Windows.Forms.Panel panelPadder;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Checked on each key press, whereas OnEnterSubmit decides at load whether the handler is
		/// attached at all.
		/// </summary>
		public bool OkOnEnter = true;

		public SimpleTextboxDialog() {
			InitializeComponent();
		}

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.labelMessage = new System.Windows.Forms.Label();
			this.buttonOk = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.panelPadder = new System.Windows.Forms.Panel();
			this.panelDialogButtons = new System.Windows.Forms.Panel();
			this.panel2 = new System.Windows.Forms.Panel();
			this.textBox = new System.Windows.Forms.TextBox();
			this.panelPadder.SuspendLayout();
			this.panelDialogButtons.SuspendLayout();
			this.panel2.SuspendLayout();
			this.SuspendLayout();
			// 
			// labelMessage
			// 
			this.labelMessage.Dock = System.Windows.Forms.DockStyle.Top;
			this.labelMessage.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelMessage.Location = new System.Drawing.Point(8, 8);
			this.labelMessage.Name = "labelMessage";
			this.labelMessage.Size = new System.Drawing.Size(376, 32);
			this.labelMessage.TabIndex = 0;
			this.labelMessage.Text = "label1";
			this.labelMessage.TextChanged += new System.EventHandler(this.labelMessage_TextChanged);
			// 
			// buttonOk
			// 
			this.buttonOk.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.buttonOk.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonOk.Location = new System.Drawing.Point(200, 0);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Size = new System.Drawing.Size(80, 24);
			this.buttonOk.TabIndex = 0;
			this.buttonOk.Text = "OK";
			this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonCancel.Location = new System.Drawing.Point(296, 0);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(80, 24);
			this.buttonCancel.TabIndex = 1;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// panelPadder
			// 
			this.panelPadder.Controls.Add(this.panelDialogButtons);
			this.panelPadder.Controls.Add(this.panel2);
			this.panelPadder.Controls.Add(this.labelMessage);
			this.panelPadder.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelPadder.DockPadding.All = 8;
			this.panelPadder.Location = new System.Drawing.Point(0, 0);
			this.panelPadder.Name = "panelPadder";
			this.panelPadder.Size = new System.Drawing.Size(392, 162);
			this.panelPadder.TabIndex = 4;
			// 
			// panelDialogButtons
			// 
			this.panelDialogButtons.Controls.Add(this.buttonCancel);
			this.panelDialogButtons.Controls.Add(this.buttonOk);
			this.panelDialogButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panelDialogButtons.Location = new System.Drawing.Point(8, 130);
			this.panelDialogButtons.Name = "panelDialogButtons";
			this.panelDialogButtons.Size = new System.Drawing.Size(376, 24);
			this.panelDialogButtons.TabIndex = 0;
			// 
			// panel2
			// 
			this.panel2.Controls.Add(this.textBox);
			this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel2.DockPadding.Top = 8;
			this.panel2.Location = new System.Drawing.Point(8, 40);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(376, 40);
			this.panel2.TabIndex = 4;
			// 
			// textBox
			// 
			this.textBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textBox.Location = new System.Drawing.Point(0, 8);
			this.textBox.Name = "textBox";
			this.textBox.Size = new System.Drawing.Size(376, 20);
			this.textBox.TabIndex = 0;
			this.textBox.Text = "textBox1";
			// 
			// SimpleTextboxDialog
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(392, 162);
			this.Controls.Add(this.panelPadder);
			this.Name = "SimpleTextboxDialog";
			this.Text = "SimpleTextboxDialog";
			this.Load += new System.EventHandler(this.SimpleTextboxDialog_Load);
			this.panelPadder.ResumeLayout(false);
			this.panelDialogButtons.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void textBox_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			if (OkOnEnter && '\r'==e.KeyChar)
			{
				buttonOk_Click(sender, e);
				e.Handled = true;
			}
		}

		/// <summary>
		/// Stays Invalid until OK or Cancel is clicked, so closing the window another way leaves it
		/// Invalid.
		/// </summary>
		public Ternary CloseState = Ternary.Invalid;

		private void buttonOk_Click(object sender, System.EventArgs e)
		{
			CloseState = Ternary.True;
			Close();
		}

		private void buttonCancel_Click(object sender, System.EventArgs e)
		{
			CloseState = Ternary.False;
			Close();
		}

		public void Init(string title, string message, string initialValue)
		{
			// Passing no control keeps the built-in text box in place.
			Init(title, message, (TextBox) null);
			textBox.Text = initialValue;
		}

		public void Init(string title, string message, TextBox t)
		{
			Init(title, message, (Control) t);
		}

		public void Init(string title, string message, Control c)
		{
			Text = title;
			labelMessage.Text = message;
			if (c != null)
			{
				c.Width = textBox.Width;
				c.Height = textBox.Height;
				c.TabIndex = textBox.TabIndex;
				c.Location = textBox.Location;
				c.Dock = textBox.Dock;
				textBox.Hide();
				c.Visible = true;
				// Added last, so it is the control that SimpleTextboxDialog_Load picks up.
				textBox.Parent.Controls.Add(c);
			}
		}

		private bool OnEnterSubmit_p = true;
		[Category("Behavior")]
		[DefaultValue(true)]
		public bool OnEnterSubmit
		{
			[System.Diagnostics.DebuggerStepThrough]
			get
			{
				return OnEnterSubmit_p;
			}
			[System.Diagnostics.DebuggerStepThrough]
			set
			{
				OnEnterSubmit_p = value;
			}
		}

		private void SimpleTextboxDialog_Load(object sender, System.EventArgs e)
		{
			try
			{
				// Any exception here is swallowed, leaving the dialog without focus or Enter
				// handling.
				Control c = panel2.Controls[panel2.Controls.Count - 1];
				if (OnEnterSubmit)
				{
					c.KeyPress += new KeyPressEventHandler(textBox_KeyPress);
				}
				c.Focus();
				c.Select();
			}
			catch (Exception)
			{
			}
		}

		private void labelMessage_TextChanged(object sender, System.EventArgs e)
		{
			System.Drawing.Graphics g = GUIStuff.g;
			{
				// Example with the designer sizes: a message measuring 32 pixels high gives a
				// client height of 32 + 40 + 24 + 8 + 8 = 112.
				SizeF dim = g.MeasureString(labelMessage.Text, labelMessage.Font, labelMessage.Parent.Width, StringFormat.GenericDefault);
				int height = dim.ToSize().Height;
				labelMessage.AutoSize = false;
				labelMessage.Height = height;
				height += panel2.Height + panelDialogButtons.Height;
				height += panelPadder.DockPadding.Top + panelPadder.DockPadding.Bottom;
				ClientSize = new Size(ClientSize.Width, height);
			}
		}
	}
}
