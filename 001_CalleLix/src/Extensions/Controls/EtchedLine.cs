using System.ComponentModel;
using System.Drawing;

using System.Windows.Forms;

namespace Extensions.Controls
{
	/// <summary>
	/// EtchedLine
	/// </summary>
	public class EtchedLine : UserControl
	{
		private System.ComponentModel.Container components = null;

		public EtchedLine()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint (e);

			// force height otherwise control
			// control looks odd in design mode
			this.Height=2;
			DrawLines();
		}

		private void DrawLines()
		{
			// Create a graphics object
			System.Drawing.Graphics g=this.CreateGraphics();

			// draw dark pen
			System.Drawing.Pen penDark=
				new
				System.Drawing.Pen(
				System.Drawing.SystemColors.ControlDark);

			penDark.Width=1;

			// The dark row at y=0 above the light row at y=1 produces the etched look. Both lines
			// stop at Width-2.
			g.DrawLine(
				penDark,
				new System.Drawing.Point(0,0),
				new System.Drawing.Point(this.Width-2,0));
			penDark.Dispose();
			g.Dispose();


			// Create a second graphics object
			System.Drawing.Graphics gLight=this.CreateGraphics();

			// draw light pen
			System.Drawing.Pen penLight=
				new
				System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight);

			penLight.Width=1;

			gLight.DrawLine(
				penLight,
				new System.Drawing.Point(0,1),
				new System.Drawing.Point(this.Width-2,1));
			penLight.Dispose();
			gLight.Dispose();

		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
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
			this.Name = "EtchedLine";
            this.Size = new System.Drawing.Size(152, 3);
		}
		#endregion
	}
}
