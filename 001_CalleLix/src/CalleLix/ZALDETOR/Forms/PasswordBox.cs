/*
 * Text box that adds the password style to the native edit control when it is created, so the
 * typed text is masked.
 */
using System.ComponentModel;

namespace CalleLix.ZALDETOR.Forms
{
  public class PasswordBox : System.Windows.Forms.TextBox
  {

    /// <summary>
    /// Win32 edit-control style that shows each typed character as a mask character.
    /// </summary>
    private const int ES_PASSWORD = 0x0020;

    private System.ComponentModel.Container components = null;

    public PasswordBox()
    {
      InitializeComponent();
    }

    protected override System.Windows.Forms.CreateParams CreateParams
    {
      get 
      {
        System.Windows.Forms.CreateParams p=base.CreateParams;
        // In the designer the style is left off and the text shows plainly.
        if (!DesignMode)
        {

          // Apply PasswordChar
          p.Style |= ES_PASSWORD;
        }
        return p;
      }
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if(components != null)
        {
          components.Dispose();
        }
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
