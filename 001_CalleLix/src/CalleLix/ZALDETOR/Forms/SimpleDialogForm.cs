/*
 * A base dialog form without minimize or maximize boxes, kept off the taskbar and centered on its
 * parent.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms {

	public class SimpleDialogForm : System.Windows.Forms.Form {
		public sealed class Vs {
			private Vs() {
			}
			/// <summary>
			/// Read at construction, so changing it affects only dialogs created afterwards.
			/// </summary>
			public static double Opacity = 1.0;
		}

		private System.ComponentModel.Container components = null;
		public bool UseOwnerIcon = true;

		public SimpleDialogForm() {
			InitializeComponent();
			Opacity = Vs.Opacity;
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
			this.ClientSize = new System.Drawing.Size(292, 262);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SimpleDialogForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "SimpleDialogForm";
			this.Load += new System.EventHandler(this.SimpleDialogForm_Load);

		}
		#endregion

		private void SimpleDialogForm_Load(object sender, System.EventArgs e)
		{
			// Owner must be set before the form loads for its icon to be copied.
			if (UseOwnerIcon && Owner != null)
			{
				Icon = Owner.Icon;
			}
		}
	}
}
