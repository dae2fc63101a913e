using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.Swapper.Swapper;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>
	/// A started App in an application domain of its own (App is a singleton), its window run by a
	/// GUI thread of its own as Starter runs it. The file library is used as a user does: nodes of
	/// the library tree are selected, rows of the list are selected and the list's context menu,
	/// the playlist nodes' menus and the status bar's sharing icon are clicked; dialogs are answered
	/// as they come up.
	/// </summary>
	public sealed class LibraryApp : AppInDomain
	{
		private Thread gui;
		private readonly List<string> dialogs = new List<string>();

		public override void Start(string dataFolder)
		{
			gui = new Thread(delegate()
			{
				base.Start(dataFolder);
				Application.Run(app);
			});
			gui.SetApartmentState(ApartmentState.STA);
			gui.IsBackground = true;
			gui.Start();
			if (!Until(() => null != app && app.IsHandleCreated && null != app.ActivePage)) throw new TimeoutException("the App did not start");
		}

		public override void Quit()
		{
			app.BeginInvoke(new MethodInvoker(app.Quit));
			gui.Join(10000);
		}

		private static bool Until(Func<bool> done)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (!done() && sw.ElapsedMilliseconds < 30000)
			{
				Thread.Sleep(50);
			}
			return done();
		}

		private T Gui<T>(Func<T> f)
		{
			return (T)app.Invoke(f);
		}

		/// <summary>
		/// Runs a user's action on the GUI thread without waiting there, so the dialogs it opens can
		/// be answered; returns once the action is done.
		/// </summary>
		private void Act(string what, Action a)
		{
			bool done = false;
			Exception error = null;
			app.BeginInvoke(new MethodInvoker(delegate()
			{
				try
				{
					a();
				}
				catch (Exception e)
				{
					error = e;
				}
				done = true;
			}));
			if (!Until(() => done)) throw new TimeoutException(what + " did not end");
			if (null != error) throw new InvalidOperationException(what + ": " + error);
		}

		private FileSystem Fs
		{
			get { return app.serventManager.fs; }
		}

		private FilesTabPage Page
		{
			get { return app.FilesNodes.Root.fstp; }
		}

		private ILocalFileSource Ready(string name)
		{
			return Fs.ReadyItems.Cast<ILocalFileSource>().FirstOrDefault(i => name == i.Name);
		}

		/// <summary>The library's file of that name as "urn|content type|shared", once indexed.</summary>
		public string Describe(string name)
		{
			Until(() => null != Ready(name));
			ILocalFileSource lfs = Ready(name);
			if (null == lfs) return null;
			return lfs.PrimaryUrn + "|" + FieldApplicator.FieldGet(lfs, "FileInfo.Mime", null) + "|" + FieldApplicator.FieldGet(lfs, "IsShared", null);
		}

		/// <summary>Whether the file is still in the library a while after it went.</summary>
		public bool StaysIndexed(string name)
		{
			return !Until(() => null == Ready(name));
		}

		/// <summary>Whether the file at the path is still in the library a while after it went.</summary>
		public bool StaysIndexedAt(string path)
		{
			return !Until(() => !Fs.ReadyItems.Cast<ILocalFileSource>().Any(i => path == i.FullName));
		}

		/// <summary>Whether a search of the library by the name (shared files only) finds it.</summary>
		public bool Found(string name)
		{
			return null != Fs.FindByName(name, -1);
		}

		/// <summary>The node, with its parents expanded as a user opens them; path "" is the library root.</summary>
		private TreeNode2 Node(string path)
		{
			TreeNode2 n = app.FilesNodes.Root;
			foreach (string part in path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				n.Expand();
				n = n.Nodes.Cast<TreeNode2>().FirstOrDefault(c => part == c.Text);
				if (null == n) return null;
			}
			return n;
		}

		public string[] NodeNames(string path)
		{
			return Gui(() => Node(path).Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());
		}

		public bool NodeAppears(string path, bool appears)
		{
			return Until(() => appears == Gui(() => null != Node(path)));
		}

		/// <summary>
		/// Selects the node and answers the names of the list's rows once the list shows the files
		/// expected and none of those not expected; throws when it does not come to that.
		/// </summary>
		public string[] Rows(string path, string[] shown, string[] notShown)
		{
			TreeNode2 n = null;
			Until(() => null != (n = Gui(() => Node(path))));
			if (!Gui(() => n.IsSelected)) Act("selecting " + path, () => n.SelectNode());
			ListView lv = (ListView)typeof(TabPageListing).GetField("listView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Page);
			string[] rows = null;
			if (!Until(() =>
			{
				rows = Gui(() => lv.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
				return shown.All(rows.Contains) && !notShown.Any(rows.Contains);
			})) throw new InvalidOperationException("the list of node '" + path + "' shows " + string.Join(", ", rows));
			return rows;
		}

		/// <summary>
		/// Answers the next modal dialog: a text box dialog gets the text and OK, a message box the
		/// button of that text. The dialog's title is kept.
		/// </summary>
		private System.Windows.Forms.Timer Answer(string answer)
		{
			if (null == answer) return null;
			System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
			t.Interval = 100;
			t.Tick += delegate
			{
				Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(o => o != app && o.Visible && o.Modal);
				if (null == f) return;
				t.Stop();
				dialogs.Add(f.Text);
				SimpleTextboxDialog d = f as SimpleTextboxDialog;
				if (null != d)
				{
					d.textBox.Text = answer;
					answer = "OK";
				}
				All(f).OfType<Button>().First(b => answer == b.Text.Replace("&", "")).PerformClick();
			};
			t.Start();
			return t;
		}

		private static IEnumerable<Control> All(Control c)
		{
			foreach (Control child in c.Controls)
			{
				yield return child;
				foreach (Control d in All(child)) yield return d;
			}
		}

		/// <summary>The titles of the dialogs answered so far.</summary>
		public string[] Dialogs()
		{
			return dialogs.ToArray();
		}

		/// <summary>
		/// In the library root, selects the rows of those files, opens the list's context menu and
		/// clicks the item (or the item of its submenu); a dialog coming up is answered.
		/// </summary>
		public void ListMenu(string[] files, string item, string subItem, string answer)
		{
			Rows("", files, new string[0]);
			Act(item + " " + subItem, () =>
			{
				ListView lv = (ListView)typeof(TabPageListing).GetField("listView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Page);
				foreach (ListViewItem i in lv.Items)
				{
					i.Selected = files.Contains(i.Text);
				}
				ContextMenu cm = (ContextMenu)typeof(FilesTabPage).GetMethod("CreateContextMenu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Page, null);
				MenuItem mi = cm.MenuItems.Cast<MenuItem>().Single(m => item == m.Text);
				if (null != subItem) mi = mi.MenuItems.Cast<MenuItem>().Single(m => subItem == m.Text);
				using (System.Windows.Forms.Timer t = Answer(answer))
				{
					mi.PerformClick();
					t?.Stop();
				}
			});
		}

		/// <summary>
		/// In the library root, clicks Filter... once it shows, checks the field in the filter bar's
		/// list and selects the value in the field's pane.
		/// </summary>
		public void Filter(string field, string value)
		{
			Rows("", new string[0], new string[0]);
			Button button = (Button)typeof(FilesTabPage).GetField("FilterButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Page);
			if (!Until(() => Gui(() => button.Visible))) throw new InvalidOperationException("Filter... does not show");
			Act("Filter...", () => button.PerformClick());
			Control bar = (Control)typeof(FilesTabPage).GetField("filterbar1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Page);
			CheckedListBox fields = (CheckedListBox)typeof(Filterbar).GetField("checkedListBox1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bar);
			Func<int> index = () => fields.Items.Cast<object>().Select(i => i.ToString()).ToList().IndexOf(field);
			if (!Until(() => 0 <= Gui(index))) throw new InvalidOperationException(field + " is not in the filter bar");
			Act("checking " + field, () => fields.SetItemChecked(index(), true));
			ListView values = null;
			if (!Until(() => null != (values = Gui(() => All(bar).OfType<ListView>().FirstOrDefault(l => l.Items.Cast<ListViewItem>().Any(i => value == i.Text)))))) throw new InvalidOperationException(value + " is not in the pane of " + field);
			Act("selecting " + value, () =>
			{
				foreach (ListViewItem i in values.Items)
				{
					i.Selected = value == i.Text;
				}
			});
		}

		/// <summary>Clicks the item of the node's menu, as the tree's context menu offers it.</summary>
		public void NodeMenu(string path, string item)
		{
			Act(item + " on " + path, () => ((IGetMenuItems)Node(path)).GetMenuItems().Single(m => item == m.Text).PerformClick());
		}

		/// <summary>
		/// With sharing allowed or not, clicks the status bar's sharing icon; a message coming up is
		/// answered with OK. Answers whether sharing is allowed afterwards.
		/// </summary>
		public bool ClickSharingIcon(bool allowed)
		{
			Act("the sharing icon", () =>
			{
				app.serventWebserver.ShareFilesAllowed = allowed;
				StatusBarForm sbf = app.StatusBarForm;
				StatusBarPanel icon = (StatusBarPanel)typeof(StatusBarForm).GetField(allowed ? "panelSharingOn" : "panelSharingOff", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sbf);
				using (System.Windows.Forms.Timer t = Answer("OK"))
				{
					typeof(StatusBarForm).GetMethod("statusBar_PanelClick", BindingFlags.NonPublic | BindingFlags.Instance)
						.Invoke(sbf, new object[] { sbf.statusBar, new StatusBarPanelClickEventArgs(icon, MouseButtons.Left, 1, 0, 0) });
					t.Stop();
				}
			});
			return app.serventWebserver.ShareFilesAllowed;
		}

		/// <summary>The number of entries of the playlist file, as the program loads it.</summary>
		public int PlaylistEntries(string path)
		{
			return Playlist.Load(Fs, path).Items.Length;
		}
	}

	/// <summary>
	/// Sharing files and the file library and its playlists, on one started App whose shared
	/// folder (the completed files folder) holds a few files, two of them of one size, and a playlist
	/// naming a file that does not exist.
	/// </summary>
	[Collection("App current folder")]
	public class LibraryTests : IClassFixture<LibraryTests.Started>
	{
		public sealed class Started : IDisposable
		{
			public readonly LibraryApp App;
			public readonly string Data;
			public readonly string Shared;
			private readonly string saved = Environment.CurrentDirectory;

			public Started()
			{
				Data = StartQuitOptionsTests.NewDataFolder(StartQuitOptionsTests.NewDataHome(), StartQuitOptionsTests.FreePort());
				Shared = Directory.CreateDirectory(Path.Combine(Data, "Transfers", "Datafiles")).FullName;
				Random r = new Random(8);
				foreach (string name in new[] { "song.mp3", "tune.mp3", "clip.avi" })
				{
					byte[] bytes = new byte[3000 + r.Next(1000)];
					r.NextBytes(bytes);
					File.WriteAllBytes(Path.Combine(Shared, name), bytes);
				}
				using (Bitmap b = new Bitmap(40, 30))
				{
					b.Save(Path.Combine(Shared, "pic.png"), ImageFormat.Png);
				}
				File.WriteAllText(Path.Combine(Shared, "notes.txt"), "things to share");
				File.WriteAllText(Path.Combine(Shared, "gone.txt"), "to be deleted!!");
				File.WriteAllText(Path.Combine(Shared, "twin.txt"), "one twin");
				File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Shared, "Old")).FullName, "twin.txt"), "the other twin");
				Directory.CreateDirectory(Path.Combine(Shared, "Playlists"));
				File.WriteAllText(Path.Combine(Shared, "Playlists", "old.m3u"),
					"#EXTM3U\n" + Path.Combine(Shared, "notes.txt") + "\n" + Path.Combine(Shared, "lost.mp3") + "\n");
				App = AppInDomain.Create<LibraryApp>();
				App.Start(Data);
			}

			public void Dispose()
			{
				App.Quit();
				Environment.CurrentDirectory = saved;
				try
				{
					Directory.Delete(Path.GetDirectoryName(Data), true);
				}
				catch (Exception)
				{
				}
			}
		}

		private readonly Started started;

		public LibraryTests(Started started)
		{
			this.started = started;
		}

		private static readonly string[] None = new string[0];

		/// <summary>The sha1 urn of a file: "urn:sha1:" and the base 32 of its SHA-1.</summary>
		internal static string Sha1Urn(string path)
		{
			byte[] h;
			using (SHA1 sha1 = SHA1.Create())
			{
				h = sha1.ComputeHash(File.ReadAllBytes(path));
			}
			const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
			string s = "";
			for (int bit = 0; bit < h.Length * 8; bit += 5)
			{
				int v = 0;
				for (int i = 0; i < 5; i++)
				{
					int b = bit + i;
					v = (v << 1) | (b < h.Length * 8 ? (h[b / 8] >> (7 - b % 8)) & 1 : 0);
				}
				s += alphabet[v];
			}
			return "urn:sha1:" + s;
		}

		[Fact]
		public void SharedFolderFilesAreIndexedWithTheirSha1AndSharingIsSetPerFileAndOnlyTurnedOnFree()
		{
			LibraryApp app = started.App;
			Assert.Equal(Sha1Urn(Path.Combine(started.Shared, "song.mp3")) + "|audio/mpeg|True", app.Describe("song.mp3"));
			Assert.Equal(Sha1Urn(Path.Combine(started.Shared, "pic.png")) + "|image/png|True", app.Describe("pic.png"));
			Assert.Equal(Sha1Urn(Path.Combine(started.Shared, "notes.txt")) + "|text/plain|True", app.Describe("notes.txt"));

			app.ListMenu(new[] { "pic.png" }, "Sharing", "Do NOT Share Files", null);
			Assert.EndsWith("|False", app.Describe("pic.png"));
			Assert.False(app.Found("pic.png"), "a search still finds the file that is not shared");
			Assert.True(app.Found("song.mp3"));
			Assert.Contains("<ShareAffinity>Never</ShareAffinity>", File.ReadAllText(Path.Combine(started.Data, "Transfers", "Tinfos", "pic.png.tdb")));

			// Turning sharing off needs the pay features, which are never activated; turning it on is free.
			Assert.True(app.ClickSharingIcon(true));
			Assert.Equal(new[] { "No free parking" }, app.Dialogs().Where(t => "No free parking" == t));
			Assert.True(app.ClickSharingIcon(false));
			Assert.Single(app.Dialogs().Where(t => "No free parking" == t));
		}

		[Fact]
		public void LibraryNodesFilterTheListAndAPlaylistIsCreatedListedAndDeletedAsAFileIs()
		{
			LibraryApp app = started.App;
			app.Rows("Music", new[] { "song.mp3", "tune.mp3" }, new[] { "pic.png", "clip.avi", "notes.txt" });
			app.Rows("Pictures", new[] { "pic.png" }, new[] { "song.mp3", "clip.avi" });
			app.Rows("Videos", new[] { "clip.avi" }, new[] { "song.mp3", "pic.png" });
			app.Filter("FileInfo.Mime", "text/plain");
			app.Rows("", new[] { "notes.txt", "gone.txt" }, new[] { "song.mp3", "pic.png" });
			app.Rows("Recently Downloaded", new[] { "song.mp3", "pic.png", "clip.avi" }, None);
			app.ListMenu(new[] { "clip.avi" }, "Open", null, null);
			app.Rows("Recent Opened", new[] { "clip.avi" }, new[] { "song.mp3", "pic.png" });
			app.ListMenu(new[] { "tune.mp3" }, "Sharing", "Do NOT Share Files", null);
			app.Rows("Not Shared", new[] { "tune.mp3" }, new[] { "clip.avi" });
			app.Rows("Shared", new[] { "clip.avi" }, new[] { "tune.mp3" });

			string mix = Path.Combine(started.Shared, "Playlists", "mix.m3u");
			app.ListMenu(new[] { "song.mp3", "clip.avi" }, "Add to playlists", "New Playlist", "mix");
			Assert.True(File.Exists(mix));
			Assert.True(app.NodeAppears("Playlists/mix", true), "the new playlist is not listed");
			// The selected rows go in in list order, and the playlist's node lists them in playlist order.
			Assert.Equal(new[] { "clip.avi", "song.mp3" }, app.Rows("Playlists/mix", new[] { "song.mp3", "clip.avi" }, new[] { "pic.png", "notes.txt" }));
			app.NodeMenu("Playlists/mix", "Delete");
			Assert.True(app.NodeAppears("Playlists/mix", false), "the deleted playlist is still listed");
			Assert.False(File.Exists(mix));

			app.ListMenu(new[] { "tune.mp3" }, "Delete", null, "Yes");
			Assert.Contains("File delete confirmation", app.Dialogs());
			Assert.False(File.Exists(Path.Combine(started.Shared, "tune.mp3")));
			app.Rows("", None, new[] { "tune.mp3" });
			Assert.False(app.StaysIndexed("tune.mp3"), "the deleted file is still in the library");
		}

		[Fact]
		public void AFileDeletedBehindTheProgramsBackLeavesTheLibrary()
		{
			LibraryApp app = started.App;
			app.Rows("", new[] { "gone.txt" }, None);
			File.Delete(Path.Combine(started.Shared, "gone.txt"));
			Assert.False(app.StaysIndexed("gone.txt"), "the file deleted on disk is still in the library");
			app.Rows("", None, new[] { "gone.txt" });
			// Of two files of one name in two shared folders, the other one stays, on disk and in the library.
			string twin = Path.Combine(started.Shared, "Old", "twin.txt");
			Assert.NotNull(app.Describe("twin.txt"));
			File.Delete(Path.Combine(started.Shared, "twin.txt"));
			Assert.False(app.StaysIndexedAt(Path.Combine(started.Shared, "twin.txt")), "the deleted twin is still in the library");
			Assert.True(File.Exists(twin), "the other twin was deleted");
			Assert.NotNull(app.Describe("twin.txt"));
		}

		[Fact]
		public void APlaylistNamingAMissingFileListsTheFilesThatExist()
		{
			LibraryApp app = started.App;
			Assert.True(app.NodeAppears("Playlists/old", true), "the playlist in the shared folder is not listed");
			Assert.Equal(new[] { "notes.txt" }, app.Rows("Playlists/old", new[] { "notes.txt" }, new[] { "song.mp3", "pic.png" }));
			Assert.Equal(2, app.PlaylistEntries(Path.Combine(started.Shared, "Playlists", "old.m3u")));
		}
	}
}
