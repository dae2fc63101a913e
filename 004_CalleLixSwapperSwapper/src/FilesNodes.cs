/*
 * Builds a navigation tree of file-listing nodes that all drive one shared FilesTabPage. The
 * constructor makes a root node and, for a local library, a row of category children. Each child
 * carries its own filters, listing file name and sort expression. Selecting a node copies its
 * filters, listing and sort into the shared page and marks the list dirty so the page rebuilds. A
 * remote tree is only the root, filtered to files with a size above zero.
 */
using System;
using System.Windows.Forms;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using CalleLix.ZALDETOR.Filters;
using static CalleLix.ZALDETOR.Stuff;
using RegexCommon = CalleLix.ZALDETOR.RegexHelpers.Common;

namespace CalleLix.Swapper.Swapper {
    public class FilesNodes {

        public void Close() {
        }

        /// <summary>
        /// Tree node that ties a listing file and a sort expression to a FilesTabPage, and hands
        /// that page out through IGetPage.
        /// </summary>
        public class FileTreeNode : FilteredTreeNode, IGetPage {

            public readonly FilesTabPage fstp;
            private readonly string ListingName;
            private readonly string DefaultSort;

            public TabPageBase Page {
                get {
                    return fstp;
                }
            }

            public System.Drawing.Image Image {
                get {
                    // SelectedImageIndex is set equal to ImageIndex by CreateFilePageNode, so this
                    // large icon matches the node's tree icon.
                    return Images.PageIcons.LargeImageList.Images[SelectedImageIndex];
                }
            }

            public string Title {
                get {
                    return Text;
                }
            }

            public TreeNode2 Node {
                get {
                    return this;
                }
            }

            /// <summary>
            /// Rejects a null page, or a page whose Falg is null, before any field is stored.
            /// </summary>
            public FileTreeNode(FilesTabPage ftp, string text, string listingName, string defaultSort)
                : base(text, null) {
                if (ftp == null) throw new ArgumentNullException("ftp");
                if (ftp.Falg == null) throw new ArgumentNullException("ftp.Falg");
                this.ListingName = listingName;
                this.DefaultSort = defaultSort;
                this.fstp = ftp;
            }

            /// <summary>
            /// Order matters: filters are assigned before InitListing, and ListDirty is set last so
            /// the page reloads using this node's listing and sort.
            /// </summary>
            public override void Select() {
                base.Select();
                fstp.Filters = this.AllFilters;
                App.Instance.ActivePage = this;
                fstp.InitListing(ListingName,DefaultSort);
                fstp.ListDirty = true;
            }

            /// <summary>
            /// Offers a single context menu entry, wired to the page's own Play All handler.
            /// </summary>
            public override MenuItem[] GetMenuItems() {
                return new MenuItem[] {
                    new MenuItem2("Play All",new EventHandler(fstp.buttonPlayAll_Click),Images.Play,true),
                };
            }
        }

        public readonly FileTreeNode Root;
        public readonly PlaylistRootTreeNode PlaylistsNode;

        /// <summary>
        /// For a remote tree the constructor returns right after the root, so no children are added
        /// and PlaylistsNode stays null.
        /// </summary>
        public FilesNodes(FilesTabPage ftp, bool local) {
            if (local) {
                this.Root = CreateFilePageNode(null, new FileTreeNode(ftp, "File Library", "SharedFiles.xml", "FileInfo.Name"), "Indexed files on your local computer.", 11) as FileTreeNode;
            } else {
                this.Root = CreateFilePageNode(null, new FileTreeNode(ftp, "Remote Files", "SharedFiles.xml", "FileInfo.Name"), "Files advertised on the remote system.", 16,
                    new FieldApplicatorFilter("FileInfo.Size", new NumericFilter(false, 0, Equalities.GreaterThan), false)) as FileTreeNode;
                return;
            }
            // Children appear in the order they are added, and that order is the display order.
            TreeNodeCollection c = this.Root.Nodes;
            CreateFilePageNode(c, new FileTreeNode(ftp, "Music", "SharedFiles_Music.xml", "Music.Album_Title ASC, Music.Track_Number ASC, Music.Artist ASC, FileInfo.Name ASC"), "Music Collection", 12,
                new FieldApplicatorFilter("FileInfo.Mime", new RegexFilter(RegexCommon.MimeExpression2Regex("audio/*")), false) );
            c = this.Root.Nodes;
            CreateFilePageNode(c, new FileTreeNode(ftp, "Pictures", "SharedFiles_Pictures.xml", "FileInfo.Name"), "Picture Book", 13,
                new FieldApplicatorFilter("FileInfo.Mime", new RegexFilter(RegexCommon.MimeExpression2Regex("image/*")), false) );
            if (local) {
                // The playlist node is filtered on file name by Playlist.PlaylistFilter rather
                // than by MIME type, and gets an empty tooltip.
                this.PlaylistsNode = new PlaylistRootTreeNode(ftp, App.Instance.serventManager, "Playlists");
                CreateFilePageNode(Root.Nodes, PlaylistsNode, "",12,
                    new FieldApplicatorFilter("FileInfo.Name", Playlist.PlaylistFilter, false));
            }
            c = this.Root.Nodes;
            CreateFilePageNode(c, new FileTreeNode(ftp, "Videos", "SharedFiles_Videos.xml","FileInfo.Name"), "Video Library", 14,
                new FieldApplicatorFilter("FileInfo.Mime", new RegexFilter(RegexCommon.MimeExpression2Regex("video/*")), false) );
            if (local) {
                c = this.Root.Nodes;
                // The cutoff is taken once, when the tree is built. A tree built at noon on day 10
                // keeps files modified after noon on day 3, and the cutoff does not move later.
                CreateFilePageNode(c, new FileTreeNode(ftp, "Recently Downloaded", "SharedFiles_RecentlyOpened.xml", "[FileInfo.Last Modified] desc"), "Recently Downloaded", 4,
                    new FieldApplicatorFilter("FileInfo.Last Modified", new DateTimeFilter(false,System.DateTime.Now.Subtract(new TimeSpan(7,0,0,0)), Equalities.GreaterThan), false) );
                c = this.Root.Nodes;
                // This node reads the same listing file as Recently Downloaded, but sorts and
                // filters on Usage.LastOpened instead.
                CreateFilePageNode(c, new FileTreeNode(ftp, "Recent Opened", "SharedFiles_RecentlyOpened.xml", "[Usage.LastOpened] desc"), "Recently Opened", 4,
                    new FieldApplicatorFilter("Usage.LastOpened", new DateTimeFilter(false, System.DateTime.Now.Subtract(new TimeSpan(7, 0, 0, 0)), Equalities.GreaterThan), false));
                c = this.Root.Nodes;
                // Shared and Not Shared read one listing file and differ only in whether the
                // IsShared filter is true or false.
                CreateFilePageNode(c, new FileTreeNode(ftp, "Shared", "SharedFiles_Shared.xml", "FileInfo.Name"), "Files that you have chosen to share.", 4,
                    new FieldApplicatorFilter("IsShared", BooleanFilter.True, false));
                c = this.Root.Nodes;
                CreateFilePageNode(c, new FileTreeNode(ftp, "Not Shared", "SharedFiles_Shared.xml", "FileInfo.Name"), "Files that you have chosen NOT to share.", 4,
                    new FieldApplicatorFilter("IsShared", BooleanFilter.False, false));
            }
        }

        /// <summary>
        /// Replaces the node's filters with the given ones, or an empty array if none are given. It
        /// attaches the node only when a parent collection is given; the root passes null. It
        /// returns the same node, which callers cast back.
        /// </summary>
        private FilteredTreeNode CreateFilePageNode(TreeNodeCollection ParentNodes, FilteredTreeNode ftn, string ToolTipText, int ImageIndex, params IFilter[] Filters) {
            ftn.Filters = Filters;
            if (ParentNodes != null) {
                ParentNodes.Add(ftn);
            }
            ftn.ImageIndex = ftn.SelectedImageIndex = ImageIndex;
            // The cast throws if the node does not implement IGetPage. Nodes that share one page
            // hide and dock it again on each call.
            Control  c = ((IGetPage)ftn).Page;
            c.Visible = false;
            c.Dock = DockStyle.Fill;
            return ftn;
        }

    }
}
