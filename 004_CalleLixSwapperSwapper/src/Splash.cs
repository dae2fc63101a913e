/*
 * Provides the startup splash form. It is a fixed 500x300 window whose colored background shows as
 * a one-pixel border around a white panel. The panel holds a logo docked at the top, a static
 * label filled from About.MiniText, and a bottom-docked label for progress messages. Setting
 * LoadMessage updates that label, logs the text and pumps the message queue so the new text paints
 * while startup work holds the UI thread.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace CalleLix.Swapper.Swapper
{
  using CalleLix.ZALDETOR;

  public class Splash : CalleLix.ZALDETOR.Forms.Splash
  {
    private System.Windows.Forms.Panel panel1;
    private System.Windows.Forms.Label labelDynamic;
    private System.Windows.Forms.PictureBox pictureBoxLogo;
    private System.Windows.Forms.Label labelStatic;
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    public Splash()
    {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
      // Set after InitializeComponent, because the label only exists once that call has created
      // it.
      labelStatic.Text = About.MiniText;
    }

    public override string LoadMessage
    {
      get { return labelDynamic.Text; }
      set
      {
        labelDynamic.Text = value;
        DebugMessages.WriteLine("Splash::LoadMessage [{0}] ===============", value);
        // Without DoEvents, the label could keep its old text until the caller's loading work
        // returns to the message loop.
        Application.DoEvents();
      }
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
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
      System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Splash));
      this.panel1 = new System.Windows.Forms.Panel();
      this.pictureBoxLogo = new System.Windows.Forms.PictureBox();
      this.labelDynamic = new System.Windows.Forms.Label();
      this.labelStatic = new System.Windows.Forms.Label();
      this.panel1.SuspendLayout();
      this.SuspendLayout();
      // 
      // panel1
      // 
      this.panel1.BackColor = Color.White;
      this.panel1.Controls.Add(this.labelStatic);
      this.panel1.Controls.Add(this.pictureBoxLogo);
      this.panel1.Controls.Add(this.labelDynamic);
      this.panel1.Location = new System.Drawing.Point(1, 1);
      this.panel1.Name = "panel1";
      this.panel1.Size = new System.Drawing.Size(498, 298);
      this.panel1.TabIndex = 0;
      // 
      // pictureBoxLogo
      // 
      this.pictureBoxLogo.BackColor = System.Drawing.SystemColors.Window;
      this.pictureBoxLogo.Dock = System.Windows.Forms.DockStyle.Top;
      this.pictureBoxLogo.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxLogo.Image")));
      this.pictureBoxLogo.Location = new System.Drawing.Point(0, 0);
      this.pictureBoxLogo.Name = "pictureBoxLogo";
      this.pictureBoxLogo.Size = new System.Drawing.Size(498, 112);
      this.pictureBoxLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
      this.pictureBoxLogo.TabIndex = 3;
      this.pictureBoxLogo.TabStop = false;
      // 
      // labelDynamic
      // 
      this.labelDynamic.BackColor = System.Drawing.Color.Transparent;
      this.labelDynamic.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.labelDynamic.Location = new System.Drawing.Point(0, 257);
      this.labelDynamic.Name = "labelDynamic";
      this.labelDynamic.Size = new System.Drawing.Size(498, 41);
      this.labelDynamic.TabIndex = 0;
      this.labelDynamic.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
      // 
      // labelStatic
      // 
      this.labelStatic.BackColor = System.Drawing.Color.Transparent;
      this.labelStatic.Location = new System.Drawing.Point(20, 136);
      this.labelStatic.Name = "labelStatic";
      this.labelStatic.Size = new System.Drawing.Size(400, 111);
      this.labelStatic.TabIndex = 4;      
      // 
      // Splash
      // 
      this.AutoScale = false;
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.BackColor = System.Drawing.Color.FromArgb(197, 0, 63);
      this.ClientSize = new System.Drawing.Size(500, 300);
      this.Controls.Add(this.panel1);
      this.Name = "Splash";
      this.panel1.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    #endregion
  }
}
