/*
 * Lists the remote file servers found on the network, one child page per server. The server
 * manager's Added event queues the new servers and updates PageHidden. PeriodicUpdate then drains
 * the queue on the UI thread, creating a ServersTabPage and tree node for each server and adding
 * them all in one AddPage call. ServerItem supplies each row's columns, and a server page can be
 * closed only when its server can be deleted.
 */
namespace CalleLix.Swapper.Swapper
{
  public class ServersFrameTabPage : PageListFrameTabPage
  {
    private System.ComponentModel.IContainer components = null;

    readonly CalleLix.Swapper.P2PStack.ServerManager ServerManager = App.Instance.serventManager.ServerManager;
    System.Collections.Queue ServersToBeAdded = System.Collections.Queue.Synchronized(new System.Collections.Queue());

    public ServersFrameTabPage()
    {
      InitializeComponent();

      ServerManager.Servers.Added+=new CalleLix.ZALDETOR.Stuff.CollectionEventHandler(Servers_Added);
      ServerManager.Servers.Removed+=new CalleLix.ZALDETOR.Stuff.CollectionEventHandler(Servers_Removed);

      // The indexed-directories inclusion filter is in place while InitListing runs; afterwards
      // the manager gets a new search inclusion filter from SearchTabPage2.Vs.
      ServerManager.FileInclusionFilter = App.Instance.IndexedDirectories.FileInclusionFilter;
      this.InitListing("ServersFrameTabPage.xml","Name ASC");
      ServerManager.FileInclusionFilter = SearchTabPage2.Vs.ExtensionInclusionFilter;
      ActiveChildTabPagesOnActivate = false;
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }
    #region Component Designer generated code
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.labelNoListing.BackColor = System.Drawing.SystemColors.Window;
      this.labelNoListing.Location = new System.Drawing.Point(0, 24);
      this.labelNoListing.Name = "labelNoListing";
      this.labelNoListing.Size = new System.Drawing.Size(736, 496);
      this.labelNoListing.Text = "No remote servers have been found.";
    }
    #endregion
    protected override PageListFrameTabPage.PageListItem NewItem(CalleLix.ZALDETOR.Forms.ListViewContainer lvc, object[] dr, TabPageBase page)
    {
      return new ServerItem(this,this.lvc,(object[]) this.lvc.NewRow(),(ServersTabPage) page);
    }
    #region Handling Server Events
    void Servers_Added(object sender, CalleLix.ZALDETOR.Stuff.CollectionEventArgs e)
    {
      // The page is hidden while the server list, read as an ArrayList, is empty.
      PageHidden = ((System.Collections.ArrayList) ServerManager.Servers).Count ==0;
      ServersToBeAdded.Enqueue(e);
    }

    public override void PeriodicUpdate()
    {
      AddServers(0);
      base.PeriodicUpdate();
    }

    /// <summary>
    /// An empty queue returns before any cross-thread call. Off the UI thread the method re-invokes
    /// itself through App.Instance, which its object parameter allows; it then drains every queued
    /// event and adds all new pages at once.
    /// </summary>
    void AddServers(object state)
    {
      if (ServersToBeAdded.Count == 0)
      {
        return;
      }
      if (App.Instance.InvokeRequired)
      {
        App.Instance.Invoke(new CalleLix.ZALDETOR.Stuff.DelegateParams1(AddServers), state);
        return;
      }
      System.Collections.ArrayList nodes = new System.Collections.ArrayList();
      while (ServersToBeAdded.Count > 0)
      {
        var args = (CalleLix.ZALDETOR.Stuff.CollectionEventArgs) ServersToBeAdded.Dequeue();
        foreach(CalleLix.Swapper.P2PStack.Interfaces.IFileServer fs in args.Items)
        {
          var page = new ServersTabPage(this,fs);
          var n = new FilesNodes(page,false);
          n.Root.Text = fs.Name;
          nodes.Add(new PageToAdd(n.Root, n.Root));
        }
      }
      AddPage((PageToAdd[]) nodes.ToArray(typeof(PageToAdd)));
    }

    void Servers_Removed(object sender, CalleLix.ZALDETOR.Stuff.CollectionEventArgs e)
    {
      PageHidden = ((System.Collections.ArrayList) ServerManager.Servers).Count ==0;
    }

    #endregion
    sealed class ServerItem : PageListItem
    {
      public override void Close()
      {
        stp.Close();
      }
      public ServersTabPage stp {get {return (ServersTabPage) UserData;}}

      public ServerItem(PageListFrameTabPage frame, CalleLix.ZALDETOR.Forms.ListViewContainer lvc, object[] dr,FilesTabPage stp) : base(frame,lvc,dr,stp){}

      /// <summary>
      /// Name and the two count columns come from the page; any other field is read from the file
      /// server by name, with null when absent.
      /// </summary>
      public override object GetField(string FieldName)
      {
        switch(FieldName)
        {
          case "Name":
            return stp.FileServer.Name;
          case "Files Filtered":
            return stp.ItemsVisible;
          case "Files Total":
            return stp.ItemsTotal;
        }
        return CalleLix.ZALDETOR.FieldApplicator.FieldGet(stp.FileServer, FieldName, null);
      }
    }

    protected class ServersTabPage : FilesTabPage
    {
      public readonly ServersFrameTabPage sftp;
      public readonly CalleLix.Swapper.P2PStack.Interfaces.IFileServer FileServer;
      public ServersTabPage(ServersFrameTabPage sftp, CalleLix.Swapper.P2PStack.Interfaces.IFileServer fileServer)
      {
        this.sftp = sftp;
        FileServer = fileServer;
        FileServerForPageInfo = fileServer;
        Falg = fileServer.FileSourceGetter;
        ShowHidden = true;
      }
      /// <summary>
      /// Only servers implementing IDeleteable can be closed, which OnClose relies on for its cast
      /// and Delete call.
      /// </summary>
      public override bool CanClose
      {
        get {return FileServer is CalleLix.Swapper.P2PStack.Interfaces.IDeleteable;}
      }
      protected override void OnClose(System.EventArgs e)
      {
        ((CalleLix.Swapper.P2PStack.Interfaces.IDeleteable) FileServer).Delete();
        base.OnClose (e);
      }
      protected override void ActivateFirstTime()
      {
        // The listing name is set before the base first-time activation runs, and the frame's list
        // is then marked dirty so its row for this server is refreshed.
        ListingNameForRun="ServersTabPage.xml";
        base.ActivateFirstTime ();
        sftp.ListDirty = true;
      }
    }
  }
}
