using System;
using System.ComponentModel;
using System.Data;
using System.Threading;
using System.Web;
using System.Reflection;
using System.IO;
using System.Windows.Forms;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;
namespace CalleLix.Swapper.Swapper
{
  public class TabPageHome : TabPageHtml
  {

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

    public TabPageHome()
    {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
      browser1.NavigateError += new CalleLix.ZALDETOR.Forms.Browser.NavigateErrorEventHandler(browser1_NavigateError);
      // Without a HomeURL there is no address: navigating to none fails when the page is first shown
      // (after the web server runs), and browser1_NavigateError then shows the error page.
      if (null == App.RM.GetString("HomeURL")) { URL = ""; return; }
      UriBuilder ub = new UriBuilder(App.RM.GetString("HomeURL"));
      // Appends to any query already in HomeURL with no separator, so the resource value decides
      // whether a joining '&' is needed.
      ub.Query += String.Format("ua={0}&ver={1}", HttpUtility.UrlEncode(App.Instance.appSettings.UserAgent), HttpUtility.UrlEncode(Application.ProductVersion.ToString()));
      URL = ub.ToString();
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
    }
    #endregion

    int Errors = 0;
    private void browser1_NavigateError(object sender, CalleLix.ZALDETOR.Forms.Browser.NavigateErrorEventArgs e)
    {
      // Post-increment lets five error-page navigations through (Errors 0 to 4) before further
      // errors are ignored. This caps loops if the error page itself fails.
      if (Errors++ > 4) return;
      browser1.NavigateUrl(NavigateErrorURL);
    }

    string NavigateErrorURL_p = null;
    protected string NavigateErrorURL
    {
      get
      {
        if (NavigateErrorURL_p == null)
        {
          Uri u;
          // Blocks the calling thread, possibly the UI thread, polling each second until the local
          // webserver has a port. It never gives up.
          while (true) 
          {
            u = App.Instance.serventWebserver.namedStreamHandler.UniqueLocalUri;
            if (u.Port != 0) break;
            Thread.Sleep(1000);
          }
          // The resource name must match the embedded file's namespace path, otherwise s is null
          // and s.Length throws.
          Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("CalleLix.Swapper.Swapper.WebPages.HomeErrorPage.mht");
          App.Instance.serventWebserver.namedStreamHandler.AddItem(new StreamWebItem(s, s.Length, MhtContentType, new string[0]), u);
          // Cached, so the page is registered with the webserver only once.
          NavigateErrorURL_p = u.ToString();
        }
        return NavigateErrorURL_p;
      }
    }
  }
}
