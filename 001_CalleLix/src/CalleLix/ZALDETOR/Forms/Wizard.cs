/*
 * Shows a modal dialog that steps through WizardPage controls one at a time inside a page panel,
 * through a PageManager created once in Start. The first time each page is shown, PageChanged
 * records in htPages the page that was active just before it. That map enables the Back button,
 * serves the pages' default PreviousPage and lists the pages told to Finish. Next and Back first
 * raise cancelable events, then move to the page the active page names. Start must run before
 * ActivePage is used at run time, since pm stays null until then.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// A wizard interface
	/// </summary>
	public class Wizard : System.Windows.Forms.Form
	{
        /// <summary>
        /// Holds the state of the earlier pages
        /// </summary>
        public readonly Hashtable SharedState = new Hashtable();

		private System.Windows.Forms.Panel panelTitle;
		private System.Windows.Forms.Panel panelNavigation;
		private System.Windows.Forms.Panel panelPage;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Button buttonBack;
		private System.Windows.Forms.Button buttonNext;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Button buttonFinish;
        private Extensions.Controls.EtchedLine etchedLine1;
        private Extensions.Controls.EtchedLine etchedLine2;
        private System.Windows.Forms.Label labelTitle1;
		
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

        /// <summary>
        /// Our PageManager
        /// </summary>
        protected PageManager pm;
        /// <summary>
        /// The wizard title
        /// </summary>
        private string Title_p = "Untitled Wizard";
        private string Title1_p = "Untitled Wizard";
        /// <summary>
        /// How the title gets formated
        /// </summary>
        private string TitleFormat_p = "{0}";
        /// <summary>
        /// How the titles in labels on pages get formatted
        /// </summary>
        private string PageTitleFormat_p = "{1}...";
        /// <summary>
        /// True to signal the finish handler on a different thread (set if it's likely to take a while)
        /// </summary>
        protected bool FinishOnSeparateThread=false;

        /// <summary>
        /// Stores a mapping between PAGE->PREVPAGE
        /// </summary>
        internal readonly Hashtable htPages = new Hashtable();


		public Wizard()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            ShowInTaskbar = false;
		}

		/// <summary>
		/// Starts the wizard
		/// </summary>
        public void Start(System.Windows.Forms.IWin32Window Owner,WizardPage pStart)
        {
            // The existing page manager is the only guard, so a second call throws instead of
            // building another manager.
            if (this.pm!=null)
            {
                throw new SingleCallException("Wizard can only be started once");
            }
            this.pm = new PageManager(Name,panelPage,null);
            // The handler is attached before the first page is set, so that activation can reach
            // PageChanged, which records it and sets the title and Back button.
            pm.PageChanged += new PageManager.PageChangedEventHandler(this.PageChanged);
            ActivePage = pStart;
            // This blocks until the dialog closes.
            ShowDialog(Owner);
		}

        [DefaultValue("Untitled Wizard")]
        [Category("Appearance"),Browsable(true)]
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

        [DefaultValue("{0}")]
        [Category("Appearance"),Browsable(true)]
        public string TitleFormat
        {
            get {return TitleFormat_p;}
            set {TitleFormat_p=value;}
        }

        [DefaultValue("{0}")]
        [Category("Appearance"),Browsable(true)]
        public string PageTitleFormat
        {
            get {return PageTitleFormat_p;}
            set {PageTitleFormat_p=value;}
        }

        /// <summary>
        /// Sets the title and the navigation buttons (that's it for now...)
        /// </summary>
        protected virtual void SetFrameForPage()
        {
            WizardPage P=ActivePage;
            SetTitle();
            // Argument {0} is the wizard Title and {1} is the page Title. With "{0} - {1}",
            // "Setup" and "Options", the caption reads "Setup - Options".
            this.Text=string.Format(TitleFormat,Title,P.Title);
            // Back is enabled only when the page's recorded predecessor is non-null. A start page
            // recorded with no predecessor leaves it disabled.
            buttonBack.Enabled=(null!=Stuff.DictionaryFind(htPages,P,null));
        }

        public void SetTitle()
        {
            WizardPage P=ActivePage;
            // With the field's initial "{1}..." and a page titled "Options", the label reads
            // "Options...".
            labelTitle.Text=string.Format(PageTitleFormat,Title,P.Title);
            labelTitle1.Text=string.Format(TitleFormat,Title1,P.Title1);
        }

        NextButtonState NextState_p=NextButtonState.Hidden;
        public NextButtonState NextState
        {
            get {return NextState_p;}
            set
            {
                NextState_p=value;
                // Each button reads its own flag from the same value. Next|Enabled (3) shows an
                // enabled Next and hides Finish. Finish alone (4) shows a disabled Finish. Both
                // buttons sit at the same location.
                buttonNext.Visible=Stuff.FlagEq(value,NextButtonState.Next);
                buttonNext.Enabled=Stuff.FlagEq(value,NextButtonState.Enabled);
                buttonFinish.Visible=Stuff.FlagEq(value,NextButtonState.Finish);
                buttonFinish.Enabled=Stuff.FlagEq(value,NextButtonState.Enabled);
            }
        }
        
        public void FireMoveBack()
        {
            buttonBack_Click(null,EventArgs.Empty);
        }

        private void buttonBack_Click(object sender, System.EventArgs e)
        {
            OnMoveBack(new CancelEventArgs());
		}


        public event CancelEventHandler MoveBack;

        protected virtual void OnMoveBack(CancelEventArgs e)
        {
            try
            {
                // A handler that throws is published and swallowed. Navigation then goes ahead
                // unless the handler set Cancel before throwing.
                if (MoveBack!=null)
                {
                    MoveBack(this,e);
                }
            } catch (Exception ex) {ExceptionManager.Publish(ex);}
            if (!e.Cancel)
            {
                WizardPage p=ActivePage;
                if (null==p) throw new NotNowException("Cannot go back anymore.  There is no current page");
                // By default this returns the predecessor recorded in htPages.
                WizardPage p2=p.PreviousPage();
                if (null==p2) throw new NotNowException("Cannot go back anymore.  We are at the start of the wizard");
                ActivePage=p2;
            }
        }

        public void FireMoveNext()
        {
            buttonNext_Click(null,EventArgs.Empty);
        }

        private void buttonNext_Click(object sender, System.EventArgs e)
        {
            OnMoveNext(new CancelEventArgs());
		}
        public event CancelEventHandler MoveNext;

        protected virtual void OnMoveNext(CancelEventArgs e)
        {
            try
            {
                if (MoveNext!=null)
                {
                    MoveNext(this,e);
                }
            } catch (Exception ex) {ExceptionManager.Publish(ex);}
            if (!e.Cancel)
            {
                // A page whose NextPage returns null makes MoveTo flash the window instead of
                // moving.
                MoveTo(ActivePage.NextPage());
            }
        }

        private void buttonFinish_Click(object sender, System.EventArgs e)
        {
            // Turned off first so a second click cannot start Finish again.
            buttonFinish.Enabled=false;
            if (FinishOnSeparateThread)
            {
                // Finish2 runs OnFinish on the new thread, and Close is called right after the
                // thread is started.
                Stuff.ThreadCreate(new ThreadStart(this.Finish2),string.Format("Wizard Finish {0}",this.Title),true,true);
            } else
            {
                OnFinish(e);
            }
            Close();
        }

        private void Finish2()
        {
            OnFinish(EventArgs.Empty);
        }

        protected virtual void OnFinish(EventArgs e)
        {
            // Covers every page shown at least once, including ones the user backed out of.
            // Hashtable order is unspecified, so pages finish in no fixed order.
            foreach (WizardPage P in htPages.Keys)
            {
                P.Finish();
            }
        }
        
        public virtual void MoveTo(WizardPage p)
        {
            Cursor H=this.Cursor;
            this.Cursor=Cursors.WaitCursor;
            this.Cursor=H;
            if (p==null)
            {
                Feedback.FlashWindow(this,true);
            } else
            {
                //You will have to reenable this if your page says it's okay!
                buttonNext.Enabled=false;
                ActivePage=p;
            }
        }

        [Browsable(false)]
        public WizardPage ActivePage
        {
            get 
            {
                // In the designer pm is null, so the getter returns null instead of reading it.
                if (DesignMode) return null;
                return ((WizardPage)pm.ActivePage);
            }
            set
            {
                if (!DesignMode)
                {
                    // The back-reference is set before the page is activated, so the page's
                    // PreviousPage and Activate2 can reach this wizard.
                    value.Wizard=this;
                    // A page revisited through Back or Next is already in the collection and is
                    // not added twice.
                    if (!pm.Pages.Contains(value))
                    {
                        pm.Pages.Add(value);
                    }
                    pm.ActivePage=value;
                }
            }
        }

        protected virtual void PageChanged(object sender,PageManager.PageChangedEventArgs e)
        {
            //Tie the current to the last
            if (!htPages.Contains(e.current))
            {
                htPages[e.current]=e.last;
            }
            SetFrameForPage();
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
            if (disposing)
            {
				if (components != null) 
				{
					components.Dispose();
				}
                // pm is null if Start was never called.
                if (pm != null)
                {
                    pm.Dispose();
                }
            }
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Wizard));
			this.panelTitle = new System.Windows.Forms.Panel();
			this.labelTitle = new System.Windows.Forms.Label();
			this.panelNavigation = new System.Windows.Forms.Panel();
			this.buttonFinish = new System.Windows.Forms.Button();
			this.buttonNext = new System.Windows.Forms.Button();
			this.buttonBack = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.panelPage = new System.Windows.Forms.Panel();
			this.etchedLine1 = new Extensions.Controls.EtchedLine();
			this.etchedLine2 = new Extensions.Controls.EtchedLine();
			this.labelTitle1 = new System.Windows.Forms.Label();
			this.panelTitle.SuspendLayout();
			this.panelNavigation.SuspendLayout();
			this.SuspendLayout();
			// 
			// panelTitle
			// 
			this.panelTitle.BackColor = System.Drawing.SystemColors.Window;
			this.panelTitle.Controls.Add(this.labelTitle1);
			this.panelTitle.Controls.Add(this.labelTitle);
			this.panelTitle.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelTitle.Location = new System.Drawing.Point(0, 0);
			this.panelTitle.Name = "panelTitle";
			this.panelTitle.Size = new System.Drawing.Size(506, 48);
			this.panelTitle.TabIndex = 0;
			// 
			// labelTitle
			// 
			this.labelTitle.Location = new System.Drawing.Point(24, 24);
			this.labelTitle.Name = "labelTitle";
			this.labelTitle.Size = new System.Drawing.Size(320, 16);
			this.labelTitle.TabIndex = 0;
			this.labelTitle.Text = "Untitled Wizard Page";
			this.labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.labelTitle.Click += new System.EventHandler(this.labelTitle_Click);
			// 
			// panelNavigation
			// 
			this.panelNavigation.Controls.Add(this.buttonFinish);
			this.panelNavigation.Controls.Add(this.buttonNext);
			this.panelNavigation.Controls.Add(this.buttonBack);
			this.panelNavigation.Controls.Add(this.buttonCancel);
			this.panelNavigation.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panelNavigation.Location = new System.Drawing.Point(0, 331);
			this.panelNavigation.Name = "panelNavigation";
			this.panelNavigation.Size = new System.Drawing.Size(506, 40);
			this.panelNavigation.TabIndex = 1;
			// 
			// buttonFinish
			// 
			this.buttonFinish.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonFinish.Location = new System.Drawing.Point(416, 8);
			this.buttonFinish.Name = "buttonFinish";
			this.buttonFinish.Size = new System.Drawing.Size(80, 24);
			this.buttonFinish.TabIndex = 3;
			this.buttonFinish.Text = "&Finish";
			this.buttonFinish.Visible = false;
			this.buttonFinish.Click += new System.EventHandler(this.buttonFinish_Click);
			// 
			// buttonNext
			// 
			this.buttonNext.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonNext.Location = new System.Drawing.Point(416, 8);
			this.buttonNext.Name = "buttonNext";
			this.buttonNext.Size = new System.Drawing.Size(80, 24);
			this.buttonNext.TabIndex = 2;
			this.buttonNext.Text = "&Next >";
			this.buttonNext.Click += new System.EventHandler(this.buttonNext_Click);
			// 
			// buttonBack
			// 
			this.buttonBack.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonBack.Location = new System.Drawing.Point(328, 8);
			this.buttonBack.Name = "buttonBack";
			this.buttonBack.Size = new System.Drawing.Size(80, 24);
			this.buttonBack.TabIndex = 1;
			this.buttonBack.Text = "< &Back";
			this.buttonBack.Click += new System.EventHandler(this.buttonBack_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonCancel.Location = new System.Drawing.Point(240, 8);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(80, 24);
			this.buttonCancel.TabIndex = 0;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// panelPage
			// 
			this.panelPage.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelPage.DockPadding.All = 4;
			this.panelPage.Location = new System.Drawing.Point(0, 48);
			this.panelPage.Name = "panelPage";
			this.panelPage.Size = new System.Drawing.Size(506, 283);
			this.panelPage.TabIndex = 2;
			// 
			// etchedLine1
			// 
			this.etchedLine1.Dock = System.Windows.Forms.DockStyle.Top;
			this.etchedLine1.Location = new System.Drawing.Point(0, 48);
			this.etchedLine1.Name = "etchedLine1";
			this.etchedLine1.Size = new System.Drawing.Size(506, 2);
			this.etchedLine1.TabIndex = 3;
			// 
			// etchedLine2
			// 
			this.etchedLine2.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.etchedLine2.Location = new System.Drawing.Point(0, 329);
			this.etchedLine2.Name = "etchedLine2";
			this.etchedLine2.Size = new System.Drawing.Size(506, 2);
			this.etchedLine2.TabIndex = 4;
			// 
			// labelTitle1
			// 
			this.labelTitle1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelTitle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelTitle1.Location = new System.Drawing.Point(16, 8);
			this.labelTitle1.Name = "labelTitle1";
			this.labelTitle1.Size = new System.Drawing.Size(432, 16);
			this.labelTitle1.TabIndex = 1;
			this.labelTitle1.Text = "label1";
			// 
			// Wizard
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(506, 371);
			this.Controls.Add(this.etchedLine1);
			this.Controls.Add(this.etchedLine2);
			this.Controls.Add(this.panelPage);
			this.Controls.Add(this.panelNavigation);
			this.Controls.Add(this.panelTitle);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Wizard";
			this.Text = "Wizard";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Wizard_Closing);
			this.panelTitle.ResumeLayout(false);
			this.panelNavigation.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

        /// <summary>
        /// Flags are meant to be combined. Finish|Enabled (5) shows an enabled Finish button, and
        /// Hidden (0) hides both buttons.
        /// </summary>
        [Flags]
        public enum NextButtonState
        {
            Hidden=0,
            Enabled=1,
            Next=2,
            Finish=4,
        }
        
        private void buttonCancel_Click(object sender, System.EventArgs e)
        {
        }

        private void Wizard_Closing(object sender, CancelEventArgs e)
        {
            // The page manager is released here when the dialog closes. Dispose also releases it
            // later.
            pm.Dispose();
        }

        private void labelTitle_Click(object sender, System.EventArgs e)
        {
        
        }
	}
}
