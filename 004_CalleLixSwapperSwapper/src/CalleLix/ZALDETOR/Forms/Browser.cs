/*
 * Hosts the ActiveX web browser control in a user control that fills its area. It can navigate to
 * a URL or to a string of HTML, and it passes selected control events on to its own subscribers.
 * Construction builds the hosted control first and then attaches a COM event sink to it.
 * BeforeNavigate and NavigateComplete reach subscribers through that sink, while NavigateError
 * comes through the control's managed event. HTML is shown by writing it to a temporary file and
 * navigating to that file, and on load the control shows an empty page.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// This class knows how to navigate Web pages.
	/// </summary>
	public class Browser : System.Windows.Forms.UserControl
	{
    /// <summary>
    /// Created in InitializeComponent; the event sink and every navigation method work on this
    /// instance.
    /// </summary>
    private AxSHDocVw.AxWebBrowser axWebBrowser1;
    public AxSHDocVw.AxWebBrowser axWebBrowser
    {
      get { return this.axWebBrowser1; }
      }
    //
    // This component is the actual one that is hooked into the Web control
    //
    // If the state of our hosted control is ever re-set with something like a LoadLayout
    // this guy needs re-allocation
    //
    protected class DWebBrowserEventsShim : SHDocVw.DWebBrowserEvents
    {
      public readonly AxSHDocVw.AxWebBrowser axWebBrowser1;
      public readonly Browser browser;
      System.Runtime.InteropServices.UCOMIConnectionPoint icp;
      /// <summary>
      /// -1 marks that no registration is active; the finalizer unadvises only when the cookie
      /// differs from it.
      /// </summary>
      int cookie=-1;
      /// <summary>
      /// Asks the hosted control's OCX for its connection point for the DWebBrowserEvents interface
      /// and registers this object there. The returned cookie identifies the registration for a
      /// later Unadvise.
      /// </summary>
      public DWebBrowserEventsShim(Browser browser,AxSHDocVw.AxWebBrowser axWebBrowser1)
      {
        this.axWebBrowser1=axWebBrowser1;
        this.browser=browser;
        System.Runtime.InteropServices.UCOMIConnectionPointContainer icpc=(System.Runtime.InteropServices.UCOMIConnectionPointContainer)axWebBrowser1.GetOcx();
        System.Guid g=typeof(SHDocVw.DWebBrowserEvents).GUID;
        icpc.FindConnectionPoint(ref g,out this.icp);
        this.icp.Advise(this,out this.cookie);
        }
      /// <summary>
      /// Ends the connection point registration when the sink is finalized, if one was made.
      /// </summary>
      ~DWebBrowserEventsShim()
      {
        if (-1!=this.cookie)
		    	this.icp.Unadvise(this.cookie);
        this.cookie=-1;
        }
      /// <summary>
      /// Copies the COM arguments into event args and lets subscribers change them. Cancel and
      /// PostData are then written back through the ref parameters, so the control sees a
      /// subscriber's cancellation or replaced post data.
      /// </summary>
      public virtual void BeforeNavigate(string URL,int Flags,string TargetFrameName,ref object PostData,string Headers,ref bool Cancel)
      {
        BeforeNavigateEventArgs e = new BeforeNavigateEventArgs(URL,Flags,TargetFrameName,PostData,Headers,Cancel);
        this.browser.OnBeforeNavigate(e);
        Cancel=e.Cancel;
        PostData=e.PostData;
        }
      /// <summary>
      /// This event and the others below with empty bodies are received from the control and
      /// ignored.
      /// </summary>
      public void PropertyChange(string Property)
      {
        }
      public virtual void NavigateComplete(string URL)
      {
        this.browser.OnNavigateComplete(new CalleLix.ZALDETOR.Stuff.ObjectEventArgs(URL));
        }
      public void WindowActivate()
      {
        }
      public void FrameBeforeNavigate(string URL,int Flags,string TargetFrameName,ref object PostData,string Headers,ref bool Cancel)
      {
        }
      public void NewWindow(string URL,int Flags,string TargetFrameName,ref object PostData,string Headers,ref bool Processed)
      {
        }
      public void FrameNewWindow(string URL,int Flags,string TargetFrameName,ref object PostData,string Headers,ref bool Processed)
      {
        }
      public void TitleChange(string Text)
      {
        }
      public void DownloadBegin()
      {
        }
      public void DownloadComplete()
      {
        }
      public void WindowMove()
      {
        }
      public void WindowResize()
      {
        }
      public void Quit(ref bool Cancel)
      {
        }
      public void ProgressChange(int Progress,int ProgressMax)
      {
        }
      public void StatusTextChange(string Text)
      {
        }
      public void CommandStateChange(int Command,bool Enable)
      {
        }
      public void FrameNavigateComplete(string URL)
      {
        }
      }

    /// <summary>
    /// Set once in the constructor and kept for the life of the control.
    /// </summary>
    protected readonly DWebBrowserEventsShim shim;
    
    private CalleLix.ZALDETOR.Stuff.ObjectEventHandler NavigateComplete_p;
		/// <summary>
		/// Occurs when the navigation to a document is complete.
    /// 
    /// The event generator is a string
		/// </summary>
		public event CalleLix.ZALDETOR.Stuff.ObjectEventHandler NavigateComplete
    {
      add
      {
        NavigateComplete_p += value;
        }
      remove
      {
        NavigateComplete_p -= value;
        }
      }
		/// <summary>
		/// Raises the <see cref="NavigateComplete"/> event.
		/// </summary>
    protected virtual void OnNavigateComplete(CalleLix.ZALDETOR.Stuff.ObjectEventArgs e)
    {
      if (NavigateComplete_p!=null)
        NavigateComplete_p(this,e);
      }
    /// <summary>
    /// When called off the control's UI thread, it re-invokes itself on that thread and returns.
    /// Otherwise it stops any current load and navigates. Exceptions are published rather than
    /// rethrown, so the caller sees no error.
    /// </summary>
    public void NavigateUrl(string url)
    {
      try
      {
        if (this.axWebBrowser1.InvokeRequired)
        {
          this.axWebBrowser1.Invoke(new CalleLix.ZALDETOR.Stuff.DelegateParamsString(this.NavigateUrl),new object[] {url});
          return;
          }
        // Navigate2 takes every argument by ref as object, so the URL is boxed and null fills the
        // flags, target frame, post data and headers.
        object o = null;
        this.axWebBrowser1.Stop();
        object URL = url;
        this.axWebBrowser1.Navigate2(ref URL, ref o, ref o, ref o, ref o);
        }
			catch (Exception e)
      {
        Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
				}
      }
    string NavigateHtml_File = null;
    /// <summary>
    /// Writes the HTML to a new temporary file, navigates to it, and then deletes the file left by
    /// the previous call, so each call replaces the last one's file.
    /// </summary>
    public void NavigateHtml(string Html)
      {
      string f=System.IO.Path.GetTempFileName();
      System.IO.Stream s=null;
      try
        {
        s=System.IO.File.OpenWrite(f);
        byte[] buf=CalleLix.ZALDETOR.Raw.String2Buf(Html);
        s.Write(buf,0,buf.Length);
        s.Flush();
        s.Close();
        // Clearing s keeps the finally block from closing the stream a second time.
        s=null;

        NavigateUrl(f);
        }
			catch (Exception e)
        {
        Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
				}
      finally
        {
        if (null!=s)
          s.Close();
        }
      // The old file is deleted only after navigation to the new one has been requested.
      if (CalleLix.ZALDETOR.Stuff.StringHasData(this.NavigateHtml_File))
        System.IO.File.Delete(this.NavigateHtml_File);
      // Stored even when writing or navigating failed, so that file is still deleted on the next
      // call.
      this.NavigateHtml_File=f;
      }
    /// <summary>
    /// Clears this instance.  Right now just navigates to an empty page!
    /// </summary>
    public void Clear()
    {
      // Loads a minimal page whose body has scrolling turned off.
      NavigateHtml("<html>\r\n"+
        "<head>\r\n"+
        "</head>\r\n"+
        "<body scroll=\"NO\">\r\n"+
        "</body>\r\n"+
        "</html>");
      }
    /// <summary>
    /// Wired to the hosted control's managed NavigateError event in InitializeComponent.
    /// </summary>
    private void axWebBrowser1_NavigateError(object sender, AxSHDocVw.DWebBrowserEvents2_NavigateErrorEvent e)
    {
			OnNavigateError(new NavigateErrorEventArgs(sender,e));
      }

    string URLNavigateError_p;
    /// <summary>
    /// When set to a non-empty URL, each navigation error sends the control to that URL.
    /// </summary>
    public string URLNavigateError
    {
      get { return this.URLNavigateError_p; }
      set { this.URLNavigateError_p = value; }
      }

    public delegate void NavigateErrorEventHandler(object sender,NavigateErrorEventArgs e);
    /// <summary>
    /// Occurs when a navigation error occurrs.
    /// </summary>
    public NavigateErrorEventHandler NavigateError;
		/// <summary>
		/// Raises the <see cref="NavigateError"/> event.
		/// </summary>
    protected virtual void OnNavigateError(NavigateErrorEventArgs e)
      {
      // Redirects before notifying, so handlers run after navigation to the error URL has been
      // requested.
      if (CalleLix.ZALDETOR.Stuff.StringHasData(URLNavigateError))
        NavigateUrl(this.URLNavigateError);
      if (NavigateError!=null)
        NavigateError(this,e);
      }

    
    /// <summary>
    /// Keeps the sender and event object exactly as the hosted control supplied them.
    /// </summary>
    public class NavigateErrorEventArgs : EventArgs
    {
      public readonly object TrueSender;
      public readonly AxSHDocVw.DWebBrowserEvents2_NavigateErrorEvent TrueArgs;
      public NavigateErrorEventArgs(object TrueSender,AxSHDocVw.DWebBrowserEvents2_NavigateErrorEvent TrueArgs)
      {
        this.TrueArgs=TrueArgs;
        this.TrueSender=TrueSender;
        }
      }

    public delegate void BeforeNavigateDelegate(object sender,BeforeNavigateEventArgs e);
    BeforeNavigateDelegate BeforeNavigate_p;
    /// <summary>
    /// Occurs before navigation.
    /// </summary>
    /// <remarks>
    /// You might want to launch an EXE here
    /// </remarks>
    public event BeforeNavigateDelegate BeforeNavigate
    {
      add
      {
        BeforeNavigate_p += value;
        }
      remove
      {
        BeforeNavigate_p -= value;
        }
      }
    protected virtual void OnBeforeNavigate(BeforeNavigateEventArgs e)
    {
      if (BeforeNavigate_p!=null)
					BeforeNavigate_p(this,e);
      }
    /// <summary>
    /// Cancel starts from the value the control passed in. PostData is writable so a handler can
    /// replace what gets posted.
    /// </summary>
    public class BeforeNavigateEventArgs : System.ComponentModel.CancelEventArgs
      {
      public readonly string URL,TargetFrameName,Headers;
      public readonly int Flags;
      public object PostData;
      public BeforeNavigateEventArgs(string URL,int Flags,string TargetFrameName,object PostData,string Headers,bool Cancel) : base(Cancel)
        {
        this.URL=URL;
        this.Flags=Flags;
        this.TargetFrameName=TargetFrameName;
        this.PostData=PostData;
        this.Headers=Headers;
        }
      }
    private bool HtmlElementClicked()
      {
      return false;
      }
      #region Component Designer generated code
    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // Only the designer container is disposed here.
      if(disposing)
      {
        if(components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }
		#region Component Designer generated code
		/// <summary> 
		/// Required designer variable.
		/// </summary>
    private System.ComponentModel.Container components = null;
    /// <summary>
    /// Loads the control's saved OCX state from this class's resources, docks the control to fill
    /// the user control, and attaches the NavigateError and Load handlers.
    /// </summary>
    private void InitializeComponent()
    {
      System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Browser));
      this.axWebBrowser1=new AxSHDocVw.AxWebBrowser();
      ((System.ComponentModel.ISupportInitialize)(this.axWebBrowser1)).BeginInit();
      this.SuspendLayout();
      // 
      // axWebBrowser1
      // 
      this.axWebBrowser1.Dock=DockStyle.Fill;
      this.axWebBrowser1.Enabled=true;
      this.axWebBrowser1.OcxState=((System.Windows.Forms.AxHost.State)(resources.GetObject("axWebBrowser1.OcxState")));
      this.axWebBrowser1.Size=new System.Drawing.Size(150, 150);
      this.axWebBrowser1.TabIndex=0;
      this.axWebBrowser1.NavigateError+=new AxSHDocVw.DWebBrowserEvents2_NavigateErrorEventHandler(this.axWebBrowser1_NavigateError);
      // 
      // Browser
      // 
      this.Controls.AddRange(new System.Windows.Forms.Control[] {this.axWebBrowser1});
      this.Name="Browser";
      this.Load+=new EventHandler(Browser_Load);
      ((System.ComponentModel.ISupportInitialize)(this.axWebBrowser1)).EndInit();
      this.ResumeLayout(false);
    }
    #endregion
    #endregion
    /// <summary>
    /// The sink is created after InitializeComponent because it needs the hosted control to find
    /// the connection point.
    /// </summary>
    public Browser()
    {
      InitializeComponent();
      this.shim=new DWebBrowserEventsShim(this,this.axWebBrowser1);
      }

    /// <summary>
    /// Starts the control on the blank page from Clear.
    /// </summary>
    private void Browser_Load(object sender, System.EventArgs e)
    {
      Clear();
      }
    }
  }
