using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using CalleLix.ZALDETOR; namespace CalleLix.Swapper.Swapper
{

  public class TabPageHtml : TabPageBase
  {
    public const string MhtExtension = ".mht";
    public const string MhtContentType = "message/rfc822";

    protected CalleLix.ZALDETOR.Forms.Browser browser1;
    /// <summary>
    /// A page built with no URL shows a blank page.
    /// </summary>
    public TabPageHtml() : this("about:blank") { }
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
    /// <summary>
    /// Read only on first activation, so a subclass must set it in its constructor for it to take
    /// effect.
    /// </summary>
    public string URL = "";
    public TabPageHtml(string url)
    {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
      URL = url;
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.browser1 = new CalleLix.ZALDETOR.Forms.Browser();
      this.SuspendLayout();
      // 
      // browser1
      // 
      this.browser1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.browser1.Location = new System.Drawing.Point(0, 0);
      this.browser1.Name = "browser1";
      this.browser1.Size = new System.Drawing.Size(714, 518);
      this.browser1.TabIndex = 0;
      this.browser1.URLNavigateError = null;
      // 
      // TabPageHtml
      // 
      this.Controls.Add(this.browser1);
      this.Name = "TabPageHtml";
      this.ResumeLayout(false);

    }

    #endregion

    protected override void ActivateFirstTime()
    {
      base.ActivateFirstTime();
      // Navigation is deferred until the tab is first shown, so hidden tabs do not load.
      browser1.NavigateUrl(URL);
    }
  }
}
