/*
 * A resizable text window with a single multiline text box. Create shows it modeless as an owned
 * form of the given form, using that form's icon, and returns it.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms {
	public class TextPopup : SimpleDialogForm {
		public class Vs {
			/// <summary>
			/// Read by each new popup, so changing it affects later popups only.
			/// </summary>
			public static System.Drawing.Color BackColor = System.Drawing.SystemColors.Window;
			public Vs() {
			}
		}

		public static Form Create(Form f, string title, string text, bool ReadOnly, bool FixedFont) {
			Form ff = new TextPopup(f.Icon, title, text, ReadOnly, FixedFont);
			ff.StartPosition = FormStartPosition.CenterParent;
			// Owned forms stay above their owner and close with it.
			f.AddOwnedForm(ff);
			ff.Show();
			return ff;
		}

		private System.Windows.Forms.TextBox textBox1;
		private System.ComponentModel.Container components = null;

		public TextPopup(Icon icon, string title, string text, bool ReadOnly, bool FixedFont) {
			InitializeComponent();
			if (icon != null) {
				Icon = icon;
			}
			Text = title;
			textBox1.BackColor = Vs.BackColor;
			textBox1.ReadOnly = ReadOnly;
			// The text is passed through Stuff.N2RN before it is displayed.
			textBox1.Text = Stuff.N2RN(text);
			if (FixedFont) {
				this.textBox1.AcceptsReturn = true;
				textBox1.Font = new Font("Courier New", 7.8f);
			}
			this.textBox1.SelectionLength = 0;
		}

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent() {
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// textBox1
			// 
			this.textBox1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBox1.Size = new System.Drawing.Size(592, 366);
			this.textBox1.TabIndex = 0;
			this.textBox1.Text = "";
			this.textBox1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBox1_KeyDown);
			// 
			// TextPopup
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ShowInTaskbar = false;
			this.ClientSize = new System.Drawing.Size(592, 366);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.textBox1});
			this.Name = "TextPopup";
			this.Text = "TextPopup";
			this.ResumeLayout(false);

		}
		#endregion

		private void textBox1_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Modifiers must be exactly Control, so Ctrl+Shift+A does not select all.
			if (e.Modifiers == Keys.Control && e.KeyCode == Keys.A)
			{
				textBox1.SelectAll();
			}
		}
	}
}
