/*
 * Lists the file servers known to the ServerManager and opens one ServerPage per server on demand.
 * The listing is rebuilt from ServerManager.Servers whenever that collection changes or the page
 * is activated. ServerPageGetter links a server to its page: asking for Page reuses a ServerPage
 * in ChildPages that holds the same server object, or creates and registers a new one. Rows are
 * ServerItem objects whose cached getter drives the Open and Close tasks. Page tasks switch
 * ServerManager options or queue a browse-host download for an endpoint the user types in.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.TransferStuff;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.Swapper
{
  public class ServerListPage : PageListing, IGetChildPages
  {
    private System.ComponentModel.Container components = null;

    /// <summary>
    /// Read from App.Instance when the page is constructed, so App.Instance.serventManager must
    /// exist by then.
    /// </summary>
    public readonly ServerManager ServerManager = App.Instance.serventManager.ServerManager;

    public ServerListPage()
    :
      base("Servers", Images.PageIcons.LargeImageList.Images[16])
    {
      InitializeComponent();

      ColumnHeaderResourceName = "ServerListPage.xml";
      // One icon at index 0, which every ServerItem uses.
      lv.SmallImageList = new ImageList();
      lv.SmallImageList.ImageSize = new Size(16, 16);
      lv.SmallImageList.Images.Add(Image);
      // Any change to the server collection marks the rows for rebuild on the next populate.
      ServerManager.Servers.Changed += new System.EventHandler(Servers_Changed);
      EmptyListingMessage = "No servers have been found.\r\n\r\nTo add a new server, either:\r\n\t- Click the browse host button from with a search results page.\r\n\t- Enable the \"Find WNet Shares\" option (a restart is required).";
    }

    protected override void Activate2()
    {
      base.Activate2();
      GenericListingDirty = true;
    }


    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }

      base.Dispose(disposing);
    }

    #region Designer generated code

    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
    }

    #endregion

    #region IGetChildPages Members

    public IGetPage[] ChildIGetPages
    {
      get
      {
        // A new getter is made for every server on each read. The getters find the same page
        // through ChildPages, not through their own identity.
        var pages = new ArrayList(this.ServerManager.Servers.Count);
        foreach (IFileServer fs in ServerManager.Servers)
        {
          pages.Add(new ServerPageGetter(this, fs));
        }
        return (IGetPage[])pages.ToArray(typeof(IGetPage));
      }
    }

    #endregion

    private void Servers_Changed(object sender, System.EventArgs e)
    {
      GenericListingDirty = true;
    }

    protected override void PopulateListing()
    {
      base.PopulateListing();
      PopulateGenericListing(ServerManager.Servers);
    }

    #region Helper classes

    protected class ServerPageGetter : IGetPage
    {
      public readonly IFileServer fs;
      public readonly ServerListPage slp;
      public ServerPageGetter(ServerListPage slp, IFileServer fs)
      {
        this.slp = slp;
        this.fs = fs;
      }

      #region IGetPage Members

      public string Title
      {
        get
        {
          return ServerPage.GetServerName(fs);
        }
      }

      public string Message
      {
        get
        {
          return null;
        }
      }

      public Image Image
      {
        get
        {
          return Images.PageIcons.LargeImageList.Images[16];
        }
      }

      public PageBase Page
      {
        get
        {
          // Casts every child page to ServerPage and matches by reference, so a server object gets
          // at most one page among those created here. A page made on the first request is added
          // to ChildPages.
          foreach (ServerPage p in slp.ChildPages)
          {
            if (ReferenceEquals(p.FileServer, fs))
            {
              return p;
            }
          }
          var page = new ServerPage(fs);
          slp.ChildPages.Add(page);
          return page;
        }
      }
      #endregion
    }
    #endregion

    #region Generic listing overrides
    protected override ZALDETOR.Forms.ListViewIfaItem GenericListingItemCreator(object o, ListView lv)
    {
      return new ServerItem(this, (IFileServer)o, lv);
    }

    protected class ServerItem : ZALDETOR.Forms.ListViewIfaItem
    {
      public readonly IFileServer FileServer;
      public readonly ServerListPage Slp;

      public ServerItem(ServerListPage slp, IFileServer fileServer, ListView lv)
      : base((IFieldApplicator)fileServer)
      {
        Slp = slp;
        FileServer = fileServer;
        UpdateUnderlyingFields(lv.Columns);
        ImageIndex = 0;
      }

      public override bool FieldGet(string FieldName, out object Val)
      {
        switch (FieldName)
        {
          case "Name":
            // The Name column uses ServerPage.GetServerName, the same text that the getter's Title
            // returns.
            Val = ServerPage.GetServerName(FileServer);
            return true;
        }
        return base.FieldGet(FieldName, out Val);
      }

      private IGetPage PageGetter_p = null;
      public IGetPage PageGetter
      {
        get
        {
          // Created once per row, so repeated opens and closes reuse the same getter.
          if (PageGetter_p == null)
          {
            PageGetter_p = new ServerPageGetter(Slp, FileServer);
          }
          return PageGetter_p;
        }
      }
    }
    #endregion

    [Task("Item Tasks", "Close", "AreItemsSelected")]
    public void ClosePage()
    {
      OnDeleteDesired();
    }

    #region Do desired actions
    protected override void OnDeleteDesired()
    {
      base.OnDeleteDesired();
      foreach (ServerItem si in lv.SelectedItems)
      {
        // Reading Page creates a ServerPage when the server has none yet, so closing a server that
        // was never opened creates its page and then closes it.
        si.PageGetter.Page.Close();
      }
    }

    protected override void OnOpenDesired()
    {
      // Only the first selected server is opened, and the active page is set to its getter.
      foreach (ServerItem si in lv.SelectedItems)
      {
        App.Instance.ActivePage = si.PageGetter;
        break;
      }
    }

    [Task("Item Tasks", "Open", "AreItemsSelected")]
    public void OpenPage()
    {
      OnOpenDesired();
    }

    #endregion

    [Task("Page Tasks", "Find WNet Shares")]
    public bool FindWNetShares
    {
      get { return ServerManager.FindWNetShares; }
      set { ServerManager.FindWNetShares = value; }
    }

    /// <summary>
    /// This is the same switch that the Searches page offers.
    /// </summary>
    [Task("Page Tasks", "Include servers files in searches")]
    public bool SearchEngineEnabled
    {
      get {  return ServerManager.SearchEngineEnabled; }
      set { ServerManager.SearchEngineEnabled = value; }
    }

    [Task("Page Tasks", "Browse Host...")]
    public void BrowseHost()
    {
      ZALDETOR.Forms.SimpleTextboxDialog dialog = new ZALDETOR.Forms.SimpleTextboxDialog();
      dialog.Init("Browse Gnutella host...", "The endpoint of the remote host", "");
      dialog.ShowDialog(App.Instance);
      // Only when the dialog closes with CloseState True is the typed text parsed as an endpoint
      // and queued for a browse-host download.
      if (dialog.CloseState == Ternary.True)
      {
        App.Instance.serventManager.fs.DownloadBrowseHost(WebHelpers.ParseEndPoint(dialog.textBox.Text));
      }
    }
  }
}
