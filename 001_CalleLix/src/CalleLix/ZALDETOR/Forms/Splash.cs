/*
 * A borderless, top-most startup window centered on the screen, with no control box and no taskbar
 * entry.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms {
	public class Splash : System.Windows.Forms.Form {
		private System.ComponentModel.Container components = null;

		public Splash() {
			InitializeComponent();
			TopMost = true;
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
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 266);
			this.ControlBox = false;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Splash";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Splash";
		}
		#endregion

		/// <summary>
		/// Ignores assigned values and returns null; subclasses can override it.
		/// </summary>
		public virtual string LoadMessage
		{
			get{return null;}
			set{}
		}

		/// <summary>
		/// A splash that never shows: it has zero size, is minimized, paints nothing, and hides
		/// itself again whenever it becomes visible.
		/// </summary>
		public class InvisibleSplash : Splash
		{
			public InvisibleSplash() : base()
			{
				Size = new Size(0,0);
				Visible = false;
				WindowState = FormWindowState.Minimized;
			}
			protected override void OnPaint(PaintEventArgs e)
			{
			}
			protected override void OnPaintBackground(PaintEventArgs pevent)
			{
			}
			protected override void OnVisibleChanged(EventArgs e)
			{
				base.OnVisibleChanged (e);
				if (Visible)
				{
					Visible = false;
				}
			}
		}
	}
}
