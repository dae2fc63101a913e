namespace CalleLix.ZALDETOR.Forms
{
	using System.ComponentModel;
	using System.Windows.Forms;

	/// <summary>
	/// Base for controls that draw themselves. Painting goes through an off-screen buffer with no
	/// separate system erase, so subclasses should paint their whole area in OnPaint.
	/// </summary>
	public class OwnerDrawControl : System.Windows.Forms.UserControl
	{
		private System.ComponentModel.Container components = null;

		public OwnerDrawControl()
		{
			InitializeComponent();

			// These three styles only take effect together, and the combination avoids flicker.
			SetStyle(
                        ControlStyles.UserPaint | 
                        ControlStyles.DoubleBuffer |
                        ControlStyles.AllPaintingInWmPaint,                        
                        true);
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
