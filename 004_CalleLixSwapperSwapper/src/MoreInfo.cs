/*
 * Shows a read-only, multiline, scrollable text box under a closable title bar, and passes a press
 * of that bar's close button on to its own ClosePressed subscribers with this control as sender.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.Swapper.Swapper
{
	/// <summary>
	/// Summary description for MoreInfo.
	/// </summary>
	public class MoreInfo : System.Windows.Forms.UserControl
	{
    public TextBox textBoxInfo;
    public Panel panelContent;
    private TitleControl titleControl1;
    private EventHandler closePressedHandlers;

    private System.ComponentModel.Container components = null;

    public MoreInfo()
    {
      InitializeComponent();
      // Set after InitializeComponent, which leaves the title bar's Image null.
      titleControl1.Image = SystemIcons.Information.ToBitmap();
      titleControl1.CanClose = true;
      titleControl1.ClosePressed += titleControl1_ClosePressed;
    }

    #region Close Regery

    /// <summary>
    /// Both accessors lock on the control instance, so adding and removing handlers from different
    /// threads cannot lose one another's changes to the delegate field.
    /// </summary>
    public event EventHandler ClosePressed
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { closePressedHandlers += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { closePressedHandlers -= value; }
    }

    #endregion

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      textBoxInfo = new TextBox();
      panelContent = new Panel();
      titleControl1 = new TitleControl();
      panelContent.SuspendLayout();
      SuspendLayout();
      // 
      // textBoxInfo
      // 
      textBoxInfo.BackColor = SystemColors.Window;
      textBoxInfo.Dock = DockStyle.Fill;
      textBoxInfo.Location = new Point(0, 8);
      textBoxInfo.Multiline = true;
      textBoxInfo.Name = "textBoxInfo";
      textBoxInfo.ReadOnly = true;
      textBoxInfo.ScrollBars = ScrollBars.Both;
      textBoxInfo.Size = new Size(384, 528);
      textBoxInfo.TabIndex = 0;
      textBoxInfo.Text = "To see more information,\r\nselect an item on the\r\ncontrol to the left.";
      textBoxInfo.WordWrap = false;
      // 
      // panelContent
      // 
      panelContent.Controls.AddRange(new Control[] {
                                                     this.textBoxInfo});
      panelContent.Dock = DockStyle.Fill;
      panelContent.Location = new Point(0, 32);
      panelContent.Name = "panelContent";
      panelContent.Size = new Size(384, 536);
      panelContent.TabIndex = 2;
      // 
      // titleControl1
      // 
      titleControl1.Dock = DockStyle.Top;
      titleControl1.Image = null;
      titleControl1.Name = "titleControl1";
      titleControl1.Size = new Size(384, 32);
      titleControl1.TabIndex = 3;
      titleControl1.Title = "More Info";
      // 
      // MoreInfo
      // 
      Controls.AddRange(new Control[] {
                                       this.panelContent,
                                       this.titleControl1});
      Name = "MoreInfo";
      Size = new Size(384, 568);
      panelContent.ResumeLayout(false);
      ResumeLayout(false);
    }
    #endregion

    private void titleControl1_ClosePressed(object sender, EventArgs e)
    {
      // With no subscribers the delegate field is null, so a press is then ignored.
      if (closePressedHandlers != null)
      {
        closePressedHandlers(this, EventArgs.Empty);
      }
    }
	}
}
