/*
 * Panel that can paint its background as a linear gradient, running from BackColor to BackColor2
 * in the chosen direction. The gradient is used only when UseBackColorGradient is set and there is
 * no BackgroundImage; otherwise the panel paints as usual. Each property setter invalidates the
 * panel, so changes show at once.
 */
namespace CalleLix.ZALDETOR.Forms
{
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	public class Panel2 : Panel
	{
    private System.Drawing.Color BackColor2_p = System.Drawing.SystemColors.Control;
    private bool UseBackColorGradient_p = false;
    private System.Drawing.Drawing2D.LinearGradientMode BackLinearGradientMode_p = System.Drawing.Drawing2D.LinearGradientMode.Horizontal;
		private System.ComponentModel.Container components = null;

		public Panel2()
		{
			// ResizeRedraw repaints the whole panel on a resize, so the gradient stretches over
			// the new size.
			SetStyle(
                        ControlStyles.UserPaint | 
                        ControlStyles.ResizeRedraw,                        
                        true);
			// Background painting stays in its own erase step, apart from OnPaint.
			SetStyle(ControlStyles.AllPaintingInWmPaint, false);

      InitializeComponent();
		}

    [Browsable(true)]
    [Category("Appearance")]
    public Color BackColor2
    {
      get {return this.BackColor2_p;}
      set {this.BackColor2_p = value; Invalidate();}
    }

    [Browsable(true)]
    [Category("Appearance")]
    [DefaultValue(false)]
    public bool UseBackColorGradient
    {
      get {return this.UseBackColorGradient_p;}
      set {this.UseBackColorGradient_p = value; Invalidate();}
    }

    [Browsable(true)]
    [Category("Appearance")]
    [DefaultValue(System.Drawing.Drawing2D.LinearGradientMode.Horizontal)]
    public System.Drawing.Drawing2D.LinearGradientMode BackLinearGradientMode
    {
      get {return this.BackLinearGradientMode_p;}
      set {this.BackLinearGradientMode_p = value; Invalidate();}
    }
    
    protected override void OnPaintBackground(PaintEventArgs pevent)
    {
      // With zero width or height there is nothing to paint and no rectangle to build a gradient
      // brush over.
      if (0 == (Width * Height)) 
      {
        //dont do anything for this case
        return;
      }
      // A background image takes precedence over the gradient; with an image, or with the gradient
      // off, the base panel paints instead.
      if (null == BackgroundImage && UseBackColorGradient)
      {
        Rectangle g = new Rectangle(new Point(0, 0), Size);
        // Spans the whole client area, starting from BackColor at one edge.
        System.Drawing.Drawing2D.LinearGradientBrush b = new System.Drawing.Drawing2D.LinearGradientBrush(g, this.BackColor, this.BackColor2, this.BackLinearGradientMode);
        pevent.Graphics.FillRectangle(b, g);
      }
      else
      {
        base.OnPaintBackground (pevent);
      }
    }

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
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
