/*
 * Shows one file server's offered files as a page. The constructor needs a non-null server. The
 * title is the server's name, or its hex ID plus host when it has no name. On first activation,
 * the server's FileSourceGetter is handed to Falg before the base activation runs. Closing moves
 * the active page back to the server list if needed, unlinks the page from that list's children,
 * and deletes the server when it supports IDeleteable.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.ComponentModel;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;

using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.Swapper
{
  /// <summary>
  /// Shows the files offered by a single file server
  /// </summary>
  public class ServerPage : FilesPage
  {
    /// <summary>
    /// Set once in the constructor and never null afterwards, because the constructor rejects null.
    /// </summary>
    public readonly IFileServer FileServer;
    private System.ComponentModel.Container components = null;

    public ServerPage(IFileServer fs) : base("Server", Images.PageIcons.LargeImageList.Images[16])
    {
      if (fs == null) throw new ArgumentNullException("fs");
      this.FileServer = fs;
      InitializeComponent();
      this.ColumnHeaderResourceName = "ServerPage.xml";
    }

    protected override void ActivateFirstTime()
    {
      // Assigned before base.ActivateFirstTime so the value is already in place when the base
      // activation runs.
      this.Falg = this.FileServer.FileSourceGetter;
      base.ActivateFirstTime();
    }

    public static string GetServerName(IFileServer fs)
    {
      if (fs.Name != null)
      {
        return fs.Name;
      }
      // With a null Name, the result is the Base16 text of the ID, then "@", then the formatted
      // endpoint, e.g. "<hex id>@<host>".
      return string.Format("{0}@{1}", Base16.Encode(fs.ID), Format.Host(fs.EndPoint));
    }

    public override String Title
    {
      get
      {
        return GetServerName(this.FileServer);
      }
    }

    public override bool CanClose
    {
      get
      {
        return true;
      }
    }

    [Task("Page Tasks", "Close")]
    public void ClosePage()
    {
      base.Close();
    }

    protected override void OnClose(EventArgs e)
    {
      base.OnClose(e);
      // If the page being closed is the active one, the server list page becomes active instead,
      // so ActivePage does not keep pointing at a closed page.
      if (App.Instance.ActivePage.Page == this)
      {
        App.Instance.ActivePage = App.Instance.IgpServerList;
      }
      ((ArrayList)App.Instance.IgpServerList.Page.ChildPages).Remove(this);
      // Only servers that implement IDeleteable are deleted; any other server object is left as it
      // is.
      var d = this.FileServer as IDeleteable;
      if (d != null)
      {
        d.Delete();
      }
    }

    #region Windows Form Designer generated code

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

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
    }
    #endregion

  }
}
