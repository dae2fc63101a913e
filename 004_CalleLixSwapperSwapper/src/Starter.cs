/*
 * Serves as the program's entry point and fills in hooks of the base ZALDETOR Starter. Main names
 * the thread, sets AppKey and background tracing, then hands control to the base Main through the
 * singleton. The overrides install the config and manifest resources beside the executable, pick
 * the splash screen, run the App form, and quit App before the base quit. On a fatal error, the
 * user is asked whether to send a crash report; if they agree, the report, the exception and the
 * rotating log files are mailed, and the outcome is shown in a message box.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

namespace CalleLix.Swapper.Swapper
{
  using CalleLix.ZALDETOR;
  using CalleLix.ZALDETOR.Forms;
  using CalleLix.Swapper.P2PStack;

  /// <summary>
  /// The starter is an extension of hte core utils Starter class.
  /// It sets up the environment, processes arguments, and
  /// creates the application singleton.
  ///
  /// At this point all that is left is to quit or to run the application
  /// </summary>
  public sealed class Starter : CalleLix.ZALDETOR.Starter
  {
    /// <summary>
    /// Created during type initialization, so it already exists when Main runs.
    /// </summary>
    public static readonly Starter Instance = new Starter();
    private CalleLix.ZALDETOR.Forms.Splash SplashScreen_p = null;

    [STAThread]
    public static int Main(string[] args)
    {
      System.Threading.Thread.CurrentThread.Name = "Main";
      // Set before Instance.Main so the base startup already sees the application key.
      Instance.AppKey = "Swapper";      
      DebugMessages.TraceOnBackgroundThread = true;
      return Instance.Main();
    }

    /// <summary>
    /// The main work of this class, sets up the install folders and settings
    /// </summary>
    protected override void SetupFolders()
    {
      base.SetupFolders();
      Assembly me = System.Reflection.Assembly.GetEntryAssembly();
      // The targets are the entry assembly's path plus ".config" and ".manifest", the file names
      // .NET looks for beside an executable.
      Install(me, "CalleLix.Swapper.Swapper.app.config", me.Location + ".config");
      Install(me, "CalleLix.Swapper.Swapper.app.manifest", me.Location + ".manifest");
    }

    public override CalleLix.ZALDETOR.Forms.Splash SplashScreen
    {
      get
      {
        if (SplashScreen_p == null)
        {
          // Created once and cached. The "/m" command-line key selects the invisible splash;
          // otherwise this namespace's Splash form is used.
          this.SplashScreen_p = ParsedCommandLineArgsValuesByKey.ContainsKey("/m")
            ? (CalleLix.ZALDETOR.Forms.Splash)new CalleLix.ZALDETOR.Forms.Splash.InvisibleSplash()
            : new Splash();
        }
        return SplashScreen_p;
      }
    }

    public override void Quit()
    {
      // App is shut down before the base Starter's own quit logic runs.
      App.Instance.Quit();
      base.Quit();
    }

    protected override void RunApp()
    {
      var a = (App)App.Instance;
      // Application.Run shows the App form and blocks until that form closes.
      System.Windows.Forms.Application.Run(a);
    }

    protected override void NotifyUserOfFatalError(Exception exception, string Msg)
    {
      // Stays null unless the dialog is confirmed, so the mailed body may carry a null address.
      string Email = null;
      try
      {
        SimpleTextboxDialog std = new SimpleTextboxDialog();
        try
        {
          ResourceManager resources = new ResourceManager(typeof(App));
          // A failure to load the icon is ignored, and the dialog is shown without it.
          std.Icon = (System.Drawing.Icon)resources.GetObject("notifyIcon.Icon");
        }
        catch (Exception e)
        {
        }
        std.Init(
            "A fatal error has occurred",
            "The application just experienced a fatal error.\r\nWould you like to upload debugging data to the publisher?",
            "<your email address (optional)>");
        std.ShowDialog();
        // Only Ternary.Yes goes on to send; any other way of closing the dialog returns with
        // nothing sent.
        if (std.CloseState == Ternary.Yes)
        {
          Email = std.textBox.Text;
        }
        else
        {
          return;
        }
      }
      catch (Exception e2)
      {
        // Fallback used when the custom dialog itself throws; a Yes answer sends the report
        // without an email address.
        if (DialogResult.Yes != MessageBox.Show(null, string.Format("This application just experienced a fatal error.:\nWould you like to upload your errors to the publisher?"), "Fatal Error", MessageBoxButtons.YesNo, MessageBoxIcon.Error))
        {
          return;
        }
      }

      ReportErrors rep = new ReportErrors();
      System.Web.Mail.MailMessage m = new System.Web.Mail.MailMessage();
      // The entry assembly's full name is used when no App instance exists yet; otherwise
      // UserAgent replaces it, and either way "ERROR: " is prefixed.
      m.Subject = Assembly.GetEntryAssembly().FullName;
      if (App.InstanceCreated)
      {
        m.Subject = App.Instance.AppSettings.UserAgent;
      }
      m.Subject = "ERROR: " + m.Subject;
      m.Body = DebugMessages.AppInfo(true,
        new System.Collections.DictionaryEntry("EmailAddress", Email),
        new System.Collections.DictionaryEntry("Exception", exception.ToString()));
      m.To = "crashreports@mailhost.example";
      // The sender is set to the same address as the recipient.
      m.From = m.To;
      DebugMessages.WriteBlock("CRASH INFO", m.Body);
      // Paused before its file names are listed, and every listed file is attached to the message.
      rftl.Pause = true;
      foreach (string file in rftl.rotatingFile.GetFileNames())
      {
        m.Attachments.Add(new System.Web.Mail.MailAttachment(file));
      }

      IAsyncResult a = rep.Begin(m, null, "logs.zip");
      // Blocks the calling thread until the upload, sent under the name "logs.zip", has finished.
      a.AsyncWaitHandle.WaitOne();
      {
        string msg;
        try
        {
          // If End throws, the exception is published and the user gets the failure text instead
          // of the thanks.
          rep.End(a);
          msg = "Thank you for uploading your logs.\n"
            + "We will analyze them \nand attempt to prepare a fix for a future release";
        }
        catch (Exception e)
        {
          Microsoft.ApplicationBlocks.ExceptionManagement.ExceptionManager.Publish(e);
          msg = "Unfortunately, the application is in a state where your logs could not be sent\n"
            + "Thank your for trying to help.";
        }
        MessageBox.Show(null, msg, "Upload Errors Complete");
      }
    }
  }

}
