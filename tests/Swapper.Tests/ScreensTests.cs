using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.Swapper.Swapper;
using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Forms;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>
	/// A started App in an application domain of its own (App is a singleton), driven from its GUI
	/// thread, which is the calling thread: every wait pumps it. Its data folder holds a free port in
	/// the core settings, no tip of the day at start, and a picture and a sound in the shared folder.
	/// </summary>
	public sealed partial class ScreensApp : AppInDomain
	{
		private static bool Until(Func<bool> done, int ms)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (!done() && sw.ElapsedMilliseconds < ms)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			return done();
		}

		private T Page<T>()
		{
			return app.PageManager.Pages.OfType<T>().Single();
		}

		private static object Field(Type t, object o, string name)
		{
			return t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		private static void Call(Type t, object o, string name)
		{
			t.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, new object[] { o, EventArgs.Empty });
		}

		/// <summary>
		/// The address the home page gave its browser for the error page, and the text the browser
		/// shows on screen once it shows a page other than its own could-not-be-shown note.
		/// </summary>
		public string[] HomePage()
		{
			TabPageHome home = (TabPageHome)app.ActivePage.Page;
			Control shown = ((Browser)Field(typeof(TabPageHtml), home, "browser1")).axWebBrowser.Controls.OfType<TextBox>().Single();
			Func<string> url = () => (string)Field(typeof(TabPageHome), home, "NavigateErrorURL_p");
			Until(() => null != url() && "" != shown.Text && !shown.Text.StartsWith("The page "), 20000);
			return new string[] { url(), shown.Text };
		}

		/// <summary>
		/// Opens the indexed picture and sound as the library's Open does, with pictures shown for
		/// a second. Answers: the picture is in the player, the player is in the mini theater beside
		/// the home page, and the player went on to the sound with its clock running.
		/// </summary>
		public bool[] OpenPictureAndSound(string picture, string sound)
		{
			MediaPlayer.Vs.PictureSeconds = 1;
			ILocalFileSource p = (ILocalFileSource)app.serventManager.fs.WaitForFileToBeIndexed(picture);
			ILocalFileSource s = (ILocalFileSource)app.serventManager.fs.WaitForFileToBeIndexed(sound);
			app.OpenFiles(new ILocalFileSource[] { p, s });
			MediaPlayer mp = (MediaPlayer)Page<TheaterTabPage>().DefaultPlayer;
			bool shown = mp.IsPlaying && 0 == mp.ItemOrderIndex && null != mp.Controls.OfType<PictureBox>().Single().Image;
			bool mini = app.panelMiniTheater.Visible && app.panelMiniTheater.Controls.Contains(mp);
			bool sounding = Until(() => 1 == mp.ItemOrderIndex && mp.IsPlaying && mp.MediaPosition >= 1, 10000);
			return new bool[] { shown, mini, sounding };
		}

		/// <summary>The Debug page's decoding of the hex typed into it, from the popup it opens.</summary>
		public string DecodeInDebugPage(string hex)
		{
			DebugTabPage page = Page<DebugTabPage>();
			page.Controls.Find("textBoxInput", true).Single().Text = hex;
			Call(typeof(DebugTabPage), page, "buttonGo_Click");
			using (Form popup = Application.OpenForms.Cast<Form>().Last(f => "Debug Info" == f.Text))
			{
				return popup.Controls.OfType<TextBox>().Single().Text;
			}
		}

		private static string[] Columns(TabPageListing page)
		{
			ListView lv = (ListView)Field(typeof(TabPageListing), page, "listView");
			return lv.Columns.Cast<ColumnHeader>().Select(c => c.Text).ToArray();
		}

		/// <summary>
		/// "Choose Column Details..." on the Connections page: the user selects the column, presses
		/// Hide and OK. Answers the page's columns afterwards.
		/// </summary>
		public string[] ChooseColumnsHiding(string column)
		{
			using (System.Windows.Forms.Timer user = new System.Windows.Forms.Timer())
			{
				user.Interval = 100;
				user.Tick += delegate
				{
					Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(o => "Choose Details" == o.Text);
					if (null == f) return;
					user.Stop();
					CheckedListBox list = (CheckedListBox)f.Controls.Find("checkedListBox", true).Single();
					list.SelectedIndex = list.Items.Cast<UpDownShowHide.Item>().ToList().FindIndex(i => column == i.Name);
					((Button)f.Controls.Find("buttonHide", true).Single()).PerformClick();
					((Button)f.AcceptButton).PerformClick();
				};
				user.Start();
				Call(typeof(TabPageListing), app.PageConnections, "ChooseColumnDetails");
			}
			return Columns(app.PageConnections);
		}

		/// <summary>
		/// Clicks "Adv..." in the search bar that App puts in its title. Answers whether the advanced
		/// fields show, how often the bar's ideal height changed, the ideal height and the title's height.
		/// </summary>
		public int[] OpenAdvancedSearch()
		{
			Searchbar bar = Page<SearchFrameTabPage>().SearchBar;
			int changes = 0;
			EventHandler count = delegate { changes++; };
			bar.IdealHeightChanged += count;
			((XButton)Field(typeof(Searchbar), bar, "buttonAdvanced")).PerformClick();
			Until(() => false, 500);
			bar.IdealHeightChanged -= count;
			bool shown = ((Control)Field(typeof(Searchbar), bar, "panelAdvanced")).Visible;
			return new int[] { shown ? 1 : 0, changes, bar.IdealHeight, app.titleControl.Height };
		}

		/// <summary>The columns of a Connections page built now, as at the next start.</summary>
		public string[] NewConnectionsPageColumns()
		{
			using (ConnectionTabPage page = new ConnectionTabPage())
			{
				return Columns(page);
			}
		}
	}

	/// <summary>
	/// The screens home page, advanced search, theater, debug page and column choice on one started
	/// App; tip of the day on its dialog alone.
	/// </summary>
	[Collection("App current folder")]
	public class ScreensTests : IClassFixture<ScreensTests.Started>
	{
		public sealed class Started : IDisposable
		{
			public readonly ScreensApp App;
			public readonly string Data;
			public readonly int Port;
			private readonly string saved = Environment.CurrentDirectory;

			public Started()
			{
				Port = StartQuitOptionsTests.FreePort();
				Data = StartQuitOptionsTests.NewDataFolder(StartQuitOptionsTests.NewDataHome(), Port);
				string shared = Directory.CreateDirectory(Path.Combine(Data, "Transfers", "Datafiles")).FullName;
				using (Bitmap b = new Bitmap(40, 30))
				{
					b.Save(Path.Combine(shared, "sunset.png"), ImageFormat.Png);
				}
				// A second of 8 kHz 8-bit mono silence.
				using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(shared, "tone.wav"))))
				{
					w.Write("RIFF".ToCharArray()); w.Write(36 + 8000); w.Write("WAVEfmt ".ToCharArray());
					w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
					w.Write("data".ToCharArray()); w.Write(8000); w.Write(Enumerable.Repeat((byte)128, 8000).ToArray());
				}
				App = AppInDomain.Create<ScreensApp>();
				App.Start(Data);
			}

			public void Dispose()
			{
				App.Quit();
				Environment.CurrentDirectory = saved;
			}
		}

		private readonly Started started;

		public ScreensTests(Started started)
		{
			this.started = started;
		}

		[Fact]
		public void HomePageWithoutHomeURLShowsTheErrorPageFromTheBuiltInWebServer()
		{
			string[] shown = started.App.HomePage();
			Assert.StartsWith("http://127.0.0.1:" + started.Port + "/", shown[0]);
			Assert.Contains("The home page could not be loaded.", shown[1]);
		}

		[Fact]
		public void TipOfTheDayNextAndPreviousWrapAroundAndCloseKeepsThePointer()
		{
			string[] tips = CalleLix.Swapper.Swapper.App.GetEmbeddedResourceAsString("TipOfTheDay.txt").Replace("\r", "").TrimEnd('\n').Split('\n')
				.Select(s => s.Replace("\\t", "\t").Replace("\\n", "\r\n")).ToArray();
			TipOfTheDay.TipPointer = tips.Length - 1;
			TipOfTheDay.ShowOnStartup = true;
			using (TipOfTheDay t = new TipOfTheDay())
			{
				t.Show();
				Control text = t.Controls.Find("textBoxTip", true).Single();
				Assert.Equal(tips[0], text.Text);
				((Button)t.Controls.Find("buttonPrevious", true).Single()).PerformClick();
				Assert.Equal(tips[tips.Length - 1], text.Text);
				((Button)t.Controls.Find("buttonNext", true).Single()).PerformClick();
				Assert.Equal(tips[0], text.Text);
				((CheckBox)t.Controls.Find("checkBoxShowOnStartup", true).Single()).Checked = false;
				((Button)t.Controls.Find("buttonCancel", true).Single()).PerformClick();
			}
			Assert.Equal(0, TipOfTheDay.TipPointer);
			Assert.False(TipOfTheDay.ShowOnStartup);
		}

		[Fact]
		public void OpenFilesShowsThePictureInTheMiniTheaterThenRunsTheSoundsClock()
		{
			string shared = Path.Combine(started.Data, "Transfers", "Datafiles");
			bool[] played = started.App.OpenPictureAndSound(Path.Combine(shared, "sunset.png"), Path.Combine(shared, "tone.wav"));
			Assert.True(played[0], "the picture is not in the player");
			Assert.True(played[1], "the player is not in the mini theater");
			Assert.True(played[2], "the player did not go on to the sound and run its clock");
		}

		[Fact]
		public void DebugPageDecodesAPastedQuery()
		{
			// Header: id, type 0x80 Query, TTL 7, hops 0, payload length 10; payload: min speed 0, "swapper" NUL.
			string decoded = started.App.DecodeInDebugPage("000102030405060708090A0B0C0D0E0F 80 07 00 0A000000\r\n0000 73776170706572 00");
			Assert.Contains("Type=\"Query\"", decoded);
			Assert.Contains("Criteria=\"swapper\"", decoded);
		}

		[Fact]
		public void TheStatsPagesInvokeQueueTotalsCountTheDnsQueuesCalls()
		{
			long queued = InvokeQueueAsyncCall.Vs.Stats.GetVal("Queued");
			InvokeQueueAsyncCall.Vs.iqacDns.QueueCall(null, typeof(Thread), "MemoryBarrier");
			InvokeQueueAsyncCall.Vs.iqacDns.Finish();
			Assert.Equal(queued + 1, InvokeQueueAsyncCall.Vs.Stats.GetVal("Queued"));
		}

		[Fact]
		public void AdvancedSearchOpensAndTheTitleSettlesOnTheBarsHeight()
		{
			int[] shown = started.App.OpenAdvancedSearch();
			Assert.Equal(1, shown[0]);
			// Once, to the basic panel (24 high) and the advanced panel (32) below it; the title follows.
			Assert.Equal(new int[] { 1, 56, 56 }, shown.Skip(1).ToArray());
		}

		[Fact]
		public void ColumnChoiceIsAppliedSavedInTheDataFolderAndLoadedBack()
		{
			Assert.Contains("Agent", started.App.NewConnectionsPageColumns());
			Assert.DoesNotContain("Agent", started.App.ChooseColumnsHiding("Agent"));
			Assert.Contains("Name=\"Agent\" Width=\"150\" Shown=\"false\"", File.ReadAllText(Path.Combine(started.Data, "Connections.xml")));
			string[] loaded = started.App.NewConnectionsPageColumns();
			Assert.DoesNotContain("Agent", loaded);
			Assert.Contains("Host", loaded);
		}
	}
}
