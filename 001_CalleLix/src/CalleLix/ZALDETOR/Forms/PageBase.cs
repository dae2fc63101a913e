/*
 * Forms a tree of user-control pages. Adding a page to ChildPages makes this page its parent, and
 * Root follows those links upward. Activate and Deactivate move onto the control's GUI thread with
 * Invoke before showing or hiding the page. Activation calls ActivateFirstTime once, activates the
 * children when ActiveChildTabPagesOnActivate is set, focuses PrimaryControl and refreshes text
 * through SetText2. PeriodicUpdate counts calls after the first activation and passes them on to
 * activated children, Save recurses through the tree, and Close only raises Closed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR.Forms
{
	public partial class PageBase : UserControl
  {
    public readonly DateTime CreateTime = DateTime.Now;
    protected DbgMutex m;
    public readonly WeakReference WrThis;
    public readonly ArrayListWithEvents ChildPages = new ArrayListWithEvents(typeof(PageBase));
    [Browsable(false)]
    protected System.Windows.Forms.Control PrimaryControl = null;
    protected bool ActiveChildTabPagesOnActivate = true;
    protected int Activate_Count = 0;
    protected int Deactivate_Count = 0;
    protected bool PeriodicUpdateMustBeCalledFromGuiThread_p = true;
    protected int PeriodicUpdateCalls = 0;
    private PageBase ParentPage_p;
    /// <summary>
    /// Holds the Environment.TickCount value of the parent's last pass that updated this page; only
    /// the parent's PeriodicUpdate reads or writes it.
    /// </summary>
    private int PeriodicUpdateCallNonce = 0;

		private System.ComponentModel.Container components = null;

    #region Lifecycle
		public PageBase()
		{
       WrThis = new WeakReference(this);
       m = new DbgMutex(this);
			 // Turning Opaque off and SupportsTransparentBackColor on lets the page take a
			 // transparent BackColor, so its container shows behind it.
			 SetStyle(ControlStyles.Opaque, false);
       SetStyle(ControlStyles.ContainerControl | ControlStyles.UserPaint | ControlStyles.FixedWidth | ControlStyles.FixedHeight | ControlStyles.SupportsTransparentBackColor, true);
			 InitializeComponent();
       // Every page added to ChildPages from here on gets this page as its ParentPage_p.
       ChildPages.Added += new Stuff.CollectionEventHandler(ChildPages_Added);
		}

    private void ChildPages_Added(object sender, Stuff.CollectionEventArgs e)
    {
      foreach (PageBase p in e.Items)
      {
        p.ParentPage_p = this;
      }
    }

    public void SetText()
    {
      if (InvokeRequired)
      {
        Invoke(new Stuff.DelegateParams0(SetText));
        return;
      }
      // Exceptions from a subclass's SetText2 are published, not thrown, so a text refresh cannot
      // abort Activate2, which calls it last.
      try
      {
        SetText2();
      }
      catch (Exception ex)
      {
        ExceptionManager.Publish(ex);
      }
    }

    protected virtual void SetText2()
    {
    }

    public virtual bool IsActive
    {
      get
      {
        return false;
      }
    }

    public PageBase ParentPage
    {
      get
      {
        return ParentPage_p;
      }
    }

    public PageBase Root
    {
      get
      {
        PageBase p = this;
        // A page never added to any ChildPages has no parent and is its own root.
        while (null != p.ParentPage)
        {
          p = p.ParentPage;
        }
        return p;
      }
    }
		#endregion

    #region Persistence
    public virtual void Save()
    {
      foreach (PageBase p in ChildPages)
      {
        p.Save();
      }
    }
    #endregion

    #region Activate / Deactivate
    public void Activate()
    {
      if (InvokeRequired)
      {
        Invoke(new Stuff.DelegateParams0(Activate2));
        return;
			}
			Activate2();
    }

    /// <summary>
    /// Because of the Conditional attribute, calls to this empty method are dropped unless DEBUG is
    /// defined.
    /// </summary>
    [Conditional("DEBUG")]
    protected void AssertInvokeNotRequired()
    {
    }

    protected virtual void ActivateFirstTime()
    {
    }

    protected virtual void Activate2()
    {
			if (!base.Visible)
			{
				base.Visible = true;
			}
			// Activate_Count is zero only before the first activation, so ActivateFirstTime runs
			// once per page, even across later deactivations.
			if (0 == Activate_Count)
      {
        ActivateFirstTime();
      }
      ++Activate_Count;
      if (ActiveChildTabPagesOnActivate)
      {
        foreach (PageBase tab in ChildPages)
        {
          tab.Activate();
        }
      }
      if (null != PrimaryControl)
      {
        // Select and then Focus give the primary control keyboard focus on every activation.
        PrimaryControl.Select();
        PrimaryControl.Focus();
      }
      SetText();
    }

    public void Deactivate()
    {
      if (InvokeRequired)
      {
        Invoke(new Stuff.DelegateParams0(Deactivate2));
        return;
      }
      Deactivate2();
    }

    protected virtual void Deactivate2()
    {
      // Deactivation only counts and hides. Activate_Count is left as it is, so a later Activate
      // does not rerun ActivateFirstTime.
      Deactivate_Count++;
      base.Visible = false;
    }
    #endregion

    #region Periodic Update
    /// <summary>
    /// If PeriodicUpdate must be called from the GUI thread, then return true. 
    /// When true - If true, then the call to PeriodicUpdate will be invoked on that thread.
    /// </summary>
    public virtual bool PeriodicUpdateMustBeCalledFromGuiThread
    {
      get
      {
        return PeriodicUpdateMustBeCalledFromGuiThread_p;
      }
    }

    public virtual void PeriodicUpdate()
    {
      if (PeriodicUpdateMustBeCalledFromGuiThread)
      {
        AssertInvokeNotRequired();
      }
      {
        // Calls are counted only after the page has been activated at least once.
        if (Activate_Count > 0)
        {
          PeriodicUpdateCalls++;
        }
      }
      if (0 == ChildPages.Count) return;
      // One tick value stamps the whole pass. A child whose nonce already equals it is skipped, so
      // a child listed twice, or reached again while Environment.TickCount still returns, say,
      // 5000, is updated once.
      int lastPeriodicUpdate = Environment.TickCount;
			// Count is read once, so children added during the pass wait for the next pass.
			for (int index = 0, count = ChildPages.Count; index < count; ++index)
			{
        PageBase child = (PageBase)ChildPages[index];
        // Children that were never activated are skipped and do no periodic work.
        if (child.Activate_Count > 0)
        {
          if (child.PeriodicUpdateCallNonce != lastPeriodicUpdate)
          {
            child.PeriodicUpdateCallNonce = lastPeriodicUpdate;
            child.PeriodicUpdate();
          }
        }
			}
		}
		#endregion

    public virtual bool CanClose
    {
      get
      {
        return false;
      }
    }

    public void Close()
    {
      OnClose(EventArgs.Empty);
    }

    public event System.EventHandler Closed;
    protected virtual void OnClose(System.EventArgs e)
    {
      Stuff.InvokeEvent(Closed, this, e, false);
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
