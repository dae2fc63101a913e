using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CalleLix.Swapper.P2PStack;
using CalleLix.Swapper.P2PStack.Extensions;
using CalleLix.Swapper.P2PStack.Interfaces;
using CalleLix.Swapper.P2PStack.TransferStuff;
using CalleLix.Swapper.Swapper;
using CalleLix.ZALDETOR.Forms;
using Xunit;

namespace Swapper.Tests
{
	/// <summary>
	/// A started App whose user works the Connections page: its context menu and the rows it lists.
	/// </summary>
	public sealed class NetworkApp : AppInDomain
	{
		private MenuItem ConnectionsMenuItem(string text)
		{
			ContextMenu cm = (ContextMenu)typeof(ConnectionTabPage).GetMethod("CreateContextMenu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app.PageConnections, null);
			return cm.MenuItems.Cast<MenuItem>().Single(m => text == m.Text);
		}

		private ListView Listing()
		{
			return (ListView)typeof(TabPageListing).GetField("listView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app.PageConnections);
		}

		/// <summary>"Connect to host..." from the Connections page; answers whether its dialog opened.</summary>
		public bool ConnectToHost(string host)
		{
			return TypeIntoDialogOf(app.PageConnections, "Connect to host...", host);
		}

		/// <summary>
		/// The Connections page, shown, once a row's "host type state" holds the given text (or when
		/// ms have passed): answers its rows in that form.
		/// </summary>
		public string[] RowsOnceListed(string row, int ms)
		{
			app.ActivePage = app.igpConnections;
			Func<string[]> rows = () => Listing().Items.Cast<ListViewItem>()
				.Select(i => string.Join(" ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Take(3).Select(s => s.Text))).ToArray();
			Stopwatch sw = Stopwatch.StartNew();
			while (!rows().Any(r => r.Contains(row)) && sw.ElapsedMilliseconds < ms) Pump();
			return rows();
		}

		/// <summary>Disconnect from the context menu on the row of the port; answers when it is gone.</summary>
		public bool Disconnect(int port, int ms)
		{
			Func<ListViewItem, bool> row = i => i.Text.EndsWith(":" + port);
			Listing().Items.Cast<ListViewItem>().Single(row).Selected = true;
			ConnectionsMenuItem("Disconnect").PerformClick();
			Stopwatch sw = Stopwatch.StartNew();
			while (Listing().Items.Cast<ListViewItem>().Any(row) && sw.ElapsedMilliseconds < ms) Pump();
			return !Listing().Items.Cast<ListViewItem>().Any(row);
		}

		/// <summary>
		/// A search typed into the search bar, started as SearchFrameTabPage.Search starts it but
		/// below its prompt to turn Connect Automatically on, which a leaf of one ultrapeer always
		/// gets (an ultrapeer weighs 1.5 of the 2 that count as well connected). Its page opens.
		/// </summary>
		public void Search(string criteria)
		{
			ArrayList extensions = new ArrayList();
			extensions.Add(ExtensionLegacy.Create(Query.Vs.urnFilterDefaultOut));
			typeof(SearchFrameTabPage).GetMethod("Search2", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(app.PageSearches, new object[] { null, extensions, criteria, true, 0L, long.MaxValue, null, null });
			searches[criteria] = app.ActivePage;
		}

		private readonly Hashtable searches = new Hashtable();

		private ListView SearchListing(string criteria)
		{
			app.ActivePage = (IGetPage)searches[criteria];
			return (ListView)typeof(TabPageListing).GetField("listView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app.ActivePage.Page);
		}

		/// <summary>The names the search's page lists once name is among them (or ms have passed).</summary>
		public string[] Hits(string criteria, string name, int ms)
		{
			ListView list = SearchListing(criteria);
			Func<string[]> names = () => list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
			Stopwatch sw = Stopwatch.StartNew();
			while (!names().Contains(name) && sw.ElapsedMilliseconds < ms) Pump();
			return names();
		}

		/// <summary>The addresses the search's hit of that name is fetched from, as its row's source gives them.</summary>
		public string[] UrlsOfHit(string criteria, string name)
		{
			ListViewContainer.Item row = (ListViewContainer.Item)SearchListing(criteria).Items.Cast<ListViewItem>().Single(i => name == i.Text);
			return ((IFileSource)row.UserData).Urls;
		}

		/// <summary>
		/// Hits keep the push flag their sender gave them: the search filter's rewrite of hits from
		/// non-routeable addresses (all of 127/8) into push hits is off, as hits between hosts on
		/// routeable addresses never meet it.
		/// </summary>
		public void KeepPushFlagAsSent()
		{
			SearchTabPage2.Vs.RewriteNonRouteableNonPushHits = false;
		}

		/// <summary>
		/// The research manager's sweep over the pending downloads, as its timer runs it; answers
		/// the sources research has added to the named download once there are some (or ms have
		/// passed).
		/// </summary>
		public int ResearchSources(string name, int ms)
		{
			typeof(ResearchManager).GetMethod("FindMoreSources", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(object) }, null)
				.Invoke(app.serventManager.ResearchManager, new object[] { null });
			Transfer t = app.serventManager.fs.PendingItems.Cast<Transfer>().Single(p => name == p.Name);
			Stopwatch sw = Stopwatch.StartNew();
			while (0 == t.ResearchHits && sw.ElapsedMilliseconds < ms) Pump();
			return t.ResearchHits;
		}

		/// <summary>Pumps the App's GUI for the given time.</summary>
		public void Wait(int ms)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (sw.ElapsedMilliseconds < ms) Pump();
		}
	}

	/// <summary>
	/// Joining the network, being a Gnutella node, search and push, between copies on
	/// 127.0.0.1.
	/// </summary>
	[Collection("App current folder")]
	public class NetworkTests
	{
		/// <summary>
		/// An ultrapeer copy started from its settings (coreVars among its core settings) that
		/// shares the named files; answers once it listens on its port.
		/// </summary>
		private static Process StartUltrapeer(int port, string coreVars, params string[] shared)
		{
			string home = StartQuitOptionsTests.NewDataHome();
			string data = StartQuitOptionsTests.NewDataFolder(home, port, "<var varname=\"app.serventGnutella.UltraPeerAffinity\">Always</var>", coreVars);
			Directory.CreateDirectory(Path.Combine(data, "Transfers", "Datafiles"));
			foreach (string name in shared) File.WriteAllText(Path.Combine(data, "Transfers", "Datafiles", name), name);
			return StartListening(home, port);
		}

		/// <summary>The copy of the data home started; answers once it listens on its port.</summary>
		internal static Process StartListening(string home, int port)
		{
			Process up = StartQuitOptionsTests.StartProgram(home);
			Stopwatch sw = Stopwatch.StartNew();
			bool listening = false;
			while (!listening && sw.ElapsedMilliseconds < 60000 && !up.HasExited)
			{
				Thread.Sleep(500);
				try
				{
					using (TcpClient c = new TcpClient("127.0.0.1", port)) listening = true;
				}
				catch (SocketException)
				{
				}
			}
			if (!listening) up.Kill();
			Assert.True(listening, "the copy does not listen");
			return up;
		}

		/// <summary>The row the Connections page shows for an active link to the port.</summary>
		private static string Link(int port)
		{
			return ":" + port + " " + Connection.Type.Gnutella + "/" + Connection.Origin.Out + " " + Connection.State.Active;
		}

		/// <summary>Connect to host... to the ultrapeer on the port, until the link is active.</summary>
		private static void Join(NetworkApp leaf, int upPort)
		{
			Assert.True(leaf.ConnectToHost("127.0.0.1:" + upPort));
			Assert.Contains(leaf.RowsOnceListed(Link(upPort), 30000), r => r.Contains(Link(upPort)));
		}

		/// <summary>
		/// Two hosts of the internet reach the copy on the port, which makes it IncomingTcpVerified
		/// (not firewalled): 127.0.0.2 is not this host's own address, so the server counts it as
		/// the internet.
		/// </summary>
		private static void ReachFromTheInternet(int port)
		{
			FirstLineFrom(IPAddress.Parse("127.0.0.2"), port);
			FirstLineFrom(IPAddress.Parse("127.0.0.2"), port);
		}

		[Fact]
		public void ALeafJoinsAnUltrapeerByConnectToHostAndStaysListedUntilDisconnected()
		{
			string saved = Environment.CurrentDirectory;
			int upPort = StartQuitOptionsTests.FreePort();
			string data = StartQuitOptionsTests.NewDataFolder(StartQuitOptionsTests.NewDataHome(), StartQuitOptionsTests.FreePort());
			// A shared file gives the ultrapeer a route table.
			using (Process up = StartUltrapeer(upPort, "", "shared.txt"))
			{
				try
				{
					NetworkApp leaf = AppInDomain.Create<NetworkApp>();
					leaf.Start(data);
					Join(leaf, upPort);
					// The ultrapeer's route table goes out about 16 s after the handshake at the
					// latest; a leaf that is sent one says Bye.
					leaf.Wait(25000);
					Assert.Contains(leaf.RowsOnceListed(Link(upPort), 0), r => r.Contains(Link(upPort)));
					// The dialog opens again; the host already connected is not dialled twice.
					Assert.True(leaf.ConnectToHost("127.0.0.1:" + upPort));
					Assert.Single(leaf.RowsOnceListed(Link(upPort), 2000), r => r.Contains(":" + upPort + " "));
					Assert.True(leaf.Disconnect(upPort, 10000), "the link is still listed after Disconnect");
					leaf.Quit();
				}
				finally
				{
					if (!up.HasExited) up.Kill();
					Environment.CurrentDirectory = saved;
				}
			}
		}

		[Fact]
		public void TwoSearchesOfALeafInARowEachListTheUltrapeersHit()
		{
			string saved = Environment.CurrentDirectory;
			int upPort = StartQuitOptionsTests.FreePort();
			int port = StartQuitOptionsTests.FreePort();
			string data = StartQuitOptionsTests.NewDataFolder(StartQuitOptionsTests.NewDataHome(), port);
			// An ultrapeer that only takes connections never learns its address from its peers; its
			// hits would say 0.0.0.0, which the leaf drops as banned.
			using (Process up = StartUltrapeer(upPort, "<var varname=\"core.AddressSetting\">Manual</var><var varname=\"core.AddressByManualConfigurationString\">127.0.0.1</var>", "apple pie.txt", "banana bread.txt"))
			{
				try
				{
					NetworkApp leaf = AppInDomain.Create<NetworkApp>();
					leaf.Start(data);
					Join(leaf, upPort);
					// A firewalled leaf's queries go unanswered by a firewalled ultrapeer, and its
					// searches drop hits from non-routeable addresses.
					ReachFromTheInternet(port);
					// Both queries reach the ultrapeer well within one of its cycles of repeated
					// query checks.
					leaf.Search("apple");
					leaf.Search("banana");
					Assert.Contains("apple pie.txt", leaf.Hits("apple", "apple pie.txt", 20000));
					Assert.Contains("banana bread.txt", leaf.Hits("banana", "banana bread.txt", 20000));
					leaf.Quit();
				}
				finally
				{
					if (!up.HasExited) up.Kill();
					Environment.CurrentDirectory = saved;
				}
			}
		}

		[Fact]
		public void ResearchFindsASourceForADownloadThatHasNone()
		{
			string saved = Environment.CurrentDirectory;
			int upPort = StartQuitOptionsTests.FreePort();
			int port = StartQuitOptionsTests.FreePort();
			string data = StartQuitOptionsTests.NewDataFolder(StartQuitOptionsTests.NewDataHome(), port);
			// The ultrapeer shares the file (its name is its content); a magnet of the file names only
			// a source that is gone.
			string copy = Path.Combine(data, "cherry tart.txt");
			File.WriteAllText(copy, "cherry tart.txt");
			string magnet = "magnet:?xt=cherry%20tart.txt&urn=" + LibraryTests.Sha1Urn(copy) + "&size=" + new FileInfo(copy).Length
				+ "&url=" + Uri.EscapeDataString("http://127.0.0.1:" + StartQuitOptionsTests.FreePort() + "/cherry%20tart.txt");
			File.Delete(copy);
			using (Process up = StartUltrapeer(upPort, "<var varname=\"core.AddressSetting\">Manual</var><var varname=\"core.AddressByManualConfigurationString\">127.0.0.1</var>", "cherry tart.txt"))
			{
				try
				{
					NetworkApp leaf = AppInDomain.Create<NetworkApp>();
					leaf.Start(data);
					Join(leaf, upPort);
					ReachFromTheInternet(port);
					leaf.DownloadUrl(magnet);
					Assert.Equal(1, leaf.ResearchSources("cherry tart.txt", 20000));
					leaf.Quit();
				}
				finally
				{
					if (!up.HasExited) up.Kill();
					Environment.CurrentDirectory = saved;
				}
			}
		}

		[Fact]
		public void AHitOfACopyThatAcceptsNoIncomingConnectionsSaysPushThroughItsUltrapeer()
		{
			string saved = Environment.CurrentDirectory;
			int upPort = StartQuitOptionsTests.FreePort();
			string neverData = StartQuitOptionsTests.NewDataFolder(StartQuitOptionsTests.NewDataHome(), StartQuitOptionsTests.FreePort(), "", "<var varname=\"core.AcceptIncomingAffinity\">Never</var>");
			Directory.CreateDirectory(Path.Combine(neverData, "Transfers", "Datafiles"));
			File.WriteAllText(Path.Combine(neverData, "Transfers", "Datafiles", "pushed song.mp3"), "pushed song");
			int port = StartQuitOptionsTests.FreePort();
			string data = StartQuitOptionsTests.NewDataFolder(StartQuitOptionsTests.NewDataHome(), port);
			using (Process up = StartUltrapeer(upPort, ""))
			{
				try
				{
					// Only an ultrapeer that is not firewalled acts as push proxy for its leaves.
					ReachFromTheInternet(upPort);
					NetworkApp never = AppInDomain.Create<NetworkApp>();
					never.Start(neverData);
					Join(never, upPort);
					NetworkApp leaf = AppInDomain.Create<NetworkApp>();
					leaf.Start(data);
					Join(leaf, upPort);
					// A firewalled searcher gets no answer from a firewalled copy.
					ReachFromTheInternet(port);
					leaf.KeepPushFlagAsSent();
					leaf.Search("pushed");
					Assert.Contains("pushed song.mp3", leaf.Hits("pushed", "pushed song.mp3", 20000));
					// The hit says push, so it is fetched through the ultrapeer's push proxy and a GIV.
					// (Two Apps in one process run too many threads for the download throttle, so the
					// route is checked, not the download.)
					Assert.Contains(leaf.UrlsOfHit("pushed", "pushed song.mp3"), u => u.Contains("127.0.0.1:" + upPort));
					leaf.Quit();
					never.Quit();
				}
				finally
				{
					if (!up.HasExited) up.Kill();
					Environment.CurrentDirectory = saved;
				}
			}
		}

		/// <summary>
		/// What a host at from gets from GET / on the port: the answer's first line, or "" when the
		/// connection is closed unanswered.
		/// </summary>
		private static string FirstLineFrom(IPAddress from, int port)
		{
			using (TcpClient c = new TcpClient(new IPEndPoint(from, 0)))
			{
				c.Connect(IPAddress.Loopback, port);
				c.ReceiveTimeout = 10000;
				byte[] request = Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\nAccept: text/html\r\n\r\n");
				try
				{
					c.GetStream().Write(request, 0, request.Length);
					return new StreamReader(c.GetStream()).ReadLine() ?? "";
				}
				catch (IOException)
				{
					return "";
				}
			}
		}

		[Fact]
		public void AcceptIncomingNeverSavedInTheSettingsTurnsAwayOtherHostsFromTheStart()
		{
			string home = StartQuitOptionsTests.NewDataHome();
			int port = StartQuitOptionsTests.FreePort();
			StartQuitOptionsTests.NewDataFolder(home, port, "", "<var varname=\"core.AcceptIncomingAffinity\">Never</var>");
			using (Process p = StartQuitOptionsTests.StartProgram(home))
			{
				try
				{
					string local = "";
					Stopwatch sw = Stopwatch.StartNew();
					while (!local.StartsWith("HTTP/1.1 200") && sw.ElapsedMilliseconds < 60000 && !p.HasExited)
					{
						Thread.Sleep(500);
						try
						{
							local = FirstLineFrom(IPAddress.Loopback, port);
						}
						catch (SocketException)
						{
						}
					}
					Assert.StartsWith("HTTP/1.1 200", local);
					// 127.0.0.2 is not this host's own address, so the server takes it for another host.
					Assert.Equal("", FirstLineFrom(IPAddress.Parse("127.0.0.2"), port));
				}
				finally
				{
					if (!p.HasExited) p.Kill();
				}
			}
		}
	}
}
