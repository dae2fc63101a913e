using System;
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

		/// <summary>
		/// "Connect to host..." from the Connections page: the user types the address into the
		/// dialog and presses OK. Answers whether the dialog opened.
		/// </summary>
		public bool ConnectToHost(string host)
		{
			bool opened = false;
			using (System.Windows.Forms.Timer user = new System.Windows.Forms.Timer())
			{
				user.Interval = 100;
				user.Tick += delegate
				{
					SimpleTextboxDialog ask = Application.OpenForms.OfType<SimpleTextboxDialog>().FirstOrDefault();
					if (null == ask) return;
					user.Stop();
					opened = true;
					ask.textBox.Text = host;
					((Button)ask.Controls.Find("buttonOk", true).Single()).PerformClick();
				};
				user.Start();
				ConnectionsMenuItem("Connect to host...").PerformClick();
			}
			return opened;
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

		/// <summary>Pumps the App's GUI for the given time.</summary>
		public void Wait(int ms)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (sw.ElapsedMilliseconds < ms) Pump();
		}
	}

	/// <summary>J9 join the network and J11 be a Gnutella node, between two copies on 127.0.0.1.</summary>
	[Collection("App current folder")]
	public class NetworkTests
	{
		[Fact]
		public void ALeafJoinsAnUltrapeerByConnectToHostAndStaysListedUntilDisconnected()
		{
			string saved = Environment.CurrentDirectory;
			string upHome = StartQuitOptionsTests.NewDataHome();
			int upPort = StartQuitOptionsTests.FreePort();
			string upData = StartQuitOptionsTests.NewDataFolder(upHome, upPort, "<var varname=\"app.serventGnutella.UltraPeerAffinity\">Always</var>");
			// A shared file gives the ultrapeer a route table.
			Directory.CreateDirectory(Path.Combine(upData, "Transfers", "Datafiles"));
			File.WriteAllText(Path.Combine(upData, "Transfers", "Datafiles", "shared.txt"), "shared by the ultrapeer");
			string data = StartQuitOptionsTests.NewDataFolder(StartQuitOptionsTests.NewDataHome(), StartQuitOptionsTests.FreePort());
			string host = "127.0.0.1:" + upPort;
			// The connection's port, type and state as the page shows them.
			string link = ":" + upPort + " " + Connection.Type.Gnutella + "/" + Connection.Origin.Out + " " + Connection.State.Active;
			using (Process up = StartQuitOptionsTests.StartProgram(upHome))
			{
				try
				{
					Stopwatch sw = Stopwatch.StartNew();
					bool listening = false;
					while (!listening && sw.ElapsedMilliseconds < 60000 && !up.HasExited)
					{
						Thread.Sleep(500);
						try
						{
							using (TcpClient c = new TcpClient("127.0.0.1", upPort)) listening = true;
						}
						catch (SocketException)
						{
						}
					}
					Assert.True(listening, "the ultrapeer does not listen");

					NetworkApp leaf = AppInDomain.Create<NetworkApp>();
					leaf.Start(data);
					Assert.True(leaf.ConnectToHost(host));
					Assert.Contains(leaf.RowsOnceListed(link, 30000), r => r.Contains(link));
					// The ultrapeer's route table goes out about 16 s after the handshake at the
					// latest; a leaf that is sent one says Bye.
					leaf.Wait(25000);
					Assert.Contains(leaf.RowsOnceListed(link, 0), r => r.Contains(link));
					// The dialog opens again; the host already connected is not dialled twice.
					Assert.True(leaf.ConnectToHost(host));
					Assert.Single(leaf.RowsOnceListed(link, 2000), r => r.Contains(":" + upPort + " "));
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
			string settings = Path.Combine(StartQuitOptionsTests.NewDataFolder(home, port), "Storage", "P2PStack", "settings.xml");
			File.WriteAllText(settings, File.ReadAllText(settings).Replace("</settings>", "<var varname=\"core.AcceptIncomingAffinity\">Never</var></settings>"));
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
