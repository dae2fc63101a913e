/*
 * An XButton preset that loads its picture from the resources embedded for the GoButton type, then
 * sizes itself to its content and uses the normal, non-sticky style.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms
{
    public class GoButton : XButton
	{
        System.ComponentModel.Container components = null;

		public GoButton()
		{
            InitializeComponent();
            AutoSize = true;
            Style = ButtonStyle.Normal;
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
        void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(GoButton));
            this.Image = (System.Drawing.Bitmap)resources.GetObject("$this.Image");
        }
		#endregion
	}
}
