/*
 * Keeps a list of pages and shows one at a time, the ActivePage, filling panelPage. Switching
 * pages runs on the panel's GUI thread under the lock: the old page is deactivated, PageChanging
 * fires, the new page is docked, added and activated, then PageChanged fires. Adding a page starts
 * a single background thread. Every BackgroundTasksSleep milliseconds it calls PeriodicUpdate on
 * each page, using the GUI thread for pages that require it. Dispose sets the quit event that ends
 * that loop.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.ApplicationBlocks.ExceptionManagement;


namespace CalleLix.ZALDETOR.Forms
{
  public class PageManager : IDisposable
  {
    public readonly string Name;
    public readonly ArrayListWithEvents Pages = new ArrayListWithEvents();
    public bool StartBackgroundTaskOnPageAdd = true;
    protected readonly DbgMutex m;
    private PageBase ActivePage_p = null;
    public bool ActivePageSetShortCircuit = true;
    protected readonly Panel panelPage;
    private System.Threading.Thread tBackground;
    /// <summary>
    /// Set by Dispose; the background loop waits on it between passes and checks it between pages.
    /// </summary>
    protected ManualResetEvent BackgroundTaskQuit = new ManualResetEvent(false);
    public int BackgroundTasksSleep = 1000;
    protected int BackgroundTaskCalls;

    public PageManager(string Name, Panel panelPage, DbgMutex m)
    {
      this.Name = Name;
      this.panelPage = panelPage;
      // If the caller passes no lock, the manager makes its own.
      this.m = m == null ? new DbgMutex() : m;
      Pages.Added += new Stuff.CollectionEventHandler(Pages_Added);
    }

    ~PageManager()
    {
      Dispose();
    }

    public void Dispose()
    {
      try
      {
        // Setting the quit event wakes the background loop from its sleep and stops the current
        // pass at its next check.
        BackgroundTaskQuit.Set();
        int retry = 0;
        if (null!=tBackground && tBackground.IsAlive)
        {
          System.Threading.Thread.Sleep(50);
          if (retry++ == 10)
          {
            tBackground.Abort();
          }
        }
      }
      catch (Exception ex)
      {
        ExceptionManager.Publish(ex);
      }
      tBackground = null;
      // Dispose is also reached from the finalizer; suppressing finalization keeps a disposed
      // manager from running it again.
      System.GC.SuppressFinalize(this);
    }

    public PageBase ActivePage
    {
      get { return ActivePage_p; }
      set
      {
        this.ActivePageSet(value);
      }
    }

    public class PageChangedEventArgs : EventArgs
    {
      public readonly PageBase last, current;
      public readonly PageManager sender;
      public PageChangedEventArgs(PageManager sender, PageBase last, PageBase current)
      {
        this.sender = sender;
        this.last = last;
        this.current = current;
      }
    }

    public delegate void PageChangedEventHandler(object sender, PageManager.PageChangedEventArgs e);
    public event PageChangedEventHandler PageChanged;
    public event PageChangedEventHandler PageChanging;

    protected virtual void ActivePageSet(object page)
    {
      // Null and non-PageBase values are rejected before any switch to the GUI thread.
      if (null == page) throw new ArgumentNullException("page");
      if (!(page is PageBase)) throw new ArgumentException("page");
      PageBase newActivePage = (PageBase)page;
      if (panelPage.InvokeRequired)
      {
        // Calls itself again on the panel's GUI thread, since the panel's controls may only be
        // changed there.
        panelPage.Invoke(new Stuff.DelegateParams1(ActivePageSet), new object[] { page });
        return;
      }
      m.WaitOne();
      try
      {
        // Setting the current page again does nothing unless ActivePageSetShortCircuit is off; in
        // that case the page is fully deactivated and activated again.
        if (ActivePage == newActivePage && ActivePageSetShortCircuit)
        {
          return;
        }
        if (null != ActivePage)
        {
          ActivePage.Deactivate();
        }
        panelPage.Controls.Clear();
        // Built before ActivePage_p changes, so last is the outgoing page (null on the first
        // switch) and current is the incoming one; both events get these same args.
        PageChangedEventArgs args = new PageChangedEventArgs(this, ActivePage, newActivePage);
        // PageChanging fires after the old page is deactivated and the panel emptied, but before
        // the new page is docked, added and activated.
        if (null != PageChanging)
        {
          PageChanging(this, args);
        }
        newActivePage.Dock = System.Windows.Forms.DockStyle.Fill;
        ActivePage_p = newActivePage;
        panelPage.Controls.Add(newActivePage);
        newActivePage.Activate();
        if (null != PageChanged)
        {
          PageChanged(this, args);
        }
      }
      finally
      {
        // Released in finally so that an exception from a handler or a page cannot leave the lock
        // held.
        m.ReleaseMutex();
      }
    }

    public void Run()
    {
      // Only the first call starts a thread. IsBackground keeps that thread from holding the
      // process open.
      if (null == tBackground)
      {
         tBackground = new Thread(new ThreadStart(BackgroundTasks));
        tBackground.Name = String.Format("PageManager {0} Background Tasks", Name);
        tBackground.IsBackground = true;
        tBackground.Start();
      }
    }

    void Pages_Added(object sender, Stuff.CollectionEventArgs e)
    {
      if (StartBackgroundTaskOnPageAdd)
      {
        Run();
      }
    }

    protected virtual void BackgroundTasks()
    {
      DebugMessages.WriteLine("PageManager {0} Backgroundtask thread started", Name);
      int BackgroundTaskId;
      BackgroundTaskId = 0;
      while (true)
      {
        try
        {
          // An exception from a pass is published and the loop keeps running.
          BackgroundTask();
        }
        catch (Exception ex)
        {
          ExceptionManager.Publish(ex);
        }
        // Waits BackgroundTasksSleep milliseconds between passes, 1000 by default. The wait
        // returns true as soon as the quit event is set, which ends the loop.
        if (BackgroundTaskQuit.WaitOne(BackgroundTasksSleep, true)) break;
        ++BackgroundTaskId;
      }
      DebugMessages.WriteLine("PageManager {0} Backgroundtask thread stopped", Name);
    }

    public class BackgroundTaskEventArgs : EventArgs
    {
      public readonly int BackgroundTaskCalls;
      public BackgroundTaskEventArgs(int BackgroundTaskCalls)
      {
        this.BackgroundTaskCalls = BackgroundTaskCalls;
      }
    }

    public delegate void BackgroundTaskEventHandler(object sender, BackgroundTaskEventArgs args);
    public event BackgroundTaskEventHandler BackgroundTaskEnter;
    public event BackgroundTaskEventHandler BackgroundTaskExit;

    protected virtual void BackgroundTask()
    {
      // Enter and Exit carry the same count, which numbers the passes from 1.
      ++BackgroundTaskCalls;
      if (null != BackgroundTaskEnter)
      {
        BackgroundTaskEnter(this, new BackgroundTaskEventArgs(BackgroundTaskCalls));
      }
      try
      {
        foreach (PageBase p in Pages)
        {
          try
          {
            // GUI-bound pages run through Invoke on their own thread, and only once their handle
            // exists, since Invoke needs one; all other pages run on this background thread.
            if (p.PeriodicUpdateMustBeCalledFromGuiThread)
            {
              if (p.IsHandleCreated)
              {
                p.Invoke(new Stuff.DelegateParams0(p.PeriodicUpdate));
              }
            }
            else
            {
              p.PeriodicUpdate();
            }
          }
          catch (Exception ex)
          {
            ExceptionManager.Publish(ex);
          }
          // A zero-timeout check after each page lets Dispose stop a pass partway.
          if (BackgroundTaskQuit.WaitOne(0, false)) break;
        }
      }
      catch (InvalidOperationException) { }
      // Each page's update has its own catch, so only exceptions from walking Pages itself reach
      // the empty catch above; the pass ends there and Exit still fires.
      if (null != BackgroundTaskExit)
      {
        BackgroundTaskExit(this, new BackgroundTaskEventArgs(BackgroundTaskCalls));
      }
    }
  }
}
