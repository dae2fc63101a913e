using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// Wizard Page (doesn't work in design mode, ever)
	/// </summary>
	public class WizardPage : CalleLix.ZALDETOR.Forms.PageBase
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Page title
		/// </summary>
		private string Title_p = "Untitled Wizard Page";
        private string Title1_p = "Untitled Wizard Page";
        /// <summary>
        /// Instance of the wizard (lnks to our container)
        /// </summary>
        protected Wizard Wizard_p;
        protected Hashtable NextCache=new Hashtable();

		public WizardPage()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}
        
        [Category("Appearance"),DefaultValue("Untitled Wizard Page"),Browsable(true)]
        public string Title
        {
            get {return Title_p;}
            set {Title_p=value;}
        }

        public string Title1
        {
            get {return Title1_p;}
            set {Title1_p=value;}
        }

		/// <summary>
		/// Called to find the next page (override this to add next page logic)
		/// </summary>
        public virtual WizardPage NextPage()
        {
            // By default there is no following page, so Next flashes the window instead of moving.
            return null;
        }

        /// <summary>
        /// Called to find the previous page
        /// </summary>
        public virtual WizardPage PreviousPage()
        {
            // This returns the page recorded when this page was first shown, which is null for the
            // start page. Wizard must already be set.
            return ((WizardPage)Stuff.DictionaryFind(Wizard.htPages,this,null));
        }

        public virtual Wizard.NextButtonState GetNextButtonState()
        {
            // By default Next shows without Enabled, so it stays disabled until the page turns it
            // on.
            return Wizard.NextButtonState.Next;
        }
        
        protected override void Activate2()
        {
            base.Activate2();
            // This runs on every activation, so each page sets the button state for itself.
            Wizard.NextState=GetNextButtonState();
        }
        
        public Wizard Wizard
        {
            get {return Wizard_p;}
            set {Wizard_p=value;}
        }
        
		/// <summary>
		/// The wizard calls this once per visited page on Finish. It may be called on a background
		/// thread.
		/// </summary>
		public virtual void Finish()
        {
        }

        public override bool IsActive
        {
            // A page counts as active only while it is attached to a wizard and is that wizard's
            // current page.
            get {return (Wizard!=null&&Wizard.ActivePage==this);}
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// WizardPage
			// 
			this.Name = "WizardPage";
			this.Size = new System.Drawing.Size(312, 232);

		}


		#endregion
	}
}
