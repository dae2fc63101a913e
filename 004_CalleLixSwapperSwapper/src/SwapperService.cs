/*
 * Runs a background service thread, keeps the login result and drives software self-upgrade. A
 * login seeds the Gnutella servent with ultrapeer pongs and raises LoginChanged, then checks the
 * upgrade info. If a matching transfer is already on hand it is installed at once; otherwise a
 * magnet download is queued and given a version tag. When any download completes, transfers
 * carrying this app's tag are unzipped into a new folder beside the running program's folder, and
 * the user is told on the UI thread.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections;
using System.Net;
using System.Threading;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CalleLix.Swapper.Swapper.com.callelix.www;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Streams;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.Swapper.P2PStack.TransferStuff;

namespace CalleLix.Swapper.Swapper
{
	/// <summary>
	/// Summary description for SwapperService.
	/// </summary>
  public partial class SwapperService
  {
    private Thread t = null;
    public readonly Stats stats = new Stats();
    protected readonly ServentManager serventManager;
    protected readonly App app;
    /// <summary>
    /// Signalled by AppQuitting when the app raises QuitCalled.
    /// </summary>
    protected ManualResetEvent quit = new ManualResetEvent(false);
    private SwapperWeb sw_p = null;
    public SwapperService()
    {
      this.app = App.Instance;
      this.serventManager = app.serventManager;
      this.app.QuitCalled += new EventHandler(AppQuitting);
      this.serventManager.fs.DownloadComplete += new Transfer.TransferEventHandler(fs_DownloadComplete);
    }

    /// <summary>
    /// Starts the service thread; a second call throws SingleCallException because t is already
    /// set.
    /// </summary>
    public void Run()
    {
      if (t != null) throw new SingleCallException();
      t = Stuff.ThreadCreate(new ThreadStart(ThreadProc), "Swapper Service", true, true);
    }

    protected void AppQuitting(object sender, EventArgs e)
    {
      quit.Set();
    }

    public SwapperWeb sw
    {
      get
      {
        return sw_p;
      }
    }

    private LoginResult2 Login_p = null;
    public bool AutoUpgrade = true;
    
    public bool LoggedIn
    {
      get { return Login!=null; }
    }

    public LoginResult2 Login
    {
      get
      {
        return Login_p;
      }
    }

    /// <summary>
    /// Every assignment, null included, raises OnLoginChanged, so LoggedIn and Login always follow
    /// the last value passed here.
    /// </summary>
    protected void SetLogin(LoginResult2 lr)
    {
      Login_p = lr;
      OnLoginChanged(EventArgs.Empty);
    }

    #region LoginChanged
    private EventHandler al;
    /// <summary>
    /// Add and remove are synchronized so that concurrent subscribers do not lose each other's
    /// handlers in the combined delegate.
    /// </summary>
    public event EventHandler LoginChanged
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add
      {
        this.al = (EventHandler)Delegate.Combine(this.al, value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove
      {
        this.al = (EventHandler)Delegate.Remove(this.al, value);
      }
    }
    /// <summary>
    /// Pongs are queued before subscribers run, and the upgrade check runs afterwards, only while
    /// logged in. WebHelpers.Host turns each UltrapeerAddrPorts string into an endpoint, which goes
    /// to serventGnutella as a GWebCache pong with zero counts and a null buffer.
    /// </summary>
    protected virtual void OnLoginChanged(EventArgs e)
    {
      if (Login != null)
      {
        BufferOffset b = null;
        IPEndPoint ep;
        foreach (string s in Login.UltrapeerAddrPorts)
        {
          WebHelpers.Host(s,out ep);
          Pong pi = new Pong(Pong.PongSource.GWebCache,ep,0,0,b);
          App.Instance.serventGnutella.AddPong(pi);
        }
      }
      Stuff.InvokeEvent(al,this,e,false);
      if (this.LoggedIn)
      {
        this.UpgradeToLatestVersion(Login.UpgradeInfo);
      }
    }
    #endregion

    #region Youpgrade stuff
    private Version CurrentVersion
    {
      get
      {
        return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
      }
    }
    /// <summary>
    /// Matches tags of the form made by CreateVersionTag. Both groups exclude colons, so
    /// "urn:softwareupgrade:X:1.2" yields "X" and "1.2".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex VersionTagRegex = new System.Text.RegularExpressions.Regex(@"urn:softwareupgrade:([^:]+):([^:]+)",RegexOptions.Compiled);
    /// <summary>
    /// Handles every finished transfer; tags that fail to parse or name another app are ignored. A
    /// tagged version older than the running one, or any version while AutoUpgrade is off, is
    /// deleted. An equal or newer version is shared and installed.
    /// </summary>
    private void fs_DownloadComplete(object sender, Transfer.TransferEventArgs e)
    {
      foreach (Transfer t in e.Transfers)
      {
        string app;
        Version v;
        if (ParseVersionTag(t.SimpleTag, out app, out v))
        {
          if (app != App.AppKey) continue;
          if (v < CurrentVersion || !AutoUpgrade)
          {
            t.Delete();
            continue;
          }
          t.ShareAffinity=AlwaysNeverAutomatic.Always;
          string path;
          // Environment.TickCount names the temp folder, and the loop retries until it finds a
          // name that no existing folder uses.
          do
          {
            path = Stuff.ConcatPaths(System.IO.Path.GetTempPath(),string.Format("SwapperTemp.{0}",Environment.TickCount));
          }
          while(Directory.Exists(path));
          Directory.CreateDirectory(path);
          C1.C1Zip.C1ZipFile cz = new C1.C1Zip.C1ZipFile();
          cz.Open(t.FullName);
          try
          {
            foreach (C1.C1Zip.C1ZipEntry entry in cz.Entries)
            {
              string newpath = Stuff.ConcatPaths(path,entry.FileName);
              // Entries whose full path would leave the temp folder are skipped. Example: in
              // "C:\T\S.1", an entry named "..\x" resolves to "C:\T\x" and is not written.
              if (!IsInsideFolder(path,newpath)) continue;
              using (Stream writer = File.Create(newpath))
              {
                using (Stream reader = entry.OpenReader())
                {
                  StreamStuff.Write(writer,reader);
                }
              }
              new FileInfo(newpath).Attributes = entry.Attributes;
            }
            // The target is a "Swapper.NET.<version>" folder derived from the running program's
            // folder through Stuff.StringLeft at the separator. Directory.Move throws if that
            // folder already exists, and the exception leaves the handler after the zip is closed.
            string newCalleeDir = Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]);
            newCalleeDir = Stuff.StringLeft(newCalleeDir,Path.DirectorySeparatorChar.ToString(),false);
            newCalleeDir = Stuff.ConcatPaths(newCalleeDir,string.Format("Swapper.NET.{0}",v));
            Directory.Move(path,newCalleeDir);
            // BeginInvoke runs UpgradeReady on the App form's thread without waiting for the user
            // to close the message box.
            App.Instance.BeginInvoke(new Stuff.DelegateParams1(UpgradeReady),new object[] { v });
          }
          finally
          {
            cz.Close();
          }
        }
      }
    }

    /// <summary>
    /// Adds a trailing separator to the root so that a sibling such as "C:\T\S.10" does not pass as
    /// inside "C:\T\S.1". The comparison ignores case.
    /// </summary>
    private static bool IsInsideFolder(string folder, string candidate)
    {
      string root = Path.GetFullPath(folder);
      if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
      return Path.GetFullPath(candidate).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private void UpgradeReady(object state)
    {
      Version v = (Version)state;
      MessageBox.Show(App.Instance,string.Format("Swapper.NET {0} has been installed.\nThe next time you open Swapper, this new version will run.",v),"Upgrade is ready",MessageBoxButtons.OK,MessageBoxIcon.Information);
    }

    /// <summary>
    /// Goes on only when the running version is above neither FromVersion nor the offered
    /// CurrentVersion. Example: running 1.2 with FromVersion 1.5 and CurrentVersion 2.0 goes on;
    /// running 1.6 returns at the first check.
    /// </summary>
    protected void UpgradeToLatestVersion(UpgradeInfo ui)
    {
      try
      {
        if ((!AutoUpgrade) || ui == null)
        {
          return;
        }
        Version ReqVer1 = new Version(ui.FromVersion);
        if (CurrentVersion > ReqVer1)
        {
          return;
        }
        Version ReqVer2 = new Version(ui.CurrentVersion);
        if (CurrentVersion > ReqVer2)
        {
          return;
        }
        DebugMessages.WriteLine("We are currenlty running version {0} and version {1} is available", CurrentVersion, ReqVer2);
        // Blocks until the file store's initial walk has signalled, before reading its pending and
        // ready lists.
        serventManager.fs.WalkInitialRun.WaitOne();
        ArrayList al = new ArrayList();
        al.AddRange(serventManager.fs.PendingItems);
        al.AddRange(serventManager.fs.ReadyItems);
        // A complete transfer of exactly the offered version is installed directly and ends the
        // method. Incomplete transfers of older versions are deleted, and all others are left
        // alone.
        foreach (Transfer t in al)
        {
          string app;
          Version v;
          if (ParseVersionTag(t.SimpleTag, out app, out v))
          {
            if (app != App.AppKey) continue;
            if (v == ReqVer2 && t.IsComplete)
            {
              fs_DownloadComplete(this, new Transfer.TransferEventArgs(new Transfer[] { t }));
              return;
            }
            else if (v < ReqVer2 && !t.IsComplete)
            {
              t.Delete();
            }
          }
        }
        DebugMessages.WriteLine("Queuing download of new software.  We are currenlty running version {0} and version {1} is available", CurrentVersion, ReqVer2);
        NameValueCollection nvc = new NameValueCollection();
        nvc.Add("xt", ui.Filename);
        nvc.Add("urn", ui.Urn);
        nvc.Add("size",ui.Size.ToString());
        nvc.Add("url",ui.Url);
        // Builds a magnet URI from the file name, URN, size and URL, encoded by
        // Format.DictionaryURLEncode.
        string mag = "magnet:?"+Format.DictionaryURLEncode(nvc);
        IFileSource fsrc = FileSourceHelpers.Create(new Uri(mag));
        bool isnew;
        ILocalFileSource lfs = serventManager.fs.Download(fsrc,DownloadAttributes.None, out isnew);
        if (lfs is Transfer)
        {
          Transfer t = (Transfer)lfs;
          // Only a newly created transfer gets the version tag; an existing one returned by
          // Download keeps whatever tag it had.
          if (isnew)
          {
            t.SimpleTag = CreateVersionTag(App.AppKey,ReqVer2);
          }
        }
      }
      catch(Exception e) 
      {
        Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
      }
    }

    protected static string CreateVersionTag(string appName, Version v)
    {
      return string.Format("urn:softwareupgrade:{0}:{1}",appName,v);
    }
    /// <summary>
    /// An empty tag returns false with appName null and version 0.0. A tag that does not match, or
    /// whose version does not parse, also returns false, because the exception is swallowed.
    /// </summary>
    protected bool ParseVersionTag(string tag, out string appName, out Version v)
    {
      v = new Version(0, 0);
      appName = null;
      if (Stuff.StringHasData(tag))
      {
        try
        {
          string[] s = RegexHelpers.Matches(tag, VersionTagRegex,false);
          appName = s[0];
          v = new Version(s[1]);
          return true;
        }
        catch (Exception)
        {
        }
      }
      return false; 
    }
    #endregion
    public PingResult Ping
    {
      get { return Ping_p; }
    }
    private PingResult Ping_p = null;

    /// <summary>
    /// Wraps ThreadProc2 so that any exception is published rather than propagated, and the thread
    /// ends after its closing debug line.
    /// </summary>
    protected void ThreadProc()
    {
      DebugMessages.WriteLine("Swapper Service Thread vvvvvvvvvvvvvvvvvv");
      try
      {
        ThreadProc2();
      }
      catch(Exception e) 
      {
        Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
      }
      DebugMessages.WriteLine("Swapper Service Thread ^^^^^^^^^^^^^^^^^^");
    }
  }
}
