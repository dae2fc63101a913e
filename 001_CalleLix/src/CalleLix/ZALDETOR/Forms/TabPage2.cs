/*
 * A tab page whose background becomes white when UxTheme reports the application as themed. The
 * parameterless constructor uses empty text.
 */
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace CalleLix.ZALDETOR.Forms {
	public class TabPage2 : System.Windows.Forms.TabPage {
		public TabPage2() : this("")
		{
		}

		private System.ComponentModel.Container components = null;

		public TabPage2(string text) : base(text) {
			InitializeComponent();
			// Checked once at construction, so a later theme change does not update the color.
			if (UxTheme.IsAppThemed) {
				BackColor = Color.White;
			}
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
			components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
