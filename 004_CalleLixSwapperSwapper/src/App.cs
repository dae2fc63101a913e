using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Filters;
using CalleLix.ZALDETOR.Forms;
using CalleLix.ZALDETOR.Media;
using CalleLix.ZALDETOR.Storage;
using CalleLix.ZALDETOR.Storage.CompoundFile;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;

namespace CalleLix.Swapper.Swapper
{
	/// <summary>
	/// The main window and the program's singleton. It creates the P2P core and its servents,
	/// builds one page per screen with a node for each in the page tree (the file library gets its
	/// own tree of nodes), shows the chosen page under the title bar, and hosts the status bar and
	/// the mini theater panel. Its menu reaches what no page does: Options, Tip of the Day, Exit.
	/// </summary>
	public class App : Form
	{
		#region Singleton and resources
		private const string DefaultNamespace = "CalleLix.Swapper.Swapper";

		/// <summary>
		/// Layout of the program's own settings (embedded resource) and the file in the data folder
		/// they are saved to.
		/// </summary>
		private const string ConfigName = "settings.xml";

		/// <summary>
		/// A settings document with no values; loading it only binds the layout's variables.
		/// </summary>
		private const string EmptySettings = "<settings/>";

		private static App Instance_p = null;

		/// <summary>
		/// Created on first use. The constructor stores itself here before anything else, so the
		/// pages it builds already find the instance, and its servents, through this property.
		/// </summary>
		public static App Instance
		{
			get
			{
				if (null == Instance_p)
				{
					new App();
				}
				return Instance_p;
			}
		}

		public static bool InstanceCreated
		{
			get { return null != Instance_p; }
		}

		public static Starter Starter
		{
			get { return CalleLix.Swapper.Swapper.Starter.Instance; }
		}

		public static string AppKey
		{
			get { return Starter.AppKey; }
		}

		/// <summary>
		/// The program's .resx resources, named like the core's: the default namespace plus
		/// ".general".
		/// </summary>
		public static readonly ResourceManager RM = new ResourceManager(DefaultNamespace + ".general", typeof(App).Assembly);

		/// <summary>
		/// Resource names are the default namespace plus a dot plus the name, e.g.
		/// "CalleLix.Swapper.Swapper.TipOfTheDay.txt"; the stream is null when there is no such
		/// resource.
		/// </summary>
		public static Stream GetEmbeddedResourceAsStream(string name)
		{
			return typeof(App).Assembly.GetManifestResourceStream(DefaultNamespace + "." + name);
		}

		public static string GetEmbeddedResourceAsString(string name)
		{
			using (Stream s = GetEmbeddedResourceAsStream(name))
			{
				if (null == s) return null;
				return Stuff.StringFromStream(s);
			}
		}
		#endregion

		#region Page tree node
		/// <summary>
		/// A node of the page tree that stands for one page. Selecting it shows the page.
		/// </summary>
		public class PageTreeNode : TreeNode2, IGetPage
		{
			private readonly TabPageBase page;

			public PageTreeNode(TabPageBase page, string title) : base(title, page)
			{
				if (null == page) throw new ArgumentNullException("page");
				this.page = page;
			}

			public TabPageBase Page
			{
				get { return page; }
			}

			/// <summary>
			/// The page icon at the node's image index; null while the node has none.
			/// </summary>
			public Image Image
			{
				get { return SelectedImageIndex < 0 ? null : Images.PageIcons.LargeImageList.Images[SelectedImageIndex]; }
			}

			public string Title
			{
				get { return Text; }
			}

			public TreeNode2 Node
			{
				get { return this; }
			}

			public override void Select()
			{
				base.Select();
				App.Instance.ActivePage = this;
			}
		}
		#endregion

		/// <summary>
		/// The indexed-folders setting: which files of an indexed folder are taken in.
		/// </summary>
		public class IndexedDirectoriesSettings
		{
			public IFilter FileInclusionFilter;

			public IndexedDirectoriesSettings(IFilter fileInclusionFilter)
			{
				FileInclusionFilter = fileInclusionFilter;
			}
		}

		#region Members
		/// <summary>
		/// Raised first when the program quits, before anything is saved or closed.
		/// </summary>
		public event EventHandler QuitCalled;

		public readonly Stats stats = new Stats(null, "App");
		public IAppSettings appSettings;
		private ICore Core_p;
		public ServentManager serventManager;
		public ServentGnutella serventGnutella;
		public ServentWebserver serventWebserver;
		public ServentDownloads serventDownloads;
		public SwapperService swapperService;
		public IndexedDirectoriesSettings IndexedDirectories;
		public Configuration config;

		/// <summary>
		/// The view permissions the Options dialog is built with (semicolon separated); a setting
		/// such as "advanced" shows the options marked with that viewpermission.
		/// </summary>
		public string SettingsViewPermissions = "";

		public TitleControl titleControl;
		public Panel panelMiniTheater;
		public CollapsibleSplitter collapsibleSplitterMiniTheater;
		public NotifyIcon notifyIcon;
		public PageManager PageManager;
		public StatusBarForm StatusBarForm;
		public ContextMenu UnifiedMenu;
		public FilesNodes FilesNodes;

		public SearchFrameTabPage PageSearches;
		public DownloadsTabPage PageDownloads;
		public ConnectionTabPage PageConnections;
		private TheaterTabPage PageTheater;

		public IGetPage igpSearches;
		public IGetPage igpDownloads;
		public IGetPage igpConnections;
		private IGetPage igpHome;
		private IGetPage igpTheater;

		private IGetPage ActivePage_p;
		private bool Quitting = false;

		/// <summary>
		/// The top-level nodes in tree order, hidden pages' nodes included.
		/// </summary>
		private readonly ArrayList TopNodes = new ArrayList();

		private IContainer components;
		private MainMenu mainMenu;
		private TreeView2 treeViewPages;
		private Panel panelLeft;
		private Splitter splitterLeft;
		private Panel panelRight;
		private Panel panelPage;
		private System.Windows.Forms.Timer timerStatusBar;
		#endregion

		#region Construction
		private App()
		{
			Instance_p = this;

			Starter.SplashScreen.LoadMessage = "App::InitializeCore";
			// The core keeps this object, so the user agent set after Create is the one it uses.
			AppSettingsBase settings = new AppSettingsBase(Guid.Empty);
			settings.Name = AppKey;
			settings.Version = typeof(App).Assembly.GetName().Version;
			settings.VendorCode = new ResourceManager("CalleLix.Swapper.P2PStack.general", typeof(ServentManager).Assembly).GetString("CoreVendorCode");
			appSettings = settings;
			Core_p = CoreFactory.Create(appSettings);
			settings.UserAgent = Core.CreateUserAgentString(null);

			// Starter made the data folder the current directory.
			ICompoundFile store = new DirectoryCompoundFile(Path.Combine(Environment.CurrentDirectory, "Storage"));
			serventManager = new ServentManager(store, null, stats);
			serventWebserver = new ServentWebserver(serventManager);
			serventDownloads = new ServentDownloads(serventManager);
			serventGnutella = new ServentGnutella(serventManager, serventWebserver, serventDownloads);
			serventManager.servents.Add(serventGnutella);
			serventManager.servents.Add(serventWebserver);
			serventManager.servents.Add(serventDownloads);
			new DirectoryListingHtml(serventWebserver.DirectoryListingHandler);
			IndexedDirectories = new IndexedDirectoriesSettings(serventManager.ServerManager.FileInclusionFilter);
			swapperService = new SwapperService();

			Starter.SplashScreen.LoadMessage = "App::InitializeComponent";
			InitializeComponent();

			Starter.SplashScreen.LoadMessage = "App::InitializePages";
			PageManager = new PageManager("App", panelPage, null);
			// The background loop starts in OnLoad, once the pages have their handles.
			PageManager.StartBackgroundTaskOnPageAdd = false;
			igpHome = AddPage(new TabPageHome(), "Home", Images.PageIcons.Icon.Home);
			PageSearches = new SearchFrameTabPage();
			PageTreeNode n = AddPage(PageSearches, "Searches", Images.PageIcons.Icon.Searches);
			PageSearches.PageTreeNode = n;
			igpSearches = n;
			PageDownloads = new DownloadsTabPage();
			PageDownloads.Init(serventManager.fs);
			igpDownloads = AddPage(PageDownloads, "Downloads", Images.PageIcons.Icon.Downloads);
			FileSystemTabPage pageFiles = new FileSystemTabPage();
			FilesNodes = new FilesNodes(pageFiles, true);
			AddPage(pageFiles, FilesNodes.Root);
			ServersFrameTabPage pageServers = new ServersFrameTabPage();
			pageServers.PageTreeNode = AddPage(pageServers, "Servers", Images.PageIcons.Icon.Servers);
			PageTheater = new TheaterTabPage();
			PageTheater.Init();
			igpTheater = AddPage(PageTheater, "Theater", Images.PageIcons.Icon.Theater);
			PageConnections = new ConnectionTabPage();
			igpConnections = AddPage(PageConnections, "Connections", Images.PageIcons.Icon.Connections);
			AddPage(new DiscoveredHostsTabPage(), "Discovered Hosts", Images.PageIcons.Icon.Hosts);
			AddPage(new MonitorTabPage(), "Monitor", Images.PageIcons.Icon.Monitor);
			AddPage(new StatsTabPage(), "Stats", Images.PageIcons.Icon.Stats);
			AddPage(new TraceTabPage(), "Trace", Images.PageIcons.Icon.Trace);
			AddPage(new DebugTabPage(), "Debug", Images.PageIcons.Icon.Debug);

			StatusBarForm = new StatusBarForm();
			StatusBarForm.statusBar.Dock = DockStyle.Bottom;
			Controls.Add(StatusBarForm.statusBar);

			Starter.SplashScreen.LoadMessage = "App::LoadSettings";
			// Bound after the pages exist, since the layout may name their settings.
			IDictionary environment = new ListDictionary();
			environment.Add("app", this);
			string layout = GetEmbeddedResourceAsString(ConfigName);
			config = new Configuration(Path.Combine(Environment.CurrentDirectory, ConfigName), null == layout ? EmptySettings : layout, environment);
			config.AddAssembly(typeof(App).Assembly);
			try
			{
				if (File.Exists(config.FileName))
				{
					config.Load(config.FileName);
				}
				else
				{
					config.LoadXml(EmptySettings);
				}
			}
			catch (Exception e)
			{
				// Unreadable settings leave the defaults in force.
				ExceptionManager.Publish(e);
			}
		}

		private PageTreeNode AddPage(TabPageBase page, string title, Images.PageIcons.Icon icon)
		{
			PageTreeNode n = new PageTreeNode(page, title);
			n.ImageIndex = n.SelectedImageIndex = (int)icon;
			AddPage(page, n);
			return n;
		}

		private void AddPage(TabPageBase page, TreeNode2 node)
		{
			TopNodes.Add(node);
			treeViewPages.Nodes.Add(node);
			node.AfterInsert();
			page.PageHiddenChanged += new EventHandler(page_PageHiddenChanged);
			PageManager.Pages.Add(page);
		}

		private void InitializeComponent()
		{
			components = new Container();

			mainMenu = new MainMenu();
			mainMenu.MenuItems.AddRange(new MenuItem[] {
				new MenuItem("&Options...", new EventHandler(menuItemOptions_Click)),
				new MenuItem("&Tip of the Day...", new EventHandler(menuItemTipOfTheDay_Click)),
				new MenuItem("E&xit", new EventHandler(menuItemExit_Click))
			});
			// The status bar's menu panel pops up the same items.
			UnifiedMenu = new ContextMenu();
			UnifiedMenu.MergeMenu(mainMenu);

			titleControl = new TitleControl();
			titleControl.Dock = DockStyle.Top;
			panelPage = new Panel();
			panelPage.Dock = DockStyle.Fill;
			panelRight = new Panel();
			panelRight.Dock = DockStyle.Fill;
			panelRight.Controls.Add(panelPage);
			panelRight.Controls.Add(titleControl);

			treeViewPages = new TreeView2();
			treeViewPages.Dock = DockStyle.Fill;
			treeViewPages.HideSelection = false;
			treeViewPages.ImageList = Images.PageIcons.LargeImageList;
			panelMiniTheater = new Panel();
			panelMiniTheater.Dock = DockStyle.Bottom;
			panelMiniTheater.Height = 180;
			collapsibleSplitterMiniTheater = new CollapsibleSplitter();
			collapsibleSplitterMiniTheater.Dock = DockStyle.Bottom;
			collapsibleSplitterMiniTheater.ControlToHide = panelMiniTheater;
			panelLeft = new Panel();
			panelLeft.Dock = DockStyle.Left;
			panelLeft.Width = 200;
			panelLeft.Controls.Add(treeViewPages);
			panelLeft.Controls.Add(collapsibleSplitterMiniTheater);
			panelLeft.Controls.Add(panelMiniTheater);
			splitterLeft = new Splitter();
			splitterLeft.Dock = DockStyle.Left;

			notifyIcon = new NotifyIcon(components);
			notifyIcon.Text = AppKey;
			notifyIcon.Icon = LoadAppIcon();
			notifyIcon.DoubleClick += new EventHandler(notifyIcon_DoubleClick);
			notifyIcon.Visible = true;

			timerStatusBar = new System.Windows.Forms.Timer(components);
			timerStatusBar.Interval = 1000;
			timerStatusBar.Tick += new EventHandler(timerStatusBar_Tick);

			Text = AppKey;
			Icon = notifyIcon.Icon;
			ClientSize = new Size(960, 640);
			StartPosition = FormStartPosition.CenterScreen;
			Menu = mainMenu;
			// Docking goes from the last control added to the first: the status bar (added after
			// the pages) at the bottom, then the left column, its splitter, and the page area.
			Controls.Add(panelRight);
			Controls.Add(splitterLeft);
			Controls.Add(panelLeft);
		}

		/// <summary>
		/// The icon from App.resx, or the blank placeholder when App.resx holds none.
		/// </summary>
		private static System.Drawing.Icon LoadAppIcon()
		{
			try
			{
				System.Drawing.Icon i = (System.Drawing.Icon)new ResourceManager(typeof(App)).GetObject("notifyIcon.Icon");
				if (null != i) return i;
			}
			catch (MissingManifestResourceException)
			{
			}
			return Images.BlankIcon;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && null != components)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Start and quit
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// PageManager's background loop calls PeriodicUpdate through each page's handle, so the
			// handles are made here, on the GUI thread, before the loop starts. The pages stay hidden
			// until PageManager shows them.
			foreach (PageBase p in PageManager.Pages)
			{
				p.Visible = false;
				IntPtr h = p.Handle;
			}
			// The servents start once the window has its handle: their events reach the pages on
			// other threads, and the pages marshal them through this window.
			Starter.SplashScreen.LoadMessage = "App::Run";
			serventManager.Run();
			// The completed files folder is the shared folder: its files, subfolders included, go
			// to the file system at every start. It hashes the new ones and takes back what it kept
			// of the others; a file it is not given leaves the library.
			ArrayList shared = new ArrayList();
			foreach (string file in new CalleLix.ZALDETOR.Enumerables.FileEnumerable(serventManager.fs.PathComplete, AlwaysNeverFilter.Always, IndexedDirectories.FileInclusionFilter))
			{
				shared.Add(file);
			}
			serventManager.fs.AddFiles((string[])shared.ToArray(typeof(string)));
			// The home page needs the local web server running (its error page waits for the
			// server's port), so it is shown only now. From here on ActivePage is never null.
			ActivePage = igpHome;
			swapperService.Run();
			PageManager.Run();
			timerStatusBar.Start();
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			Starter.SplashScreen.Close();
			if (TipOfTheDay.ShowOnStartup)
			{
				ShowTipOfTheDay();
			}
		}

		/// <summary>
		/// Closing the window quits the program, as Exit does.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);
			if (!e.Cancel && !Quitting)
			{
				Starter.Quit();
			}
		}

		/// <summary>
		/// Tells QuitCalled listeners, saves the settings and shuts the core down: the servent
		/// manager saves everything, says Bye to its peers and the message loop ends. Only the first
		/// call acts. Also reached from the starter's fatal-error path, when a failed start may have
		/// left parts uncreated.
		/// </summary>
		public void Quit()
		{
			if (Quitting) return;
			Quitting = true;
			Stuff.InvokeEvent(QuitCalled, this, EventArgs.Empty);
			timerStatusBar?.Stop();
			PageManager?.Dispose();
			if (null != notifyIcon)
			{
				notifyIcon.Visible = false;
			}
			config?.Save();
			Core?.Shutdown();
		}

		/// <summary>
		/// Saves the program's settings and the servents' settings.
		/// </summary>
		public void Save()
		{
			config.Save();
			serventManager.Save(false);
		}
		#endregion

		#region Core
		public IAppSettings AppSettings
		{
			get { return appSettings; }
		}

		public ICore Core
		{
			get { return Core_p; }
		}
		#endregion

		#region Pages
		public IGetPage ActivePage
		{
			get { return ActivePage_p; }
			set
			{
				if (null == value) throw new ArgumentNullException("value");
				if (InvokeRequired)
				{
					Invoke(new Stuff.DelegateParams1(SetActivePage), new object[] { value });
					return;
				}
				SetActivePage(value);
			}
		}

		/// <summary>
		/// Shows the page under the title bar and selects its node. Selecting the node runs the
		/// node's Select, which comes back here with the node already selected.
		/// </summary>
		private void SetActivePage(object o)
		{
			IGetPage igp = (IGetPage)o;
			ActivePage_p = igp;
			// The title bar is set first, since Set clears the page's own title bar controls and a
			// page puts them there as it is activated. A node of the page already shown (the file
			// library's nodes share one page) does not activate it again, so it keeps them.
			Control[] pageControls = titleControl.PageControls;
			titleControl.Set(igp, true);
			if (PageManager.ActivePage == igp.Page)
			{
				titleControl.PageControls = pageControls;
			}
			PageManager.ActivePage = igp.Page;
			TreeNode2 n = igp.Node;
			if (null != n && null != n.TreeView && n.TreeView.SelectedNode != n)
			{
				n.SelectNode();
			}
		}

		private void page_PageHiddenChanged(object sender, EventArgs e)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new EventHandler(page_PageHiddenChanged), new object[] { sender, e });
				return;
			}
			ShowPageNodes();
		}

		/// <summary>
		/// A page's node is in the tree only while the page is not hidden; a node coming back takes
		/// its place in tree order. A hidden active page gives way to the home page.
		/// </summary>
		private void ShowPageNodes()
		{
			if (null != ActivePage_p && ActivePage_p.Page.PageHidden)
			{
				ActivePage = igpHome;
			}
			int index = 0;
			foreach (TreeNode2 n in TopNodes)
			{
				if (((IGetPage)n).Page.PageHidden)
				{
					if (null != n.TreeView)
					{
						n.Remove();
					}
					continue;
				}
				if (null == n.TreeView)
				{
					treeViewPages.Nodes.Insert(index, n);
				}
				index++;
			}
		}

		/// <summary>
		/// Plays the audio, video and pictures among the files in the theater, and opens every other
		/// file with the program the desktop has for it. Takes ILocalFileSource items.
		/// </summary>
		public void OpenFiles(ICollection files)
		{
			ArrayList items = new ArrayList();
			foreach (ILocalFileSource lfs in files)
			{
				// The library's Recent Opened node lists the files by this time.
				lfs.FieldSet(CommonFieldNames.File.Usage.LastOpenTime, DateTime.Now);
				string ct = ContentTypeStuff.ContentTypeFromFileName(lfs.FullName);
				if (!PageTheater.MediaPlayerLoadError && MediaItem.IsMediaMime(ct))
				{
					MediaItem mi = new MediaItem(lfs.FullName);
					mi.Title = lfs.Name;
					mi.Tag = lfs;
					items.Add(mi);
				}
				else
				{
					CalleLix.ZALDETOR.Shell.Execute(lfs.FullName);
				}
			}
			if (0 == items.Count) return;
			IMediaPlayer mp = PageTheater.DefaultPlayer;
			mp.Items = (IMediaItem[])items.ToArray(typeof(IMediaItem));
			mp.Play();
			// Without switching, the player shows in the mini theater beside the current page.
			if (PageTheater.SwitchToPageOnAction)
			{
				ActivePage = igpTheater;
			}
			else if (ActivePage != igpTheater)
			{
				PageTheater.ShowMiniTheater();
			}
		}
		#endregion

		#region Licence
		/// <summary>
		/// There is no purchase in the program, so the pay features are never activated.
		/// </summary>
		public bool ArePayFeaturesActivated
		{
			get { return false; }
		}

		public void ShowNoFreeParkingMessage()
		{
			MessageBox.Show(this,
				"Turning file sharing off is a pay feature, and the pay features are not activated.\n"
				+ "File sharing stays on, so you share with the network as it shares with you.",
				"No free parking", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		#endregion

		#region Menu and window events
		/// <summary>
		/// Shows the servents' options, laid out by the core's own settings layout and bound to the
		/// running servent manager. OK applies the changes and saves them.
		/// </summary>
		private void menuItemOptions_Click(object sender, EventArgs e)
		{
			Assembly p2p = typeof(ServentManager).Assembly;
			IDictionary environment = new ListDictionary();
			environment.Add("core", serventManager);
			string layout;
			using (Stream s = p2p.GetManifestResourceStream("CalleLix.Swapper.P2PStack.settings.xml"))
			{
				layout = Stuff.StringFromStream(s);
			}
			Configuration options = new Configuration(null, layout, environment);
			options.AddAssembly(p2p);
			// Loading no values only binds the layout's variables, which CreateForm needs.
			options.LoadXml(EmptySettings);
			Control panelOptions = options.CreateForm(SettingsViewPermissions, false);
			panelOptions.Dock = DockStyle.Fill;

			Button buttonOK = new Button();
			buttonOK.Text = "OK";
			buttonOK.DialogResult = DialogResult.OK;
			buttonOK.Location = new Point(304, 8);
			buttonOK.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			Button buttonCancel = new Button();
			buttonCancel.Text = "Cancel";
			buttonCancel.DialogResult = DialogResult.Cancel;
			buttonCancel.Location = new Point(392, 8);
			buttonCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			// Sized to the dialog's width before the right-anchored buttons go in, so docking does
			// not move them.
			Panel panelButtons = new Panel();
			panelButtons.Size = new Size(480, 40);
			panelButtons.Dock = DockStyle.Bottom;
			panelButtons.Controls.Add(buttonOK);
			panelButtons.Controls.Add(buttonCancel);

			using (SimpleDialogForm f = new SimpleDialogForm())
			{
				f.Text = "Options";
				f.ClientSize = new Size(480, 480);
				f.Controls.Add(panelOptions);
				f.Controls.Add(panelButtons);
				f.AcceptButton = buttonOK;
				f.CancelButton = buttonCancel;
				if (DialogResult.OK == GUIStuff.ShowDialogCentered(this, f))
				{
					options.Submit(panelOptions);
					Save();
				}
			}
		}

		private void menuItemTipOfTheDay_Click(object sender, EventArgs e)
		{
			ShowTipOfTheDay();
		}

		/// <summary>
		/// The dialog keeps its position and the show-on-startup choice in its statics, which are
		/// saved afterwards.
		/// </summary>
		private void ShowTipOfTheDay()
		{
			using (TipOfTheDay t = new TipOfTheDay())
			{
				GUIStuff.ShowDialogCentered(this, t);
			}
			config.Save();
		}

		private void menuItemExit_Click(object sender, EventArgs e)
		{
			Starter.Quit();
		}

		private void notifyIcon_DoubleClick(object sender, EventArgs e)
		{
			Show();
			if (FormWindowState.Minimized == WindowState)
			{
				WindowState = FormWindowState.Normal;
			}
			Activate();
		}

		private void timerStatusBar_Tick(object sender, EventArgs e)
		{
			StatusBarForm.UpdateStatusBar();
		}
		#endregion
	}
}
