/*
 * Shows connection counts, library sharing counts, bandwidth and sharing state in a WinForms
 * status bar whose panels can be hidden and shown again in their designer order. The constructor
 * turns each designer panel text into a format string and records the panel order before any panel
 * is removed. UpdateStatusBar refills the panels each time it is called. On its first visible call
 * it subscribes to collection, config and page events. Those handlers set a dirty flag or hide the
 * files panel, and clicks on the bar toggle sharing, open the connections page or show the unified
 * menu.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using CalleLix.ZALDETOR.Net;
using static CalleLix.ZALDETOR.Stuff;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.Swapper.P2PStack.TransferStuff;

namespace CalleLix.Swapper.Swapper {
    public class StatusBarForm : Form {
        public StatusBar statusBar;
        private StatusBarPanel panelRate;
        private StatusBarPanel panelUploads;
        private StatusBarPanel panelDownloads;
        private StatusBarPanel panelNetwork;
        private StatusBarPanel panelLibrary;
        private StatusBarPanel panelFiles;
        private StatusBarPanel panelSearchConnectedness;
        private StatusBarPanel panelSharingOn;
        private StatusBarPanel panelSharingOff;
        private StatusBarPanel panelUnifiedMenu;

        /// <summary>
        /// Every panel in designer order, used to find where a hidden panel goes back in; an entry
        /// is replaced by its clone when that panel is shown again.
        /// </summary>
        private readonly ArrayList OrderedPanelList;

        private readonly Icon Bandwidth0Icon;
        private readonly Icon BandwidthIcon;

        // Required designer variable.
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Composite format strings taken from the designer texts, so each panel can be rewritten
        /// with current numbers without losing its template.
        /// </summary>
        private readonly string panelUploadsFormat;
        private readonly string panelDownloadsFormat;
        private readonly string panelLibraryFormat;
        private readonly string panelRateFormat;
        private readonly string panelNetworkFormat;
        private readonly string panelFilesFormat;

        /// <summary>
        /// Counts the calls that got past the visibility check; a value of 0 triggers the event
        /// subscription and the value modulo 10 throttles the library recount.
        /// </summary>
        private int UpdateStatusBarCalls = 0;
        /// <summary>
        /// Dirty flag for the library counts; it starts true so the first update computes them.
        /// </summary>
        bool updateFilesPanel = true;

        public StatusBarForm() {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Must run before any panel is hidden, so the list holds all ten panels in designer
            // order.
            OrderedPanelList = new ArrayList(statusBar.Panels);
            panelLibraryFormat = panelLibrary.Text;
            panelRateFormat = panelRate.Text;
            panelUploadsFormat = panelUploads.Text;
            panelDownloadsFormat = panelDownloads.Text;
            panelFilesFormat = panelFiles.Text;
            panelNetworkFormat = panelNetwork.Text;

            BandwidthIcon = panelRate.Icon;
            // Shown instead of the designer icon while the combined read and write rate is zero.
            Bandwidth0Icon = new Icon(App.GetEmbeddedResourceAsStream("Images.Bandwidth0.ico"));

            // These panels start hidden; SetFilePanel, UpdateStatusBar or nothing at all brings
            // them back.
            SetPanelVisibility(ref panelFiles, false);
            SetPanelVisibility(ref panelSharingOn, false);
            SetPanelVisibility(ref panelSharingOff, false);
            SetPanelVisibility(ref panelUnifiedMenu, false);
        }

        /// <summary>
        /// Does nothing if the panel is already in the requested state. Showing inserts a clone and
        /// writes it back through the ref, so the caller's field, the ordered list and the bar all
        /// point to the same object.
        /// </summary>
        private void SetPanelVisibility(ref StatusBarPanel p, bool visible) {
            if (statusBar.Panels.Contains(p)) {
                if (visible) {
                    return;
                }
                statusBar.Panels.Remove(p);
                p.Site = null;
            } else {
                if (!visible) {
                    return;
                }
                // Walks back from the panel's designer slot to the nearest earlier panel still on
                // the bar and inserts just after it. For example, showing panelFiles (slot 8)
                // while panelSearchConnectedness (slot 7) sits at bar index 4 inserts at 5, before
                // panelRate. If no earlier panel is shown, insert ends at -1 and becomes 0.
                int tgt = OrderedPanelList.IndexOf(p);
                int insert = tgt - 1;
                while (insert >= 0) {
                    StatusBarPanel a = (StatusBarPanel)OrderedPanelList[insert];
                    if (statusBar.Panels.Contains(a)) {
                        insert = 1 + statusBar.Panels.IndexOf(a);
                        break;
                    }
                    insert--;
                }
                p = ClonePanel(p);
                OrderedPanelList[tgt] = p;
                statusBar.Panels.Insert(Math.Max(0, insert), p);
            }
        }

        /// <summary>
        /// A visible value of -1 hides the panel; otherwise it fills "{0} / {1}" with visible and
        /// total and shows it. If formatting fails, the error is logged and the panel is shown with
        /// its previous text.
        /// </summary>
        public void SetFilePanel(int visible, int total) {
            if (visible > total) {
                throw new ArgumentOutOfRangeException("visible", "visible must be <= total");
            }
            if (visible < -1) {
                throw new ArgumentOutOfRangeException("visible", "visible must be >= -1");
            }
            if (-1 == visible) {
                SetPanelVisibility(ref panelFiles, false);
                return;
            }
            try {
                panelFiles.Text = string.Format(panelFilesFormat, visible, total);
            } catch (Exception e) {
                DebugMessages.WriteLine(e);
            }
            SetPanelVisibility(ref panelFiles, true);
        }

        /// <summary>
        /// Copies only the display properties listed below into a new panel.
        /// </summary>
        private static StatusBarPanel ClonePanel(StatusBarPanel p) {
            StatusBarPanel q = new StatusBarPanel();
            q.Icon = p.Icon;
            q.AutoSize = p.AutoSize;
            q.Alignment = p.Alignment;
            q.BorderStyle = p.BorderStyle;
            q.MinWidth = p.MinWidth;
            q.Style = p.Style;
            q.Text = p.Text;
            q.ToolTipText = p.ToolTipText;
            q.Width = p.Width;
            return q;
        }

        /// <summary>
        /// Runs once, on the first visible UpdateStatusBar call, because the counter is 0 only
        /// then.
        /// </summary>
        private void ActivateFirstTime() {
            App.Instance.serventManager.fs.FileSourceGetter.ItemsAdded += new CollectionEventHandler(FileSourceGetter_ItemsChanged);
            App.Instance.serventManager.fs.FileSourceGetter.ItemsRemoved += new CollectionEventHandler(FileSourceGetter_ItemsChanged);
            App.Instance.config.Saved += new EventHandler(config_Saved);
            App.Instance.PageManager.PageChanging += new PageManager.PageChangedEventHandler(PageManager_PageChanged);
        }

        public void UpdateStatusBar() {
            try {
                if (!statusBar.Visible) { return; }
                // Post-increment, so the first call sees 0 and later calls see 1, 2, and so on.
                switch (UpdateStatusBarCalls++) { case 0: ActivateFirstTime(); break; }
                int down = 0;
                int up = 0;
                int net = 0;
                bool guiShowActiveOnly = App.Instance.PageConnections.GUIShowActiveOnly;
                // Closed connections are skipped. When only active ones are shown, just Requested
                // and Open count. Every type other than Upload and Download counts as network.
                foreach (Connection cx in App.Instance.serventManager.GetConnections(null)) {
                    CalleLix.Swapper.P2PStack.Connection.State cs = cx.state;
                    if (CalleLix.Swapper.P2PStack.Connection.State.Closed != cs) {
                        if (!guiShowActiveOnly || CalleLix.Swapper.P2PStack.Connection.State.Requested == cs || CalleLix.Swapper.P2PStack.Connection.State.Open == cs) {
                            switch (cx.type) {
                                case CalleLix.Swapper.P2PStack.Connection.Type.Upload: up++; break;
                                case CalleLix.Swapper.P2PStack.Connection.Type.Download: down++; break;
                                default: net++; break;
                            }
                        }
                    }
                }
                panelUploads.Text = string.Format(panelUploadsFormat, up);
                panelDownloads.Text = string.Format(panelDownloadsFormat, down);
                panelNetwork.Text = string.Format(panelNetworkFormat, net);

                // The searchability warning is on the bar only while the Gnutella servent is not
                // well connected.
                SetPanelVisibility(ref panelSearchConnectedness, !App.Instance.serventGnutella.WellConnected);
                SetPanelVisibility(ref panelSharingOn, App.Instance.serventWebserver.ShareFilesAllowed);
                SetPanelVisibility(ref panelSharingOff, !App.Instance.serventWebserver.ShareFilesAllowed);

                {
                    // Recounts when flagged, or when the counter, already incremented, is 1, 11,
                    // 21 and so on. Only Complete transfers count, and the library format puts the
                    // shared count ({1}) before the total ({0}).
                    if (updateFilesPanel || (1 == (UpdateStatusBarCalls % 10))) {
                        updateFilesPanel = false;
                        int shared = 0;
                        int total = 0;
                        foreach (Transfer t in App.Instance.serventManager.fs.Items) {
                            if (t.State == FileSourceState.Complete) {
                                ++total;
                                shared += t.IsShared ? 1 : 0;
                            }
                        }
                        panelLibrary.Text = string.Format(panelLibraryFormat, total, shared);
                    }
                }

                {
                    // The icon is only assigned when it differs from the current one.
                    Icon i = ((SocketSleeve.Vs.datarateRead.Rate + SocketSleeve.Vs.datarateWrite.Rate) == 0) ? Bandwidth0Icon : BandwidthIcon;
                    if (i != panelRate.Icon) {
                        panelRate.Icon = i;
                    }
                    panelRate.Text = string.Format(panelRateFormat, Format.BytesPerSecond(SocketSleeve.Vs.datarateRead.Rate), Format.BytesPerSecond(SocketSleeve.Vs.datarateWrite.Rate));
                }
            }
            catch (Exception e) {
                // Any failure is logged and swallowed, so panels updated before it keep their new
                // text and the rest keep their old text.
                DebugMessages.WriteLine(e);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(StatusBarForm));
            statusBar = new System.Windows.Forms.StatusBar();
            panelSharingOn = new System.Windows.Forms.StatusBarPanel();
            panelSharingOff = new System.Windows.Forms.StatusBarPanel();
            panelLibrary = new System.Windows.Forms.StatusBarPanel();
            panelUploads = new System.Windows.Forms.StatusBarPanel();
            panelDownloads = new System.Windows.Forms.StatusBarPanel();
            panelNetwork = new System.Windows.Forms.StatusBarPanel();
            panelSearchConnectedness = new System.Windows.Forms.StatusBarPanel();
            panelFiles = new System.Windows.Forms.StatusBarPanel();
            panelRate = new System.Windows.Forms.StatusBarPanel();
            panelUnifiedMenu = new System.Windows.Forms.StatusBarPanel();
            ((System.ComponentModel.ISupportInitialize)(panelSharingOn)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(panelSharingOff)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(panelLibrary)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(panelUploads)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(panelDownloads)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(panelNetwork)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(panelSearchConnectedness)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(panelFiles)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(panelRate)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(panelUnifiedMenu)).BeginInit();
            this.SuspendLayout();
            // 
            // statusBar
            // 
            this.statusBar.Location = new System.Drawing.Point(0, 230);
            this.statusBar.Name = "statusBar";
            this.statusBar.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
            this.panelUnifiedMenu,
            this.panelSharingOn,
            this.panelSharingOff,
            this.panelLibrary,
            this.panelUploads,
            this.panelDownloads,
            this.panelNetwork,
            this.panelSearchConnectedness,
            this.panelFiles,
            this.panelRate});
            this.statusBar.ShowPanels = true;
            this.statusBar.Size = new System.Drawing.Size(656, 32);
            this.statusBar.TabIndex = 1;
            this.statusBar.Text = "w";
            this.statusBar.PanelClick += new System.Windows.Forms.StatusBarPanelClickEventHandler(this.statusBar_PanelClick);
            this.statusBar.MouseDown += new System.Windows.Forms.MouseEventHandler(this.statusBar_MouseDown);
            // 
            // panelSharingOn
            // 
            this.panelSharingOn.Alignment = System.Windows.Forms.HorizontalAlignment.Right;
            this.panelSharingOn.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
            this.panelSharingOn.Icon = ((System.Drawing.Icon)(resources.GetObject("panelSharingOn.Icon")));
            this.panelSharingOn.ToolTipText = "File sharing is activated.";
            this.panelSharingOn.Width = 31;
            // 
            // panelSharingOff
            // 
            this.panelSharingOff.Alignment = System.Windows.Forms.HorizontalAlignment.Right;
            this.panelSharingOff.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
            this.panelSharingOff.Icon = ((System.Drawing.Icon)(resources.GetObject("panelSharingOff.Icon")));
            this.panelSharingOff.ToolTipText = "File sharing is NOT activated.";
            this.panelSharingOff.Width = 31;
            // 
            // panelLibrary
            // 
            this.panelLibrary.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
            this.panelLibrary.Icon = ((System.Drawing.Icon)(resources.GetObject("panelLibrary.Icon")));
            this.panelLibrary.Text = "{1} / {0} files sharable";
            this.panelLibrary.Width = 142;
            // 
            // panelUploads
            // 
            this.panelUploads.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
            this.panelUploads.Icon = ((System.Drawing.Icon)(resources.GetObject("panelUploads.Icon")));
            this.panelUploads.Text = "{0}";
            this.panelUploads.ToolTipText = "Count of active upload connections.";
            this.panelUploads.Width = 49;
            // 
            // panelDownloads
            // 
            this.panelDownloads.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
            this.panelDownloads.Icon = ((System.Drawing.Icon)(resources.GetObject("panelDownloads.Icon")));
            this.panelDownloads.Text = "{0}";
            this.panelDownloads.ToolTipText = "Count of active download connections.";
            this.panelDownloads.Width = 49;
            // 
            // panelNetwork
            // 
            this.panelNetwork.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
            this.panelNetwork.Icon = ((System.Drawing.Icon)(resources.GetObject("panelNetwork.Icon")));
            this.panelNetwork.Text = "{0}";
            this.panelNetwork.ToolTipText = "Count of active network connections.";
            this.panelNetwork.Width = 49;
            // 
            // panelSearchConnectedness
            // 
            this.panelSearchConnectedness.Alignment = System.Windows.Forms.HorizontalAlignment.Right;
            this.panelSearchConnectedness.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
            this.panelSearchConnectedness.Icon = ((System.Drawing.Icon)(resources.GetObject("panelSearchConnectedness.Icon")));
            this.panelSearchConnectedness.Text = "Not searchable";
            this.panelSearchConnectedness.ToolTipText = "Your connection is not stable enough to perform searches.\nEnsure that autoconnect i" +
                "s turned on\nand be patient.";
            this.panelSearchConnectedness.Width = 111;
            // 
            // panelFiles
            // 
            this.panelFiles.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
            this.panelFiles.Icon = ((System.Drawing.Icon)(resources.GetObject("panelFiles.Icon")));
            this.panelFiles.Text = "{0} / {1} Files Shown";
            this.panelFiles.Width = 137;
            // 
            // panelRate
            // 
            this.panelRate.Alignment = System.Windows.Forms.HorizontalAlignment.Center;
            this.panelRate.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
            this.panelRate.Icon = ((System.Drawing.Icon)(resources.GetObject("panelRate.Icon")));
            this.panelRate.Text = "Bandwidth: R: {0} W: {1}         ";
            this.panelRate.Width = 10;
            // 
            // panelUnifiedMenu
            // 
            this.panelUnifiedMenu.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
            this.panelUnifiedMenu.Icon = ((System.Drawing.Icon)(resources.GetObject("panelUnifiedMenu.Icon")));
            this.panelUnifiedMenu.Width = 31;
            // 
            // StatusBarForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(656, 262);
            this.Controls.Add(this.statusBar);
            this.Name = "StatusBarForm";
            this.Text = "StatusBarForm";
            ((System.ComponentModel.ISupportInitialize)(panelSharingOn)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(panelSharingOff)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(panelLibrary)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(panelUploads)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(panelDownloads)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(panelNetwork)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(panelSearchConnectedness)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(panelFiles)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(panelRate)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(panelUnifiedMenu)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Only marks the library counts dirty; the recount happens on the next UpdateStatusBar.
        /// </summary>
        private void FileSourceGetter_ItemsChanged(object sender, CollectionEventArgs e) {
            updateFilesPanel = true;
        }

        private void config_Saved(object sender, EventArgs e) {
            updateFilesPanel = true;
        }

        /// <summary>
        /// Any page change hides the files panel until SetFilePanel is called again.
        /// </summary>
        private void PageManager_PageChanged(object sender, PageManager.PageChangedEventArgs e) {
            SetPanelVisibility(ref panelFiles, false);
        }

        private void statusBar_PanelClick(object sender, StatusBarPanelClickEventArgs e) {
            if (e.StatusBarPanel == panelSharingOn || e.StatusBarPanel == panelSharingOff) {
                // f is the new sharing state. Turning sharing off without pay features shows a
                // message and changes nothing. Otherwise the new state is applied, the bar is
                // refreshed and the application is saved.
                bool f = !App.Instance.serventWebserver.ShareFilesAllowed;
                if (!f && !App.Instance.ArePayFeaturesActivated) {
                    App.Instance.ShowNoFreeParkingMessage();
                    return;
                }
                App.Instance.serventWebserver.ShareFilesAllowed = f;
                UpdateStatusBar();
                App.Instance.Save();
            } else if (e.StatusBarPanel == panelNetwork) {
                App.Instance.PageConnections.PageHidden = false;
                App.Instance.ActivePage = App.Instance.igpConnections;
            }
        }

        /// <summary>
        /// Finds the clicked panel by summing widths from the left until the sum passes e.X. With
        /// widths 31 and 142, X = 40 hits the second panel.
        /// </summary>
        private void statusBar_MouseDown(object sender, MouseEventArgs e) {
            int x = 0;
            foreach (StatusBarPanel p in statusBar.Panels) {
                x += p.Width;
                if (e.X < x) {
                    if (p == panelUnifiedMenu) {
                        // The menu is attached to the main window only while it is shown and is
                        // detached afterwards.
                        ContextMenu mnu = App.Instance.UnifiedMenu;
                        App.Instance.ContextMenu = mnu;
                        mnu.Show(App.Instance, new Point(statusBar.Location.X + e.X, statusBar.Location.Y + e.Y));
                        App.Instance.ContextMenu = null;
                    }
                    break;
                }
            }
        }
    }
}
