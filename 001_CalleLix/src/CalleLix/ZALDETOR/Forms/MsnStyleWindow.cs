/*
 * Shows a topmost popup form, kept off the taskbar, with a bold title label above a body label on
 * a vertically shaded panel, plus an optional banner control docked above them. Setting the title,
 * body or banner recomputes the client size so every piece fits. Label clicks are raised again as
 * TitleClicked or BodyClicked, with the form as sender. On the first showing, AboutToShow gives a
 * label a hand cursor only if that label's event already has a handler.
 */
namespace CalleLix.ZALDETOR.Forms
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	public class MsnStyleWindow : System.Windows.Forms.Form, TaskbarPopup.IPopupWindow
	{
    private System.Windows.Forms.Label linkLabelBody;
    private System.Windows.Forms.Label linkLabelTitle;
    private System.Windows.Forms.Panel panelBody;
    private System.Windows.Forms.Panel panelTitle;
    private Panel2 panel;
    Control banner = null;

    public event System.EventHandler TitleClicked;
    public event System.EventHandler BodyClicked;

    public string TitleText
    {
      get { return linkLabelTitle.Text; }
      set { linkLabelTitle.Text = value; AdjustSizes(); }
    }

    protected override void WndProc(ref Message m)
    {
      base.WndProc(ref m);
    }

    public Control   Banner
    {
      get { return banner; }
      set 
      { 
        // The old banner is taken out first so a replaced banner does not stay docked in the form.
        if (null != banner) Controls.Remove(banner);
        banner = value; 
        // Sizing runs after the field is set, so the new banner's height already counts; with null
        // the size is recomputed without a banner.
        AdjustSizes();
        if (null == value) return;
        banner.Dock = DockStyle.Top;
        Controls.Add(banner);
        // Docking starts from the back of the z-order, so sending the banner to the back makes it
        // take the top edge before the filling panel does.
        banner.SendToBack();
      }
    }

    public string BodyText
    {
      get { return linkLabelBody.Text; }
      set { linkLabelBody.Text = value; AdjustSizes(); }
    }

    protected void AdjustSizes()
    {
      // Each label is measured as it draws its text, so the text shows whole on one line.
      Size titleSize = linkLabelTitle.PreferredSize;
      titleSize.Width += panelTitle.DockPadding.Left + panelTitle.DockPadding.Right;
      titleSize.Height += panelTitle.DockPadding.Top + panelTitle.DockPadding.Bottom;
      
      Size bodySize = linkLabelBody.PreferredSize;
			bodySize.Width += panelBody.DockPadding.Left + panelBody.DockPadding.Right;
			bodySize.Height += panelBody.DockPadding.Top + panelBody.DockPadding.Bottom;

      // Example with the 4-pixel padding: a 100x13 title and a 150x13 body become 108x21 and
      // 158x21, so the window is 158x42; a 200x30 banner makes it 200x72.
      Size winSize = new Size(System.Math.Max(titleSize.Width, bodySize.Width), titleSize.Height + bodySize.Height);
      if (null!=Banner)
      {
        winSize = new Size(System.Math.Max(Banner.Width, winSize.Width), Banner.Height + winSize.Height);
      }
      // The title strip is docked to the top, so its height here fixes where the filling body
      // panel begins.
      panelTitle.Size = titleSize;
      ClientSize = winSize;
			DebugMessages.WriteLine("Taskbar message size = {0}", winSize);
    }

    public MsnStyleWindow() : this("", "")
		{
		}

		public MsnStyleWindow(string captionText, string bodyText)
		{
        // Must run before the text setters, because they call AdjustSizes, which reads the labels
        // and panels created here.
        InitializeComponent();
        TitleText = captionText;
        BodyText = bodyText;

        this.linkLabelBody.Click += new System.EventHandler(this.linkLabelBody_Click);
        this.linkLabelTitle.Click += new System.EventHandler(this.linkLabelTitle_Click);
		}

    void InitializeComponent()
    {
      this.panel = new CalleLix.ZALDETOR.Forms.Panel2();
      this.panelBody = new System.Windows.Forms.Panel();
      this.linkLabelBody = new System.Windows.Forms.Label();
      this.panelTitle = new System.Windows.Forms.Panel();
      this.linkLabelTitle = new System.Windows.Forms.Label();
      this.panel.SuspendLayout();
      this.panelBody.SuspendLayout();
      this.panelTitle.SuspendLayout();
      this.SuspendLayout();
      // 
      // panel
      // 
      this.panel.BackColor = System.Drawing.SystemColors.InactiveCaptionText;
      this.panel.BackColor2 = System.Drawing.SystemColors.Window;
      this.panel.BackLinearGradientMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical;
      this.panel.Controls.Add(this.panelBody);
      this.panel.Controls.Add(this.panelTitle);
      this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
      this.panel.Location = new System.Drawing.Point(0, 0);
      this.panel.Name = "panel";
      this.panel.Size = new System.Drawing.Size(292, 262);
      this.panel.TabIndex = 0;
      this.panel.UseBackColorGradient = true;
      // 
      // panelBody
      // 
      this.panelBody.BackColor = System.Drawing.Color.Transparent;
      this.panelBody.Controls.Add(this.linkLabelBody);
      this.panelBody.Dock = System.Windows.Forms.DockStyle.Fill;
      this.panelBody.DockPadding.All = 4;
      this.panelBody.Location = new System.Drawing.Point(0, 72);
      this.panelBody.Name = "panelBody";
      this.panelBody.Size = new System.Drawing.Size(292, 190);
      this.panelBody.TabIndex = 2;
      // 
      // linkLabelBody
      // 
      this.linkLabelBody.BackColor = System.Drawing.Color.Transparent;
      this.linkLabelBody.Dock = System.Windows.Forms.DockStyle.Fill;
      this.linkLabelBody.Location = new System.Drawing.Point(4, 4);
      this.linkLabelBody.Name = "linkLabelBody";
      this.linkLabelBody.Size = new System.Drawing.Size(284, 182);
      this.linkLabelBody.TabIndex = 1;
      this.linkLabelBody.TabStop = true;
      this.linkLabelBody.Text = "linkLabel1";
      // 
      // panelTitle
      // 
      this.panelTitle.BackColor = System.Drawing.Color.Transparent;
      this.panelTitle.Controls.Add(this.linkLabelTitle);
      this.panelTitle.Dock = System.Windows.Forms.DockStyle.Top;
      this.panelTitle.DockPadding.All = 4;
      this.panelTitle.Location = new System.Drawing.Point(0, 0);
      this.panelTitle.Name = "panelTitle";
      this.panelTitle.Size = new System.Drawing.Size(292, 72);
      this.panelTitle.TabIndex = 0;
      // 
      // linkLabelTitle
      // 
      this.linkLabelTitle.Dock = System.Windows.Forms.DockStyle.Fill;
      this.linkLabelTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
      this.linkLabelTitle.Location = new System.Drawing.Point(4, 4);
      this.linkLabelTitle.Name = "linkLabelTitle";
      this.linkLabelTitle.Size = new System.Drawing.Size(284, 64);
      this.linkLabelTitle.TabIndex = 0;
      this.linkLabelTitle.TabStop = true;
      this.linkLabelTitle.Text = "linkLabelTitle";
      // 
      // MsnStyleWindow
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.ClientSize = new System.Drawing.Size(292, 262);
      this.ControlBox = false;
      this.Controls.Add(this.panel);
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "MsnStyleWindow";
      this.ShowInTaskbar = false;
      this.TopMost = true;
      this.panel.ResumeLayout(false);
      this.panelBody.ResumeLayout(false);
      this.panelTitle.ResumeLayout(false);
      this.ResumeLayout(false);

    }

    private void linkLabelBody_Click(object sender, System.EventArgs e)
    {
      Stuff.InvokeEvent(BodyClicked, this, e, false);
    }

    private void linkLabelTitle_Click(object sender, System.EventArgs e)
    {
      Stuff.InvokeEvent(TitleClicked, this, e, false);
    }

    public void AboutToShow(int showCount)
    {
      // Cursors are set only on the first showing, so handlers attached later leave the arrow
      // cursor.
      if (1 == showCount)
      {
        if (null != BodyClicked)
        {
          this.linkLabelBody.Cursor = Cursors.Hand;
        }
        if (null != TitleClicked)
        {
          this.linkLabelTitle.Cursor = Cursors.Hand;
        }
      }
    }
  }
}
